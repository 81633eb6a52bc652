/*
 * Watches WinDivert flow-layer events on a background thread and keeps a map from each TCP or UDP
 * connection key to the identity of the process that opened it. A flow-established event adds an
 * entry. A flow-deleted event removes it only when the event's Data0 matches the one stored. Find
 * and Active read the map concurrently with the reader thread, and Find counts successful lookups.
 * Start must run before anything is recorded. Dispose stops the reader before closing the handle,
 * and any receive failure is reported through Error instead of being thrown.
 */
using MaxMind.Db;
using MaxMind.GeoIP2;
using MaxMind.GeoIP2.Exceptions;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;

namespace ArusLimit;

internal sealed class FlowOwners : IDisposable
{
    private readonly ConcurrentDictionary<ConnectionKey, Entry> flows = new();
    private nint handle;
    private Thread? worker;
    private long events, hits;
    private volatile bool stopping;

    public long Events => Interlocked.Read(ref events);
    public long Hits => Interlocked.Read(ref hits);
    public string? Error { get; private set; }

    public void Start()
    {
        // Sniff plus receive-only means flow events are only observed, never blocked or
        // reinjected. Loopback traffic is excluded from observation.
        handle = Divert.WinDivertOpen("!loopback and (tcp or udp)",
            Divert.WINDIVERT_LAYER_FLOW, 0, Divert.WINDIVERT_FLAG_SNIFF | Divert.WINDIVERT_FLAG_RECV_ONLY);
        // Both 0 and -1 count as a failed open. The handle is reset to 0 so Dispose skips shutdown
        // and close, and Error keeps the Win32 error code.
        if (handle == 0 || handle == -1)
        {
            Error = "WFP flow observation unavailable: " + Marshal.GetLastWin32Error();
            handle = 0;
            return;
        }
        worker = new Thread(Read) { IsBackground = true, Name = "ArusLimit WFP flow owners" };
        worker.Start();
    }

    /// <summary>
    /// The four words are formatted as IPv6 text, parsed back and normalized. A failure at any step
    /// returns null, and TryKey then rejects the event.
    /// </summary>
    private static IPAddress? Address(uint a, uint b, uint c, uint d)
    {
        var raw = new uint[] { a, b, c, d };
        var buffer = new StringBuilder(64);
        if (!Divert.WinDivertHelperFormatIPv6Address(raw, buffer, 64) ||
            !IPAddress.TryParse(buffer.ToString(), out var address)) return null;
        return PacketParser.Normalize(address);
    }

    /// <summary>
    /// Only protocols 6 and 17 with nonzero local and remote ports produce a key, so an event with
    /// protocol 1 or port 0 is skipped.
    /// </summary>
    internal static bool TryKey(DivertAddress address, out ConnectionKey key)
    {
        key = default;
        if (address.FlowProtocol is not (6 or 17) || address.FlowLocalPort == 0 ||
            address.FlowRemotePort == 0) return false;
        var local = Address(address.Local0, address.Local1, address.Local2, address.Local3);
        var remote = Address(address.Remote0, address.Remote1, address.Remote2, address.Remote3);
        if (local is null || remote is null) return false;
        key = new ConnectionKey(address.FlowProtocol,
            new Endpoint(local, address.FlowLocalPort), new Endpoint(remote, address.FlowRemotePort));
        return true;
    }

    /// <summary>
    /// Endpoint keeps the established event's Data0 so a later delete can confirm it refers to the
    /// same flow before removing the entry.
    /// </summary>
    private sealed record Entry(ulong Endpoint, ProcessIdentity Identity);

    private void Read()
    {
        try
        {
            while (true)
            {
                // The flow layer carries no packet bytes, so no buffer is passed. The call blocks
                // until an event arrives and returns false after shutdown or on error, which ends
                // the loop.
                if (!Divert.WinDivertRecv(handle, null, 0, out _, out var address)) break;
                if (!TryKey(address, out var key)) continue;
                // Events counts only events that yielded a valid key.
                Interlocked.Increment(ref events);
                if (address.Event == Divert.WINDIVERT_EVENT_FLOW_ESTABLISHED)
                {
                    // Process ids are int, so 0 and values above int.MaxValue are skipped.
                    if (address.FlowPid == 0 || address.FlowPid > int.MaxValue) continue;
                    var processId = (int)address.FlowPid;
                    var path = OwnerSnapshot.ProcessPath(processId);
                    if (path is null) continue;
                    // When the map reaches 100,000 entries it is emptied completely, not trimmed.
                    // Live connections then stay unresolved until new established events arrive.
                    if (flows.Count >= 100_000) flows.Clear();
                    flows[key] = new Entry(address.Data0,
                        ProcessIdentity.Read(processId, path) with { InitiatedOutbound = address.Outbound });
                }
                else if (address.Event == Divert.WINDIVERT_EVENT_FLOW_DELETED)
                {
                    // Removing by key and value together leaves alone any newer entry written for
                    // the same key after TryGetValue.
                    if (flows.TryGetValue(key, out var opened) && opened.Endpoint == address.Data0)
                        flows.TryRemove(new KeyValuePair<ConnectionKey, Entry>(key, opened));
                }
            }
            // Dispose sets stopping before shutting down, so a requested stop is not reported as
            // an error.
            if (!stopping) Error = "WFP flow receive ended: " + Marshal.GetLastWin32Error();
        }
        catch (Exception exception)
        {
            Error = exception.Message;
        }
        finally
        {
            // Emptying the map on every exit makes Find return null once observation has ended.
            flows.Clear();
        }
    }

    public ActiveConnection[] Active() => flows.Select(x => new ActiveConnection(
        x.Value.Identity, x.Key.Protocol, x.Key.Local, x.Key.Remote,
        x.Key.Protocol == 6 ? "Observed TCP" : "UDP flow",
        x.Value.Identity.InitiatedOutbound)).ToArray();

    /// <summary>
    /// Hits grows only when a key is found, so Hits compared with Events shows how often ownership
    /// was resolved.
    /// </summary>
    public ProcessIdentity? Find(ConnectionKey key)
    {
        if (!flows.TryGetValue(key, out var entry)) return null;
        Interlocked.Increment(ref hits);
        return entry.Identity;
    }

    /// <summary>
    /// The order matters: shutting down receive unblocks WinDivertRecv, Join waits for Read to
    /// finish, and only then is the handle closed, so Read never uses a closed handle.
    /// </summary>
    public void Dispose()
    {
        stopping = true;
        if (handle == 0) return;
        Divert.WinDivertShutdown(handle, Divert.WINDIVERT_SHUTDOWN_RECV);
        worker?.Join();
        Divert.WinDivertClose(handle);
        handle = 0;
    }
}
