/*
 * P/Invoke declarations for WinDivert.dll 2.x: only the functions and constants this program calls.
 * DivertAddress is the 80-byte WINDIVERT_ADDRESS: a timestamp, one flag word with the layer, event
 * and direction bits, and a 64-byte union of which the flow-layer fields are mapped here.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ArusLimit;

internal enum Layer { Network = 0, Flow = 2 }

/// <summary>
/// Fixing the size at 80 keeps the managed struct as large as the native address even though
/// nothing after offset 72 is mapped, so a receive never writes past it.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 80)]
internal struct DivertAddress
{
    [FieldOffset(0)] public long Timestamp;
    /// <summary>Layer:8, Event:8, then Sniffed, Outbound, Loopback, Impostor and IPv6 bits.</summary>
    [FieldOffset(8)] public uint Flags;
    /// <summary>The flow's endpoint id.</summary>
    [FieldOffset(16)] public ulong Data0;
    /// <summary>
    /// Offsets 24 to 31 are left unmapped, so Data0 is the only field read from bytes 16 to 31.
    /// </summary>
    [FieldOffset(32)] public uint FlowPid;
    /// <summary>
    /// Each address is four 32-bit words. FlowOwners passes them as one array to
    /// WinDivertHelperFormatIPv6Address.
    /// </summary>
    [FieldOffset(36)] public uint Local0;
    [FieldOffset(40)] public uint Local1;
    [FieldOffset(44)] public uint Local2;
    [FieldOffset(48)] public uint Local3;
    [FieldOffset(52)] public uint Remote0;
    [FieldOffset(56)] public uint Remote1;
    [FieldOffset(60)] public uint Remote2;
    [FieldOffset(64)] public uint Remote3;
    [FieldOffset(68)] public ushort FlowLocalPort;
    [FieldOffset(70)] public ushort FlowRemotePort;
    [FieldOffset(72)] public byte FlowProtocol;

    /// <summary>
    /// Shifts bind tighter than the masks. Example: Flags 0x00020102 gives Layer 2, Event 1 and
    /// Outbound true.
    /// </summary>
    public int Layer => (int)(Flags & 0xFF);
    public int Event => (int)(Flags >> 8 & 0xFF);
    public bool Sniffed => (Flags & 1u << 16) != 0;
    public bool Outbound => (Flags & 1u << 17) != 0;
    public bool Loopback => (Flags & 1u << 18) != 0;
    public bool Impostor => (Flags & 1u << 19) != 0;
}

internal static class Divert
{
    private const string Library = "WinDivert.dll";
    /// <summary>
    /// These alias the enum values as int, so they fit the int layer parameter of WinDivertOpen.
    /// </summary>
    public const int WINDIVERT_LAYER_NETWORK = (int)Layer.Network, WINDIVERT_LAYER_FLOW = (int)Layer.Flow;
    /// <summary>
    /// These are bits and are combined with OR, as FlowOwners does with sniff and receive-only.
    /// </summary>
    public const ulong WINDIVERT_FLAG_SNIFF = 0x0001, WINDIVERT_FLAG_RECV_ONLY = 0x0004;
    public const int WINDIVERT_EVENT_FLOW_ESTABLISHED = 1, WINDIVERT_EVENT_FLOW_DELETED = 2;
    public const int WINDIVERT_PARAM_QUEUE_LENGTH = 0, WINDIVERT_PARAM_QUEUE_TIME = 1, WINDIVERT_PARAM_QUEUE_SIZE = 2;
    public const int WINDIVERT_SHUTDOWN_RECV = 1;
    /// <summary>
    /// 40 + 0xFFFF = 65575 bytes.
    /// </summary>
    public const int WINDIVERT_MTU_MAX = 40 + 0xFFFF;

    /// <summary>
    /// SetLastError lets callers read the Win32 error afterwards through Marshal.GetLastWin32Error,
    /// as FlowOwners does when an open fails.
    /// </summary>
    [DllImport(Library, CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern IntPtr WinDivertOpen(string filter, int layer, short priority, ulong flags);
    /// <summary>
    /// The packet buffer may be null with length 0. The flow reader does this because flow events
    /// carry no packet bytes.
    /// </summary>
    [DllImport(Library, SetLastError = true)]
    public static extern bool WinDivertRecv(IntPtr handle, byte[]? packet, uint packetLength, out uint receivedLength, out DivertAddress address);
    [DllImport(Library, SetLastError = true)]
    public static extern bool WinDivertSend(IntPtr handle, byte[] packet, uint packetLength, out uint sentLength, ref DivertAddress address);
    [DllImport(Library, SetLastError = true)]
    public static extern bool WinDivertSetParam(IntPtr handle, int param, ulong value);
    [DllImport(Library, SetLastError = true)]
    public static extern bool WinDivertShutdown(IntPtr handle, int how);
    [DllImport(Library, SetLastError = true)]
    public static extern bool WinDivertClose(IntPtr handle);
    [DllImport(Library, CharSet = CharSet.Ansi)]
    public static extern bool WinDivertHelperFormatIPv6Address(uint[] address, StringBuilder buffer, uint bufferLength);
    [DllImport(Library, CharSet = CharSet.Ansi)]
    public static extern bool WinDivertHelperCompileFilter(string filter, int layer, byte[] filterObject, uint objectLength, out IntPtr errorText, out uint errorPosition);
}
