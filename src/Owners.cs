/*
 * Which process owns a connection. OwnerSnapshot reads the TCP and UDP tables with owning PIDs
 * from Windows IP Helper (IPv4 and IPv6) and resolves a connection key to its owner: an exact TCP
 * row first, else the socket listening on the local endpoint, an exact address before a wildcard
 * and, for IPv4 traffic, the IPv4 wildcard before the IPv6 one. A listener claimed by two
 * different processes resolves to nobody. OwnerLookup keeps one snapshot for the capture engine
 * and rebuilds it at most once per refresh interval unless forced. ServiceOwners asks the service
 * manager which services each process hosts.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace ArusLimit;

internal sealed class OwnerSnapshot
{
    private readonly Dictionary<int, ProcessIdentity> owners = new();
    private readonly Dictionary<ConnectionKey, int> connections = new();
    /// <summary>-1 marks a listener key claimed by more than one process.</summary>
    private readonly Dictionary<ListenerKey, int> listeners = new();
    private readonly List<(byte Protocol, Endpoint Local, Endpoint? Remote, string State, int Pid)> rows = [];

    public void SetPath(int pid, string path, long startTicks) => owners[pid] = new(pid, path, null, null, null, null, startTicks, null);

    public void AddListener(ListenerKey key, int pid) => listeners[key] = listeners.TryGetValue(key, out var old) && old != pid ? -1 : pid;

    public string? Resolve(ConnectionKey key) => Owner(key)?.Path;

    public ProcessIdentity? Owner(ConnectionKey key)
    {
        key = new(key.Protocol, key.Local with { Address = PacketParser.Normalize(key.Local.Address) }, key.Remote with { Address = PacketParser.Normalize(key.Remote.Address) });
        if (connections.TryGetValue(key, out var pid)) return owners.GetValueOrDefault(pid);
        var ipv4 = key.Local.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
        IPAddress[] candidates = ipv4 ? [key.Local.Address, IPAddress.Any, IPAddress.IPv6Any] : [key.Local.Address, IPAddress.IPv6Any];
        foreach (var address in candidates)
            if (listeners.TryGetValue(new(key.Protocol, new(address, key.Local.Port)), out pid))
                return pid < 0 ? null : owners.GetValueOrDefault(pid);
        return null;
    }

    public ActiveConnection[] Active() => [.. rows.Select(x => new ActiveConnection(owners.GetValueOrDefault(x.Pid) ?? new(x.Pid, null, null, null, null, null, 0, null), x.Protocol, x.Local, x.Remote, x.State, null))];

    private static readonly string[] States = ["", "CLOSED", "LISTEN", "SYN_SENT", "SYN_RCVD", "ESTABLISHED", "FIN_WAIT1", "FIN_WAIT2", "CLOSE_WAIT", "CLOSING", "LAST_ACK", "TIME_WAIT", "DELETE_TCB"];

    public static OwnerSnapshot Read(bool wantGeneral, bool wantServices)
    {
        var snapshot = new OwnerSnapshot();
        foreach (var family in new[] { Native.AF_INET, Native.AF_INET6 })
        {
            var v6 = family == Native.AF_INET6;
            // Row layouts of MIB_TCPROW_OWNER_PID / MIB_TCP6ROW_OWNER_PID and the UDP ones.
            foreach (var row in Table(true, family, v6 ? 56 : 24))
            {
                var local = v6 ? Address(row, 0, 16, 20) : Address(row, 4, 4, 8);
                var remote = v6 ? Address(row, 24, 16, 44) : Address(row, 12, 4, 16);
                var state = BitConverter.ToInt32(row, v6 ? 48 : 0);
                var pid = BitConverter.ToInt32(row, v6 ? 52 : 20);
                if (state == 2) snapshot.AddListener(new(6, local), pid);
                else snapshot.connections[new(6, local, remote)] = pid;
                snapshot.rows.Add((6, local, state == 2 ? null : remote, state is > 0 and < 13 ? States[state] : state.ToString(), pid));
            }
            foreach (var row in Table(false, family, v6 ? 28 : 12))
            {
                var local = v6 ? Address(row, 0, 16, 20) : Address(row, 0, 4, 4);
                var pid = BitConverter.ToInt32(row, v6 ? 24 : 8);
                snapshot.AddListener(new(17, local), pid);
                snapshot.rows.Add((17, local, null, "UDP", pid));
            }
        }
        var services = wantServices ? ServiceOwners.Read() : null;
        foreach (var pid in snapshot.rows.Select(x => x.Pid).Distinct())
        {
            var hosted = services?.GetValueOrDefault(pid);
            snapshot.owners[pid] = new(pid, ProcessPath(pid), wantGeneral ? UserSid(pid) : null, wantGeneral ? PackageFamily(pid) : null,
                hosted is { Length: 1 } ? hosted[0] : null, hosted is { Length: > 0 } ? string.Join(", ", hosted) : null, StartTicks(pid), null);
        }
        return snapshot;
    }

    /// <summary>Ports are kept in network byte order in the low two bytes of their DWORD.</summary>
    private static Endpoint Address(byte[] row, int offset, int length, int portOffset) =>
        new(PacketParser.Normalize(new IPAddress(row.AsSpan(offset, length).ToArray())), (ushort)(row[portOffset] << 8 | row[portOffset + 1]));

    /// <summary>Asks for the size first and grows the buffer until the table fits.</summary>
    private static List<byte[]> Table(bool tcp, int family, int rowSize)
    {
        var size = 0;
        for (var attempt = 0; ; attempt++)
        {
            var buffer = Marshal.AllocHGlobal(Math.Max(size, 4));
            try
            {
                var result = tcp ? Native.GetExtendedTcpTable(buffer, ref size, false, family, Native.TCP_TABLE_OWNER_PID_ALL, 0)
                    : Native.GetExtendedUdpTable(buffer, ref size, false, family, Native.UDP_TABLE_OWNER_PID, 0);
                if (result == Native.ERROR_INSUFFICIENT_BUFFER && attempt < 5) continue;
                if (result != 0) throw new Win32Exception((int)result, "IP Helper table read failed.");
                var count = Marshal.ReadInt32(buffer);
                var list = new List<byte[]>(count);
                for (var i = 0; i < count; i++)
                {
                    var row = new byte[rowSize];
                    Marshal.Copy(buffer + 4 + i * rowSize, row, 0, rowSize);
                    list.Add(row);
                }
                return list;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
    }

    /// <summary>
    /// Null when the process has exited, is closed to this account or has no executable file (a
    /// kernel thread reports only its name).
    /// </summary>
    public static string? ProcessPath(int pid)
    {
        try { using var process = Process.GetProcessById(pid); return process.MainModule?.FileName is { } file && Path.IsPathRooted(file) ? file : null; }
        catch { return null; }
    }

    public static long StartTicks(int pid)
    {
        try { using var process = Process.GetProcessById(pid); return process.StartTime.Ticks; }
        catch { return 0; }
    }

    /// <summary>The string SID of the account the process runs as, from its token.</summary>
    public static string? UserSid(int pid)
    {
        var process = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == IntPtr.Zero) return null;
        try
        {
            if (!Native.OpenProcessToken(process, Native.TOKEN_QUERY, out var token)) return null;
            try
            {
                Native.GetTokenInformation(token, Native.TokenUser, IntPtr.Zero, 0, out var needed);
                if (needed <= 0) return null;
                var buffer = Marshal.AllocHGlobal(needed);
                try
                {
                    // TOKEN_USER starts with the pointer to the SID.
                    return Native.GetTokenInformation(token, Native.TokenUser, buffer, needed, out _) ? new SecurityIdentifier(Marshal.ReadIntPtr(buffer)).Value : null;
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            finally { Native.CloseHandle(token); }
        }
        finally { Native.CloseHandle(process); }
    }

    /// <summary>Null for a process that is not packaged.</summary>
    public static string? PackageFamily(int pid)
    {
        var process = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == IntPtr.Zero) return null;
        try
        {
            uint length = 256;
            var name = new StringBuilder((int)length);
            return Native.GetPackageFamilyName(process, ref length, name) == 0 ? name.ToString() : null;
        }
        finally { Native.CloseHandle(process); }
    }
}

internal sealed class OwnerLookup
{
    private readonly object gate = new();
    private OwnerSnapshot snapshot = new();
    private long lastRead = long.MinValue;
    public bool IncludeIdentity { get; set; }
    public bool IncludeServices { get; set; }

    /// <summary>
    /// Rebuilds the snapshot when forced, or when flowActiveMilliseconds have passed since the last
    /// rebuild.
    /// </summary>
    public void Refresh(bool force, int flowActiveMilliseconds)
    {
        var now = Environment.TickCount64;
        lock (gate) if (!force && now - lastRead < flowActiveMilliseconds) return;
        var next = OwnerSnapshot.Read(IncludeIdentity, IncludeServices);
        lock (gate) { snapshot = next; lastRead = now; }
    }

    public ProcessIdentity? FindIdentity(ConnectionKey key) { lock (gate) return snapshot.Owner(key); }

    public ActiveConnection[] Active() { lock (gate) return snapshot.Active(); }
}

internal static class ServiceOwners
{
    /// <summary>PID to the names of the running services it hosts.</summary>
    public static Dictionary<int, string[]> Read()
    {
        var manager = Native.OpenSCManager(null, null, Native.SC_MANAGER_ENUMERATE_SERVICE);
        if (manager == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var result = new Dictionary<int, List<string>>();
            uint resume = 0, size = 0;
            var more = true;
            while (more)
            {
                var buffer = Marshal.AllocHGlobal((int)Math.Max(size, 4));
                try
                {
                    more = false;
                    if (!Native.EnumServicesStatusEx(manager, Native.SC_ENUM_PROCESS_INFO, Native.SERVICE_WIN32, Native.SERVICE_ACTIVE, buffer, size, out var needed, out var count, ref resume, null))
                    {
                        var error = Marshal.GetLastWin32Error();
                        if (error != Native.ERROR_MORE_DATA) throw new Win32Exception(error);
                        more = true;
                        size = Math.Max(size, needed);
                    }
                    // ENUM_SERVICE_STATUS_PROCESSW: two string pointers, then SERVICE_STATUS_PROCESS
                    // whose eighth DWORD is the process id.
                    var stride = (2 * IntPtr.Size + 36 + IntPtr.Size - 1) / IntPtr.Size * IntPtr.Size;
                    for (var i = 0; i < count; i++)
                    {
                        var entry = buffer + i * stride;
                        var name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(entry));
                        var pid = Marshal.ReadInt32(entry + 2 * IntPtr.Size + 28);
                        if (pid == 0 || string.IsNullOrEmpty(name)) continue;
                        if (!result.TryGetValue(pid, out var names)) result.Add(pid, names = []);
                        names.Add(name!);
                    }
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            return result.ToDictionary(x => x.Key, x => x.Value.ToArray());
        }
        finally { Native.CloseServiceHandle(manager); }
    }
}

/// <summary>
/// kernel32 is named without ".dll": Mono's own configuration maps "kernel32.dll" into the runtime,
/// and Windows appends the extension itself.
/// </summary>
internal static class Native
{
    public const int AF_INET = 2, AF_INET6 = 23, TCP_TABLE_OWNER_PID_ALL = 5, UDP_TABLE_OWNER_PID = 1;
    public const uint ERROR_INSUFFICIENT_BUFFER = 122;
    public const int ERROR_MORE_DATA = 234;
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000, TOKEN_QUERY = 0x0008, SC_MANAGER_ENUMERATE_SERVICE = 0x0004;
    public const int TokenUser = 1, SC_ENUM_PROCESS_INFO = 0, SERVICE_WIN32 = 0x30, SERVICE_ACTIVE = 1;

    [DllImport("iphlpapi.dll")]
    public static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, int reserved);
    [DllImport("iphlpapi.dll")]
    public static extern uint GetExtendedUdpTable(IntPtr table, ref int size, bool order, int family, int tableClass, int reserved);
    [DllImport("kernel32", SetLastError = true)]
    public static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32")]
    public static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    public static extern int GetPackageFamilyName(IntPtr process, ref uint length, StringBuilder name);
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool GetTokenInformation(IntPtr token, int informationClass, IntPtr buffer, int length, out int needed);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenSCManagerW")]
    public static extern IntPtr OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "EnumServicesStatusExW")]
    public static extern bool EnumServicesStatusEx(IntPtr manager, int infoLevel, int type, int state, IntPtr buffer, uint size, out uint needed, out uint count, ref uint resume, string? group);
    [DllImport("advapi32.dll")]
    public static extern bool CloseServiceHandle(IntPtr handle);
}
