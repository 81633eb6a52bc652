/*
 * Accumulates download, upload and drop counts per process and per process-plus-connection pair,
 * and hands out array snapshots of both. Record always updates the process total first, then the
 * connection entry, which is created only if room remains after an occasional prune. Connection
 * entries idle for over two minutes are removed, checked at most every ten seconds from Record or
 * Snapshot, while process totals are never removed.
 */
using System.Linq;
namespace ArusLimit;

internal sealed class ConnectionMeter
{
    private const int Capacity = 50000;
    private sealed class Entry
    {
        public string Path = "(unknown)";
        public long Down, Up, Drop;
        public DateTime Seen;
        public bool? InitiatedOutbound;
        /// <summary>
        /// A failed packet only bumps Drop and its length is ignored, yet it still refreshes Seen,
        /// so drops alone keep an entry from being pruned.
        /// </summary>
        public void Add(bool outbound, int length, bool success, DateTime now)
        {
            Seen = now;
            if (!success) { Drop++; return; }
            if (outbound) Up += length; else Down += length;
        }
    }
    private readonly Dictionary<(TrafficProcessKey Process, ConnectionKey Connection), Entry> entries = [];
    private readonly Dictionary<TrafficProcessKey, Entry> processes = [];
    private DateTime nextPrune = DateTime.MinValue;
    public void Record(string path, ConnectionKey key, bool outbound, int length, bool success, DateTime now, ProcessIdentity? identity = null)
    {
        var process = TrafficProcessKey.Create(path, identity?.Pid ?? 0, identity?.StartTicks ?? 0);
        if (!processes.TryGetValue(process, out var total))
            processes[process] = total = new Entry { Path = path ?? "(unknown)" };
        total.Add(outbound, length, success, now);
        var compound = (process, key);
        if (!entries.TryGetValue(compound, out var item))
        {
            if (now >= nextPrune) Prune(now);
            // Once 50,000 connections are held, a new one is not tracked, but its bytes have
            // already gone into the process total above.
            if (entries.Count >= Capacity) return;
            entries[compound] = item = new Entry { Path = path ?? "(unknown)" };
        }
        // The first non-null direction reported sticks; later packets cannot change it.
        item.InitiatedOutbound ??= identity?.InitiatedOutbound;
        item.Add(outbound, length, success, now);
    }
    private void Prune(DateTime now)
    {
        foreach (var key in entries.Where(x => now - x.Value.Seen > TimeSpan.FromMinutes(2)).Select(x => x.Key).ToArray())
            entries.Remove(key);
        nextPrune = now.AddSeconds(10);
    }
    public ProcessTraffic[] ProcessSnapshot() => [.. processes.Select(x => new ProcessTraffic(x.Value.Path, x.Key.Pid, x.Key.StartTicks, x.Value.Down, x.Value.Up, x.Value.Drop))];
    /// <summary>
    /// Returns at most limit connections, most recently seen first.
    /// </summary>
    public ConnectionTraffic[] Snapshot(DateTime now, int limit = 5000)
    {
        if (now >= nextPrune) Prune(now);
        return [.. entries.OrderByDescending(x => x.Value.Seen).Take(limit).Select(x => new ConnectionTraffic(x.Value.Path, x.Key.Connection.Protocol,
            x.Key.Connection.Local.Address.ToString(), x.Key.Connection.Local.Port, x.Key.Connection.Remote.Address.ToString(), x.Key.Connection.Remote.Port,
            x.Value.Down, x.Value.Up, x.Value.Drop, x.Value.Seen, x.Key.Process.Pid, x.Key.Process.StartTicks, x.Value.InitiatedOutbound))];
    }
}
