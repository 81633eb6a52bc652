/*
 * Holds per-connection and per-process byte counts, each keyed through TrafficProcessKey.Create
 * from application, pid and start ticks, and bundles them into one snapshot.
 */
namespace ArusLimit;

/// <summary>
/// Compared by value, so two connections match only when owner, protocol and both endpoints all
/// agree.
/// </summary>
internal readonly record struct TrafficConnectionKey(TrafficProcessKey Owner, byte Protocol, string LocalAddress, int LocalPort, string RemoteAddress, int RemotePort);

// DTO
internal sealed record ConnectionTraffic(string Application, byte Protocol, string LocalAddress, int LocalPort, string RemoteAddress, int RemotePort, long Download, long Upload, long Dropped, DateTime LastSeen, int Pid = 0, long ProcessStartTicks = 0L, bool? InitiatedOutbound = null)
{
    internal TrafficProcessKey OwnerKey => TrafficProcessKey.Create(Application, Pid, ProcessStartTicks);
    /// <summary>
    /// Rebuilt on every read from the record's current fields.
    /// </summary>
    internal TrafficConnectionKey Key => new(OwnerKey, Protocol, LocalAddress, LocalPort, RemoteAddress, RemotePort);
}

internal sealed record ProcessTraffic(string Application, int Pid, long StartTicks, long Download, long Upload, long Dropped)
{
    internal TrafficProcessKey Key => TrafficProcessKey.Create(Application, Pid, StartTicks);
}

/// <summary>
/// Applications maps each application name to download, upload and dropped counts.
/// </summary>
internal sealed record HierarchySnapshot(ConnectionTraffic[] Connections, ProcessTraffic[] Processes, ActiveConnection[] Active, Dictionary<string, (long Download, long Upload, long Dropped)> Applications);
