/*
 * Keeps running download, upload and dropped-packet totals that several threads may update at
 * once; Read loads each value atomically, but the three are not read together as one snapshot.
 */
namespace ArusLimit;

internal sealed class TrafficCounter
{
    private long down, up, dropped;
    public void Forward(bool outbound, int bytes)
    {
        if (outbound) System.Threading.Interlocked.Add(ref up, bytes);
        else System.Threading.Interlocked.Add(ref down, bytes);
    }
    public void Drop() => System.Threading.Interlocked.Increment(ref dropped);
    public (long Download, long Upload, long Dropped) Read() => (System.Threading.Interlocked.Read(ref down), System.Threading.Interlocked.Read(ref up), System.Threading.Interlocked.Read(ref dropped));
}
