using System.Diagnostics;
using System.Net.Sockets;
using LanriLix;

namespace ArusLimit.Tests;

/// <summary>Runs the program's outside-service code against the stand-ins in stubs/.</summary>
public sealed class OutsideServiceTests : IDisposable
{
    /// <summary>
    /// Four directories above the test output folder; the stubs folder and the GeoIP fixture path
    /// are both resolved against it.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private readonly List<Process> servers = [];
    /// <summary>
    /// Created when the instance is built, so a test can write its report there at once.
    /// </summary>
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "aruslimit-outside-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        foreach (var server in servers) { server.Kill(); server.Dispose(); }
        Directory.Delete(folder, true);
    }

    /// <summary>Starts a stand-in on a free port and returns its origin once it accepts connections.</summary>
    private string Serve(string script)
    {
        var port = TestSupport.FreePort();
        // The script gets the port as --port; its process is recorded before polling, so Dispose
        // kills it even if it never starts listening.
        servers.Add(Process.Start(new ProcessStartInfo("python3", $"{Path.Combine(Root, "stubs", script)} --port {port}") { UseShellExecute = false })!);
        // Up to 50 attempts 100 ms apart, about five seconds, before giving up with a
        // TimeoutException.
        for (var i = 0; i < 50; i++)
        {
            // A connection that succeeds proves the script is listening; the probe is closed right
            // away.
            try { using var probe = new TcpClient("127.0.0.1", port); return $"http://127.0.0.1:{port}"; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new TimeoutException(script + " did not start");
    }

    [Fact]
    public void GeoIpModeFindsTheFixtureAddress()
    {
        var report = Path.Combine(folder, "geoip-test.txt");
        // Success here is an exit code of 0 plus a report naming London for the fixture database.
        Assert.Equal(0, IntegrationTest.GeoIp(report, Path.Combine(Root, "../shared/data/GeoIP2-City-Test.mmdb")));
        Assert.Contains("London", File.ReadAllText(report));
    }

    [Fact]
    public void CapacityModeMeasuresBothDirections()
    {
        Environment.SetEnvironmentVariable("ARUSLIMIT_SPEED_URL", Serve("speed_service.py"));
        var report = Path.Combine(folder, "capacity-test.txt");
        Assert.Equal(0, IntegrationTest.Capacity(report));
        Assert.StartsWith("PASS", File.ReadAllText(report));
    }

    [Fact]
    public async Task AccountSignsInThroughTheBrowserApprovalAndSignsOut()
    {
        Environment.SetEnvironmentVariable("FMM_SOFTWARE_URL", Serve("account_service.py"));
        var client = new AccountClient("ArusLimit");
        var verifier = AccountClient.NewVerifier();
        var request = await client.Start(verifier);
        // Before any browser approval, claiming the request must still answer pending.
        Assert.True((await client.Claim(request.id!, verifier)).pending);
        // A plain GET of the browser URI stands in for the user approving; a non-success status
        // fails the test here.
        using (var http = new HttpClient()) (await http.GetAsync(client.BrowserUri(request))).EnsureSuccessStatusCode();
        var claimed = await client.Claim(request.id!, verifier);
        Assert.False(claimed.pending);
        // The token from the second claim must give back the same user name through Me.
        Assert.Equal(claimed.user!.name, (await client.Me(claimed.token!)).user!.name);
        await client.Logout(claimed.token!);
        // After Logout the same token is refused: Me throws AccountHttpException carrying status
        // 401.
        Assert.Equal(401, (await Assert.ThrowsAsync<AccountHttpException>(() => client.Me(claimed.token!))).Status);
    }

    [Fact]
    public void VersionGateAnswersUpdateRequired()
    {
        Environment.SetEnvironmentVariable("FMM_SOFTWARE_URL", Serve("account_service.py"));
        Assert.Equal("update_required", DesktopVersion.Check("ArusLimit", "NL_APP", DesktopVersion.ArusLimitVersion).status);
    }
}
