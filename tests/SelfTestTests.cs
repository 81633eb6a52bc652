/*
 * Runs the program's --self-test once per test class and splits its report into lines keyed by
 * check name. The SelfTestReport fixture does the run on the shared UI thread, skipping TOTAL
 * lines and deleting the report file afterwards. Each theory case then looks up one check by its
 * exact name and requires a PASS line for it. A renamed or dropped check shows up as a missing
 * check rather than a failed one.
 */
namespace ArusLimit.Tests;

/// <summary>Runs the program's own --self-test once and reads its report.</summary>
public sealed class SelfTestReport
{
    /// <summary>
    /// Maps a check name to its whole report line; if a name repeats, the later line replaces the
    /// earlier one.
    /// </summary>
    public Dictionary<string, string> Lines { get; } = new();

    public SelfTestReport()
    {
        var file = Path.Combine(Path.GetTempPath(), "aruslimit-self-test-" + Guid.NewGuid().ToString("N") + ".txt");
        // OnUiThread blocks until Run finishes and rethrows any exception from it.
        TestSupport.OnUiThread(() => SelfTest.Run(file));
        foreach (var line in File.ReadAllLines(file).Where(x => !x.StartsWith("TOTAL")))
        {
            // Drops the five-character status prefix, then keeps the text before the first ": ".
            // For example "PASS Traffic counters" gives "Traffic counters"; a line shorter than
            // five characters would throw here.
            var name = line.Substring(5).Split(new[] { ": " }, 2, StringSplitOptions.None)[0];
            Lines[name] = line;
        }
        File.Delete(file);
    }
}

/// <summary>
/// xUnit builds the SelfTestReport fixture once and hands the same instance to every case, so the
/// self-test runs a single time for the whole theory.
/// </summary>
public sealed class SelfTestTests : IClassFixture<SelfTestReport>
{
    private readonly SelfTestReport report;
    public SelfTestTests(SelfTestReport report) => this.report = report;

    /// <summary>
    /// Each name must equal, character for character, the name part of a report line.
    /// </summary>
    [Theory]
    [InlineData("Rate units Auto boundaries, fixed scale and editable round trips")]
    [InlineData("Numeric application sorting, both directions and unlimited last")]
    [InlineData("Tree scope identity, tuple isolation, inherited access and simultaneous caps")]
    [InlineData("1 kbps serialization and bounded queue")]
    [InlineData("Independent direction clocks and unlimited")]
    [InlineData("IPv4 TCP tuple direction")]
    [InlineData("IPv6 UDP extension header")]
    [InlineData("Ambiguous endpoint bypass")]
    [InlineData("Windows IP Helper TCP IPv4 owner")]
    [InlineData("Windows IP Helper TCP IPv6 owner")]
    [InlineData("Windows IP Helper UDP IPv4 owner")]
    [InlineData("Windows IP Helper UDP IPv6 owner")]
    [InlineData("IPv4 traffic on IPv6 wildcard socket")]
    [InlineData("Packet direction and reinjection flags")]
    [InlineData("WinDivert native ABI and filter compilation")]
    [InlineData("Rule directions and validation")]
    [InlineData("Traffic counters")]
    [InlineData("Filter priority, app, protocol, direction, IP and port")]
    [InlineData("Rule scheduler overnight and weekly bucket")]
    [InlineData("Local endpoint, domain, Windows SID and package filters")]
    [InlineData("Asynchronous DNS resolution of localhost")]
    [InlineData("Ignore overrides limit and quota; Ask session decisions")]
    [InlineData("Exclusive capture lease and release")]
    [InlineData("Weighted priority pool shares capacity and redistributes idle bandwidth")]
    [InlineData("Priority rules match and reject inconsistent pool settings")]
    [InlineData("Advanced rule editor persistence and validation")]
    [InlineData("Quota charge, deny, refund, period reset and persistence")]
    [InlineData("Quota throttle and notify allow usage beyond threshold")]
    [InlineData("Traffic history, log and statistics persistence")]
    [InlineData("Remote TLS, role permissions and token revocation")]
    [InlineData("SQLite legacy import idempotence, query limit and daily totals")]
    [InlineData("SQLite concurrent capture and flushing")]
    [InlineData("Connection counters and expiry")]
    [InlineData("VirusTotal hash-only request and response handling")]
    [InlineData("Background host rule validation and persistence")]
    [InlineData("Rate input keeps 1 bit/s while switching units")]
    public void CheckPasses(string name)
    {
        // A check absent from the report fails with a message naming it.
        Assert.True(report.Lines.ContainsKey(name), "missing check: " + name);
        // Only a PASS prefix counts; any other status line fails the case.
        Assert.StartsWith("PASS ", report.Lines[name]);
    }
}
