using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace ArusLimit.Tests;

internal static class TestSupport
{
    private static readonly BlockingCollection<Action> work = StartUiThread();

    /// <summary>
    /// One long-lived thread runs every window, as the program's main thread does: Mono's WinForms
    /// works on one thread only. Each run starts, like the program's Main, without a
    /// synchronization context.
    /// </summary>
    private static BlockingCollection<Action> StartUiThread()
    {
        var queue = new BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (var action in queue.GetConsumingEnumerable()) { SynchronizationContext.SetSynchronizationContext(null); action(); } }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return queue;
    }

    public static T OnUiThread<T>(Func<T> run)
    {
        var done = new TaskCompletionSource<T>();
        work.Add(() => { try { done.SetResult(run()); } catch (Exception e) { done.SetException(e); } });
        return done.Task.GetAwaiter().GetResult();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
    }
}
