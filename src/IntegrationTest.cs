/*
 * Command-line self-tests that each write their outcome to a result file and return 0 for pass or
 * 1 for fail. Capacity and GeoIp run directly and write one line. Stress and ScmProbe go through
 * Run, which first demands administrator rights, logs progress lines, then appends PASS or FAIL.
 * Stress compares curl throughput with and without the limiter engine, then checks attribution and
 * shaping. ScmProbe drives the installed validation service over its named pipe and its pinned TLS
 * remote channel, checking roles, rules, counters, capture restart, persistence across a service
 * restart and token revocation.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Security.Principal;
using MaxMind.GeoIP2;
using MaxMind.GeoIP2.Exceptions;

namespace ArusLimit;

internal static class IntegrationTest
{
    /// <summary>
    /// Stress runs 4 parallel downloads of 2,097,152 bytes each, 8 MiB in total.
    /// </summary>
    private const int Concurrent = 4;
    private const int Bytes = 2 * 1024 * 1024;

    /// <summary>
    /// The file is emptied first so an earlier PASS cannot remain. Any exception, including a
    /// failed Require or the administrator check, is recorded as FAIL with its full text.
    /// </summary>
    private static int Run(string file, Action<Action<string>> test)
    {
        File.WriteAllText(file, "");
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                throw new UnauthorizedAccessException("Administrator required.");
            test(value => File.AppendAllText(file, value + Environment.NewLine));
            File.AppendAllText(file, "PASS" + Environment.NewLine);
            return 0;
        }
        catch (Exception exception)
        {
            File.AppendAllText(file, "FAIL " + exception + Environment.NewLine);
            return 1;
        }
    }

    /// <summary>
    /// A failed check throws, and the surrounding catch turns it into a FAIL line.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// The test needs exactly 8 MiB down and 4 MiB up with positive rates. A null UploadMbps fails
    /// the is &gt; 0 pattern.
    /// </summary>
    public static int Capacity(string file)
    {
        try
        {
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            { Timeout = TimeSpan.FromSeconds(60) };
            var result = NetworkTools.Measure(client, 8 * 1024 * 1024,
                4 * 1024 * 1024, CancellationToken.None).GetAwaiter().GetResult();
            Require(result.DownloadBytes == 8 * 1024 * 1024L && result.UploadBytes == 4 * 1024 * 1024L &&
                result.DownloadMbps > 0 && result.UploadMbps is > 0, "Incomplete capacity test.");
            File.WriteAllText(file, $"PASS Cloudflare DL {result.DownloadMbps:F3} Mbps; UL {result.UploadMbps:F3} Mbps; bytes {result.DownloadBytes}/{result.UploadBytes}");
            return 0;
        }
        catch (Exception exception)
        {
            File.WriteAllText(file, "FAIL " + exception);
            return 1;
        }
    }

    public static int GeoIp(string file, string database)
    {
        try
        {
            // The fixed fixture address must resolve to text containing both "(GB)" and "London",
            // or the result is reported as unexpected.
            var location = NetworkTools.GeoIp(database, IPAddress.Parse("81.2.69.142"));
            Require(location.Contains("(GB)") && location.Contains("London"), "Unexpected MaxMind City fixture result: " + location);
            File.WriteAllText(file, "PASS MaxMind City test fixture 81.2.69.142: " + location);
            return 0;
        }
        catch (Exception exception)
        {
            File.WriteAllText(file, "FAIL " + exception);
            return 1;
        }
    }

    public static int Stress(string file) => Run(file, log =>
    {
        // The full curl path is also the key for engine counters and for the limit rule.
        var curl = Path.Combine(Environment.SystemDirectory, "curl.exe");

        // Mbps is total bits over wall time: 4 × 2,097,152 × 8 = 67,108,864 bits in 2 s gives
        // about 33.55 Mbps.
        double Measure()
        {
            var timer = Stopwatch.StartNew();
            var transfers = Enumerable.Range(0, Concurrent)
                .Select(i => Task.Run(() => LiveTest.Download(curl, Bytes, _ => { }))).ToArray();
            Task.WaitAll(transfers);
            return Concurrent * Bytes * 8.0 / timer.Elapsed.TotalSeconds / 1e6;
        }

        var baseline = Measure();
        log($"Baseline {baseline:F3} Mbps; {Concurrent} concurrent HTTPS transfers, {Bytes} bytes each");
        // A unique temporary folder keeps the journal and quota file away from real data. The
        // engine's using scope ends before finally, so the files are released before deletion.
        var dir = Path.Combine(Path.GetTempPath(), "ArusLimit-stress-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var journal = new TrafficJournal(Path.Combine(dir, "history"));
            // The engine starts with no rules, so the second measurement shows monitoring overhead
            // only.
            using var engine = new LimiterEngine([], [], journal, new QuotaLedger(Path.Combine(dir, "quota.json")));
            engine.Start();
            using var process = Process.GetCurrentProcess();
            var before = process.TotalProcessorTime;
            var clock = Stopwatch.StartNew();
            var monitored = Measure();
            process.Refresh();
            // CPU share is processor time used divided by elapsed time and by core count.
            log($"Monitored {monitored:F3} Mbps; ratio {monitored / baseline:P1}; " +
                $"CPU {(process.TotalProcessorTime - before).TotalSeconds / clock.Elapsed.TotalSeconds / Environment.ProcessorCount:P1}; " +
                $"working set {process.WorkingSet64 / 1048576.0:F1} MiB");
            log($"Packets={engine.CapturedPackets}; unknown={engine.UnknownPackets}; " +
                $"WFP hits={engine.FlowHits}; events={engine.FlowEvents}; errors={engine.Errors}; queue={engine.QueueCount}; fault={engine.Fault}; WFP error={engine.FlowError}");
            Require(engine.CapturedPackets > 0 && engine.FlowHits > 0 && engine.FlowEvents > 0 && engine.Errors == 0 && engine.Fault is null && engine.FlowError is null, "Capture or WFP observation failed.");
            // Every byte of the four downloads must be credited to curl's path.
            Require((engine.Counters.GetValueOrDefault(curl)?.Read().Download ?? 0) >= Concurrent * Bytes, "Incomplete curl attribution.");

            // Mbps × 500 is half the slower rate in kbps, clamped to 128–10,000. For example, 40
            // Mbps gives 20,000, clamped to 10,000, and 0.1 Mbps gives 50, raised to 128.
            var target = Math.Clamp(Math.Min(baseline, monitored) * 500, 128, 10_000);
            engine.UpdateRules([new LimitRule(curl, target, 0, true)], null);
            var limited = LiveTest.Download(curl, 512 * 1024, log);
            log($"Shaping target={target:F2} kbps; observed={limited:F2} kbps; errors={engine.Errors}");
            // A 10% margin is allowed, and LimitedPackets must show the shaping path actually ran.
            Require(limited <= target * 1.10 && engine.LimitedPackets > 0 && engine.Errors == 0 && engine.Fault is null, "Shaping benchmark failed.");
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    });

    public static int ScmProbe(string file) => Run(file, log =>
    {
        var curl = Path.Combine(Environment.SystemDirectory, "curl.exe");
        using var scm = new ServiceController("ArusLimitValidationService");
        // WaitForStatus throws if the service is not running within 30 s.
        scm.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        log("SCM running");
        var pipeStatus = Send(new ServiceRequest("status"));
        Require(pipeStatus.Ok && pipeStatus.Message.Contains("Capture active"), pipeStatus.Message);
        // Listening on port 0 obtains a free port. The listener is then stopped so the service can
        // bind that port.
        var probeListener = new TcpListener(IPAddress.Loopback, 0);
        probeListener.Start();
        var port = ((IPEndPoint)probeListener.LocalEndpoint).Port;
        probeListener.Stop();
        var viewer = Send(new ServiceRequest("remote-create", User: "validation-viewer", Role: RemoteRole.Viewer));
        var operatorIdentity = Send(new ServiceRequest("remote-create", User: "validation-operator", Role: RemoteRole.Operator));
        Require(viewer.Ok && operatorIdentity.Ok && viewer.Token is not null && operatorIdentity.Token is not null, "Token creation failed.");
        // The returned fingerprint pins the service certificate for every Exchange call.
        var remote = Send(new ServiceRequest("remote-start", Address: "127.0.0.1", Port: port, Restore: true));
        Require(remote.Ok && remote.Fingerprint is not null, remote.Message);
        try
        {
            // A viewer may read status but must be refused stop.
            Require(Exchange(viewer.Token!, "status").Ok && !Exchange(viewer.Token!, "stop").Ok, "Viewer permission failed.");
            Require(Exchange(operatorIdentity.Token!, "service-replace", rules: new([new(curl, 128, 0, true)], [])).Ok, "Operator replace failed.");
            var restored = Exchange(viewer.Token!, "service-rules").ServiceRules;
            Require(restored is not null && restored.Basic.Single().DownloadKbps == 128, "Remote rule read failed.");
            var observed = LiveTest.Download(curl, 64 * 1024, log);
            // 140.8 is the 128 kbps target plus 10%.
            Require(observed <= 140.8, "Service limit exceeded target.");
            pipeStatus = Send(new ServiceRequest("status"));
            log($"Service limiter 128 kbps: {observed:F2} kbps; {pipeStatus.Message}");
            var remoteHistory = Exchange(viewer.Token!, "history").History;
            Require(remoteHistory?.Any(x => x.Download > 0 && x.Application.Equals(curl, StringComparison.OrdinalIgnoreCase)) is true, "Remote history missing curl.");
            var remoteStatistics = Exchange(viewer.Token!, "statistics").Statistics;
            Require(remoteStatistics?.Any(x => x.Download > 0) is true, "Remote statistics empty.");
            var remoteConnections = Exchange(viewer.Token!, "connections").Connections;
            Require(remoteConnections?.Any(x => x.Download > 0 && x.Application.Equals(curl, StringComparison.OrdinalIgnoreCase)) is true, "Remote connection counters empty.");
            Require(Exchange(operatorIdentity.Token!, "stop").Ok && Exchange(operatorIdentity.Token!, "start").Ok, "Remote capture restart failed.");
            // After the restart the same port, fingerprint and viewer token must still work, which
            // proves the listener, certificate, tokens and rules persisted.
            scm.Stop(); scm.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            scm.Start(); scm.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            var persisted = Exchange(viewer.Token!, "service-rules").ServiceRules;
            Require(persisted is not null && persisted.Basic.Single().DownloadKbps == 128, "Restart lost listener, certificate, token or rules.");
            log("SCM restart preserved remote TLS fingerprint, tokens and service rules");
            // After the viewer token is removed, a status call made with it must fail.
            Require(Send(new ServiceRequest("remote-remove", Role: RemoteRole.Viewer, User: "validation-viewer")).Ok && !Exchange(viewer.Token!, "status").Ok, "Token revocation failed.");
            log("TLS roles, rules, history, statistics, capture restart and revocation passed");
        }
        finally
        {
            // Cleanup runs even after a failure, and its replies are ignored.
            Send(new ServiceRequest("remote-stop"));
            Send(new ServiceRequest("remote-remove", Role: RemoteRole.Viewer, User: "validation-viewer"));
            Send(new ServiceRequest("remote-remove", Role: RemoteRole.Viewer, User: "validation-operator"));
        }

        // Exchange captures port and remote from above and blocks until the reply arrives.
        RemoteResponse Exchange(string token, string command, ServiceRules? rules = null) =>
            RemoteWire.Send("127.0.0.1", port, remote.Fingerprint!, new RemoteRequest(token, command, null, rules, null, false)).GetAwaiter().GetResult();
    });

    /// <summary>
    /// Blocks synchronously on the pipe call so the synchronous tests can use its reply directly.
    /// </summary>
    internal static ServiceReply Send(ServiceRequest request) =>
        ServicePipe.Send(request, "ArusLimit.Validation.v1").GetAwaiter().GetResult();
}
