/*
 * Value types that name a connection and its owner: endpoints, the five-tuple key, a listening
 * socket key, the process key that counts traffic per process run, the identity of an owning
 * process and one active socket row. TrafficRecord is one row of the traffic journal in table
 * column order, and TrafficTotal one day of one application's statistics.
 */
using System.Net;

namespace ArusLimit;

internal readonly record struct Endpoint(IPAddress Address, ushort Port)
{
    public override string ToString() => new IPEndPoint(Address, Port).ToString();
}

/// <summary>Protocol is the IP protocol number: 6 for TCP, 17 for UDP.</summary>
internal readonly record struct ConnectionKey(byte Protocol, Endpoint Local, Endpoint Remote);

internal readonly record struct ListenerKey(byte Protocol, Endpoint Local);

/// <summary>
/// One process run of an application; the start ticks tell a new process apart from an old one that
/// had the same PID.
/// </summary>
internal readonly record struct TrafficProcessKey(string Path, int Pid, long StartTicks)
{
    public static TrafficProcessKey Create(string? path, int pid, long startTicks) => new(path ?? "(unknown)", pid, startTicks);
}

/// <summary>
/// HostedServices lists every service of the PID, comma-separated; ServiceName is set only when it
/// hosts exactly one.
/// </summary>
internal sealed record ProcessIdentity(int Pid, string? Path, string? UserSid, string? PackageFamily, string? ServiceName, string? HostedServices, long StartTicks, bool? InitiatedOutbound = null)
{
    /// <summary>The identity FlowOwners keeps: account SID, package family and start ticks.</summary>
    public static ProcessIdentity Read(int pid, string path) =>
        new(pid, path, OwnerSnapshot.UserSid(pid), OwnerSnapshot.PackageFamily(pid), null, null, OwnerSnapshot.StartTicks(pid), null);
}

/// <summary>Remote is null for a UDP binding or a listening socket.</summary>
internal sealed record ActiveConnection(ProcessIdentity Owner, byte Protocol, Endpoint Local, Endpoint? Remote, string State, bool? InitiatedOutbound);

internal sealed record TrafficRecord(DateTime Time, string Application, string Protocol, string Local, string Remote, string Decision, string Rule, long Download, long Upload, long Packets, long Dropped);

internal sealed record TrafficTotal(DateTime Date, string Application, long Download, long Upload, long Packets, long Dropped);
