/*
 * Administrator-only live check of the traffic tree behind --tree-live-test and --tree-upload-test.
 * It starts a capture engine with no rules, moves data with the system curl (a download, or an
 * upload of the same size), samples a TrafficTree from the engine before and after, and checks
 * that curl's application, process and connection rows carry the bytes in the expected direction
 * and a rate. It writes one PASS or FAIL line per check and returns 0 only when all pass.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace ArusLimit;

internal static class TreeLiveTest
{
    private const int Bytes = 1024 * 1024;

    public static int Run(string logPath, bool upload)
    {
        var lines = new List<string>();
        var failures = 0;
        void Line(string message) { lines.Add(message); File.WriteAllLines(logPath, lines); }
        void Check(bool condition, string name) { if (!condition) failures++; Line((condition ? "PASS " : "FAIL ") + name); }
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                throw new InvalidOperationException("Tree live test requires Administrator.");
            var curl = Path.Combine(Environment.SystemDirectory, "curl.exe");
            if (!File.Exists(curl)) throw new FileNotFoundException("Windows curl.exe not found: " + curl, curl);
            using var engine = new LimiterEngine([], []);
            engine.Start();
            var tree = new TrafficTree();
            tree.Sample(engine.Hierarchy(), TrafficTree.RunningProcesses(), [], Environment.TickCount64, true);
            var rate = upload ? Upload(curl, Bytes) : LiveTest.Download(curl, Bytes, Line);
            Line($"curl {(upload ? "upload" : "download")} {Bytes} bytes at {rate:F2} kbps");
            tree.Sample(engine.Hierarchy(), TrafficTree.RunningProcesses(), [], Environment.TickCount64, true);
            var application = tree.Roots.FirstOrDefault(x => string.Equals(x.Path, curl, StringComparison.OrdinalIgnoreCase));
            var processes = application?.Children ?? [];
            var connections = processes.SelectMany(x => x.Children).Where(x => x.Connection is { RemotePort: > 0 }).ToArray();
            long Moved(TrafficNode node) => upload ? node.Upload : node.Download;
            double Rate(TrafficNode node) => upload ? node.UpRate : node.DownRate;
            Check(application is not null && Moved(application) >= Bytes && Rate(application) > 0, "application row carries the transfer and a rate");
            Check(processes.Any(x => x.Owner.Pid > 0 && Moved(x) >= Bytes && Rate(x) > 0), "process row carries the transfer and a rate");
            Check(connections.Any(x => Moved(x) > 0 && Rate(x) > 0), "connection row carries the transfer and a rate");
            Check(engine.Fault is null, "engine without fault");
        }
        catch (Exception error)
        {
            failures++;
            Line("FAIL " + error.Message);
        }
        return failures == 0 ? 0 : 1;
    }

    /// <summary>Posts bytes of zeros to the speed endpoint and returns curl's upload rate in Kbit/s.</summary>
    private static double Upload(string curl, int bytes)
    {
        var body = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(body, new byte[bytes]);
            var start = new ProcessStartInfo(curl) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[] { "--http1.1", "--silent", "--show-error", "--fail", "--max-time", "45", "--output", "NUL", "--write-out", "%{size_upload} %{time_total}", "--data-binary", "@" + body, "https://speed.cloudflare.com/__up" })
                start.ArgumentList.Add(argument);
            using var process = Process.Start(start) ?? throw new InvalidOperationException("Could not start curl.");
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(50_000)) { process.Kill(); throw new TimeoutException("curl timed out."); }
            if (process.ExitCode != 0) throw new InvalidOperationException($"curl exit {process.ExitCode}: {error.GetAwaiter().GetResult()}");
            var fields = output.GetAwaiter().GetResult().Split(' ');
            return double.Parse(fields[0], System.Globalization.CultureInfo.InvariantCulture) * 8 / 1000 / double.Parse(fields[1], System.Globalization.CultureInfo.InvariantCulture);
        }
        finally { File.Delete(body); }
    }
}
