/*
 * Defines one bandwidth rule as a mutable record and an IP/CIDR matcher that it uses. Validate
 * checks every field group and throws ArgumentException at the first failure; it also calls
 * IpRange.Parse, the SecurityIdentifier constructor and Uri.CheckHostName and relies on them
 * throwing or rejecting bad text. Active decides whether the rule applies at a local time from
 * Enabled, the day mask and the Start/End window. Bucket turns a time into a string key for the
 * current quota period. IpRange.Contains compares an address with a parsed prefix after both go
 * through PacketParser.Normalize.
 */
using System.Security.Principal;

namespace ArusLimit;

enum RuleProtocol { Any, TCP, UDP }
enum RuleDirection { Both, Upload, Download }
enum RuleAction { Limit, Block, Allow, Priority, Ignore, Ask }
enum TrafficScope { Both, Application, Process, Connection }
enum QuotaPeriod { Daily, Weekly, Monthly }
enum QuotaAction { Block, Notify, Throttle }

sealed record NetworkRule
{
    /// <summary>
    /// Each new instance gets a fresh Guid, and Validate rejects Guid.Empty.
    /// </summary>
    [System.ComponentModel.Browsable(false)] public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "New rule";
    public bool Enabled { get; set; } = true;
    public int Priority { get; set; } = 100;
    [System.ComponentModel.Description("Full executable path or * for all applications.")] public string Application { get; set; } = "*";
    public RuleProtocol Protocol { get; set; } = RuleProtocol.Any;
    public RuleDirection Direction { get; set; } = RuleDirection.Both;
    [System.ComponentModel.Description("Remote IPv4 or IPv6 address / CIDR, or * for any.")] public string RemoteAddress { get; set; } = "*";
    [System.ComponentModel.Description("0 = any port, otherwise exact remote port.")] public int RemotePort { get; set; } = 0;
    [System.ComponentModel.Description("0 = any local port.")] public int LocalPort { get; set; } = 0;
    [System.ComponentModel.Description("Local IPv4/IPv6 or CIDR; * = any.")] public string LocalAddress { get; set; } = "*";
    [System.ComponentModel.Description("Exact DNS hostname; * = any. Matches periodically resolved IP addresses.")] public string RemoteDomain { get; set; } = "*";
    [System.ComponentModel.Description("Windows account SID; * = any.")] public string WindowsUserSid { get; set; } = "*";
    [System.ComponentModel.Description("Microsoft Store package family name; * = any.")] public string PackageFamily { get; set; } = "*";
    [System.ComponentModel.Description("Exact Windows service name; applies only when the owning PID hosts a single service. * = any.")] public string WindowsService { get; set; } = "*";
    public RuleAction Action { get; set; } = RuleAction.Limit;
    /// <summary>
    /// Both marks a filter rule of the Rules page; Application, Process and Connection are the
    /// tree's levels. Validate's hierarchy check uses the declaration order of TrafficScope, so
    /// Process and Connection need a positive ProcessId and ProcessStartTicks.
    /// </summary>
    [System.ComponentModel.Browsable(false)] public TrafficScope Scope { get; set; } = TrafficScope.Both;
    [System.ComponentModel.Browsable(false)] public int ProcessId { get; set; } = 0;
    [System.ComponentModel.Browsable(false)] public long ProcessStartTicks { get; set; } = 0;
    [System.ComponentModel.DisplayName("Download rate"), System.ComponentModel.TypeConverter(typeof(RateUnitConverter))] public double DownloadKbps { get; set; } = 0;
    [System.ComponentModel.DisplayName("Upload rate"), System.ComponentModel.TypeConverter(typeof(RateUnitConverter))] public double UploadKbps { get; set; } = 0;
    [System.ComponentModel.Description("Priority rules sharing this pool compete for the same configured bandwidth.")] public string BandwidthPool { get; set; } = "Default";
    [System.ComponentModel.Description("Relative weight within the pool (1-100). Idle classes do not reserve bandwidth.")] public int BandwidthWeight { get; set; } = 10;
    [System.ComponentModel.Description("Total pool capacity. Use bit/s, Kbit/s, Mbit/s or Gbit/s. 0 disables pool shaping for this direction."), System.ComponentModel.DisplayName("Pool download rate"), System.ComponentModel.TypeConverter(typeof(RateUnitConverter))] public double PoolDownloadKbps { get; set; } = 10000;
    [System.ComponentModel.DisplayName("Pool upload rate"), System.ComponentModel.TypeConverter(typeof(RateUnitConverter))] public double PoolUploadKbps { get; set; } = 10000;
    [System.ComponentModel.Description("Combined IP byte quota in MiB; 0 = no quota.")] public double QuotaMiB { get; set; } = 0;
    public QuotaPeriod QuotaPeriod { get; set; } = QuotaPeriod.Daily;
    [System.ComponentModel.Description("Action when the quota is exceeded. Notify continues traffic and records quota events.")] public QuotaAction QuotaAction { get; set; }
    [System.ComponentModel.Description("Rate after quota is exceeded (both directions). Required for Throttle."), System.ComponentModel.DisplayName("Quota throttle rate"), System.ComponentModel.TypeConverter(typeof(RateUnitConverter))] public double QuotaThrottleKbps { get; set; } = 64;
    /// <summary>
    /// Bit n is 1 &lt;&lt; (int)DayOfWeek, so Sunday is bit 0 and Saturday is bit 6; Validate
    /// accepts 1 to 127.
    /// </summary>
    [System.ComponentModel.Description("Day mask: Sun=1 Mon=2 Tue=4 Wed=8 Thu=16 Fri=32 Sat=64; 127=every day.")] public int Days { get; set; } = 127;
    [System.ComponentModel.Description("Local time HH:mm; equal start/end = all day.")] public string Start { get; set; } = "00:00";
    public string End { get; set; } = "00:00";

    public void Validate()
    {
        // A Throttle quota action also needs a throttle rate above zero, not just a valid one.
        if (Id == Guid.Empty || string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Application) ||
            RemotePort is < 0 or > 65535 || LocalPort is < 0 or > 65535 || Days is < 1 or > 127 ||
            !TimeOnly.TryParseExact(Start, "HH:mm", out _) || !TimeOnly.TryParseExact(End, "HH:mm", out _) ||
            !LimitRule.ValidRate(DownloadKbps) || !LimitRule.ValidRate(UploadKbps) ||
            !double.IsFinite(QuotaMiB) || QuotaMiB < 0 || QuotaMiB > 1_000_000_000 ||
            !Enum.IsDefined(Action) || !Enum.IsDefined(Direction) || !Enum.IsDefined(Protocol) ||
            !Enum.IsDefined(QuotaPeriod) ||
            !Enum.IsDefined(QuotaAction) || !LimitRule.ValidRate(QuotaThrottleKbps) ||
            (QuotaAction == QuotaAction.Throttle && QuotaThrottleKbps <= 0))
            throw new ArgumentException("Invalid rule: " + Name);
        // Any tree scope needs a specific Application, cannot be Priority and
        // cannot carry a quota. Connection scope also needs a concrete protocol, both ports
        // nonzero, and literal addresses rather than * or a CIDR.
        if (!Enum.IsDefined(Scope) || (Scope != TrafficScope.Both &&
            (Application == "*" || Action is RuleAction.Priority || QuotaMiB > 0 ||
             Scope >= TrafficScope.Process && (ProcessId <= 0 || ProcessStartTicks <= 0) ||
             Scope == TrafficScope.Connection && (Protocol == RuleProtocol.Any || LocalPort == 0 ||
                RemotePort == 0 || !System.Net.IPAddress.TryParse(LocalAddress, out _) ||
                !System.Net.IPAddress.TryParse(RemoteAddress, out _)))))
            throw new ArgumentException("Invalid hierarchy scope: " + Name);
        // The parsed ranges are discarded; the calls are made only so that malformed text throws.
        IpRange.Parse(RemoteAddress);
        IpRange.Parse(LocalAddress);
        // A trailing dot is trimmed, so "host.example." passes, while IP literals fail because
        // CheckHostName reports them as IPv4 or IPv6 rather than Dns.
        if (RemoteDomain != "*" && Uri.CheckHostName(RemoteDomain.TrimEnd('.')) != UriHostNameType.Dns)
            throw new ArgumentException("Enter an exact DNS hostname or *.");
        // The constructor throws on a malformed SID string, and the object is discarded.
        if (WindowsUserSid != "*") _ = new SecurityIdentifier(WindowsUserSid);
        // The wildcard for these filters is "*", so blank or empty text is rejected instead of
        // being read as "any".
        if (string.IsNullOrWhiteSpace(PackageFamily) || string.IsNullOrWhiteSpace(WindowsService))
            throw new ArgumentException("Package and service filters are required.");
        // A Priority rule needs a pool name of 1 to 100 characters, a weight from 1 to 100, and at
        // least one nonzero pool capacity. It cannot combine a quota with the Throttle quota
        // action.
        if (Action == RuleAction.Priority &&
            (string.IsNullOrWhiteSpace(BandwidthPool) || BandwidthPool.Length > 100 ||
             BandwidthWeight is < 1 or > 100 ||
             !LimitRule.ValidRate(PoolDownloadKbps) || !LimitRule.ValidRate(PoolUploadKbps) ||
             PoolDownloadKbps == 0 && PoolUploadKbps == 0 ||
             QuotaBytes > 0 && QuotaAction == QuotaAction.Throttle))
            throw new ArgumentException("Invalid priority pool, weight, capacity, or incompatible quota throttle.");
    }

    public bool Active(DateTime now)
    {
        if (!Enabled) return false;
        // ParseExact throws if Start or End is not HH:mm, so the rule should have passed Validate
        // first.
        TimeOnly s = TimeOnly.ParseExact(Start, "HH:mm"), e = TimeOnly.ParseExact(End, "HH:mm"), t = TimeOnly.FromDateTime(now);
        int day = (int)now.DayOfWeek;
        // In a window that crosses midnight, the hours after midnight belong to the day the window
        // started. For 22:00–06:00 at Tuesday 03:00, day 2 becomes (2+6)%7 = 1, Monday; Sunday 0
        // becomes 6, Saturday.
        if (s > e && t < e) day = (day + 6) % 7;
        // With Days = 2 (Monday only), the mask test passes for Monday and for the early hours of
        // Tuesday in an overnight window.
        if ((Days & (1 << day)) == 0) return false;
        // Equal times mean all day. Otherwise a same-day window is [s, e), so 09:00–17:00 excludes
        // 17:00, and a wrapping window matches after s or before e.
        return s == e || (s < e ? t >= s && t < e : t >= s || t < e);
    }

    /// <summary>
    /// Weekly buckets start on Monday: Sunday steps back (0+6)%7 = 6 days and Wednesday steps back
    /// 2 days, so every day of one week shares a key.
    /// </summary>
    public string Bucket(DateTime now) => QuotaPeriod switch
    {
        QuotaPeriod.Monthly => now.ToString("yyyy-MM"),
        QuotaPeriod.Weekly => now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd"),
        _ => now.ToString("yyyy-MM-dd")
    };

    /// <summary>
    /// The cast truncates toward zero: 1.5 MiB gives 1,572,864 bytes, and 0 means no quota.
    /// </summary>
    public long QuotaBytes => (long)(QuotaMiB * 1_048_576d);
}

sealed class IpRange
{
    /// <summary>
    /// A null byte array means the range matches everything, and bits is then unused.
    /// </summary>
    private readonly byte[]? bytes; private readonly int bits;
    private IpRange(byte[]? address, int prefix) { bytes = address; bits = prefix; }
    public static IpRange Parse(string text)
    {
        // "*", empty and whitespace all give the match-all range.
        if (string.IsNullOrWhiteSpace(text) || text == "*") return new(null, 0);
        var parts = text.Split('/');
        // More than one slash, or an address part that does not parse, is rejected.
        if (parts.Length > 2 || !System.Net.IPAddress.TryParse(parts[0], out var ip)) throw new ArgumentException("Invalid remote IP/CIDR");
        byte[] raw = PacketParser.Normalize(ip).GetAddressBytes();
        // Without a prefix the whole address must match: 32 bits for 4 bytes and 128 for 16 bytes.
        // A prefix outside 0 to that length throws.
        int prefix = raw.Length * 8;
        if (parts.Length == 2 && (!int.TryParse(parts[1], out prefix) || prefix < 0 || prefix > raw.Length * 8))
            throw new ArgumentException("Invalid CIDR prefix");
        return new(raw, prefix);
    }
    public bool Contains(System.Net.IPAddress ip)
    {
        if (bytes is null) return true;
        byte[] candidate = PacketParser.Normalize(ip).GetAddressBytes();
        // Addresses of different byte lengths never match, even after normalizing.
        if (candidate.Length != bytes.Length) return false;
        // For /20, full is 2 and extra is 4. The first two bytes must be equal, then the high four
        // bits of byte 2 are compared using the mask (byte)(0xff << 4) = 0xF0.
        int full = bits / 8, extra = bits % 8;
        if (!candidate.AsSpan(0, full).SequenceEqual(bytes.AsSpan(0, full))) return false;
        // When the prefix is a whole number of bytes, extra is 0 and the check stops there. This
        // is why bytes[full] is never read past the end when the prefix is the full address
        // length.
        return extra == 0 || ((bytes[full] ^ candidate[full]) & (byte)(0xff << (8 - extra))) == 0;
    }
}
