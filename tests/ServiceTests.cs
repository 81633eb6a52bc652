using System.Diagnostics;

namespace ArusLimit.Tests;

public sealed class ServiceTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "aruslimit-service-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task HostAnswersReplaceStartStatusAndStopThroughThePipe()
    {
        Environment.SetEnvironmentVariable("WINDIVERT_STUB_PORT", TestSupport.FreePort().ToString());
        using var host = new BackgroundHost(Path.Combine(folder, "host"));
        using var stop = new CancellationTokenSource();
        var name = "ArusLimit.Test." + Guid.NewGuid().ToString("N");
        // The server loop runs until the token is cancelled; it is awaited at the end so any error
        // it raised surfaces in the test.
        var serve = ServicePipe.Serve(name, host, stop.Token);
        var rules = new ServiceRules([new LimitRule("/usr/bin/curl", 32, 0, true)], []);
        // Rules are replaced before start, so capture begins with the 32 Kbit/s curl limit that
        // the rules query reads back.
        Assert.True((await ServicePipe.Send(new ServiceRequest("replace", rules), name)).Ok);
        Assert.True((await ServicePipe.Send(new ServiceRequest("start"), name)).Ok);
        var status = await ServicePipe.Send(new ServiceRequest("status"), name);
        Assert.True(status.Ok);
        Assert.StartsWith("Capture active", status.Message);
        Assert.Equal(32, (await ServicePipe.Send(new ServiceRequest("rules"), name)).Rules!.Basic.Single().DownloadKbps);
        Assert.True((await ServicePipe.Send(new ServiceRequest("stop"), name)).Ok);
        // After stop the host still answers status, now reporting capture stopped.
        Assert.StartsWith("Capture stopped", (await ServicePipe.Send(new ServiceRequest("status"), name)).Message);
        stop.Cancel();
        await serve;
    }

    [Fact]
    public void ServiceUnderMonoServiceAnswersPipeAndRemoteTls()
    {
        var lockFile = Path.Combine(folder, "service.lock");
        // The -l: lock file is where mono-service records the service's process id; the finally
        // block reads it to stop the service.
        var start = new ProcessStartInfo("mono-service", $"-l:{lockFile} -n:ArusLimitValidationService {typeof(SelfTest).Assembly.Location} --scm-test-service") { UseShellExecute = false };
        // XDG_DATA_HOME points the service's per-user data at the temp folder, which Dispose
        // deletes.
        start.EnvironmentVariables["XDG_DATA_HOME"] = folder;
        start.EnvironmentVariables["WINDIVERT_STUB_PORT"] = TestSupport.FreePort().ToString();
        // Only the launcher process is disposed here; the service keeps running until the finally
        // block stops it.
        using (Process.Start(start)!) { }
        try
        {
            ServiceReply? status = null;
            // Up to 40 tries 500 ms apart, about 20 seconds, for the service's pipe to answer.
            for (var i = 0; i < 40 && status is null; i++)
            {
                try { status = IntegrationTest.Send(new ServiceRequest("status")); }
                catch (Exception) { Thread.Sleep(500); }
            }
            Assert.NotNull(status);
            Assert.StartsWith("Capture active", status!.Message);
            var viewer = IntegrationTest.Send(new ServiceRequest("remote-create", User: "viewer", Role: RemoteRole.Viewer));
            var port = TestSupport.FreePort();
            // Remote access listens on a fresh free port; the reply carries the certificate
            // fingerprint used below.
            var remote = IntegrationTest.Send(new ServiceRequest("remote-start", Address: "127.0.0.1", Port: port, Restore: true));
            Assert.True(remote.Ok, remote.Message);
            // Each exchange pins that fingerprint, authenticates with the viewer's token and
            // blocks on the async call.
            RemoteResponse Exchange(string command) => RemoteWire.Send("127.0.0.1", port, remote.Fingerprint!, new RemoteRequest(viewer.Token!, command)).GetAwaiter().GetResult();
            Assert.StartsWith("Capture active", Exchange("status").Message);
            // The viewer role can read status, but stop is refused.
            Assert.False(Exchange("stop").Ok);
            // The service host's services are what the self-test's service check reads.
            var report = Path.Combine(folder, "self-test.txt");
            TestSupport.OnUiThread(() => SelfTest.Run(report));
            Assert.Contains("PASS Windows SCM service enumeration and unambiguous service matching", File.ReadAllLines(report));
        }
        finally
        {
            // If the lock file is missing or holds no number, nothing is stopped. Otherwise the
            // service gets SIGTERM and up to ten seconds to exit.
            if (File.Exists(lockFile) && int.TryParse(File.ReadAllText(lockFile).Trim(), out var pid))
                using (var service = Process.GetProcessById(pid)) { Process.Start("kill", "-TERM " + pid)!.WaitForExit(); service.WaitForExit(10000); }
        }
    }
}
