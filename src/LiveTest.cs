/*
 * Runs an administrator-only, end-to-end check of the limiter. It launches the system curl against
 * a public speed-test endpoint while a LimiterEngine captures traffic, then compares measured
 * speeds, curl exit codes, packet counters, the quota ledger and the traffic journal with what
 * each rule should do. All steps share one engine, journal and ledger in a fresh temp folder, so
 * each step reads counters before and after and judges only the difference. The engine is disposed
 * before the last step, which drives a separate background host over a named pipe. The return
 * value is 0 only when every check passes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;

namespace ArusLimit;

internal static class LiveTest
{
    /// <summary>
    /// Returns 0 when every check passes and 1 otherwise, including when any step throws.
    /// </summary>
    public static int Run(string logPath)
    {
        var lines = new List<string>();
        // Rewrites the whole log file on every line, so the file stays current even if a later
        // step hangs or the process is killed.
        void Line(string message) { lines.Add(message); File.WriteAllLines(logPath, lines); }

        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            {
                throw new InvalidOperationException("Live test requires Administrator.");
            }

            var curl = Path.Combine(Environment.SystemDirectory, "curl.exe");
            if (!File.Exists(curl))
            {
                throw new FileNotFoundException("Windows curl.exe not found", curl);
            }

            // A unique folder per run keeps history and quota state from earlier runs out of the
            // checks.
            var folder = Path.Combine(Path.GetTempPath(), "ArusLimit-live-" + Guid.NewGuid().ToString("N"));
            var journal = new TrafficJournal(Path.Combine(folder, "history"));
            var ledger = new QuotaLedger(Path.Combine(folder, "quota.json"));
            using var engine = new LimiterEngine([], [], journal, ledger);
            engine.Start();
            Line("Driver capture started.");

            // Measured with no rules, so the limited run below has a reference speed.
            var baseline = Download(curl, 32 * 1024, Line);
            // Read's Download is used here as received IP bytes; a missing counter counts as zero.
            var before = engine.Counters.GetValueOrDefault(curl)?.Read() ?? (0, 0, 0);
            var limitedBefore = engine.LimitedPackets;
            engine.UpdateRules([new LimitRule(curl, 32, 0, true)]);
            var limited = Download(curl, 32 * 1024, Line);
            var after = engine.Counters.GetValueOrDefault(curl)?.Read() ?? (0, 0, 0);

            Line($"Baseline={baseline:F2} kbps; limited={limited:F2} kbps; target={32:F2} kbps");
            Line($"Captured={engine.CapturedPackets}; unknown={engine.UnknownPackets}; impostor={engine.ImpostorPackets}; errors={engine.Errors}; limited={engine.LimitedPackets - limitedBefore}; delivered IP bytes={after.Download - before.Download}");
            // The baseline must exceed 48 kbps, which is 1.5 times the 32 kbps target, so that a
            // limited result stands out. The limited speed may overshoot the target by at most 10
            // percent (35.2 kbps). Limited packets and delivered bytes must both have grown, with
            // no engine fault.
            var downloadPassed = baseline > 48 && limited <= 35.2 && engine.LimitedPackets > limitedBefore && after.Download > before.Download && engine.Fault == null;
            Line(downloadPassed ? "PASS live HTTPS download limit" : "FAIL or inconclusive live HTTPS download limit");

            var oneKbDownload = CheckOneKbps(engine, curl, false, Line);
            var oneKbUpload = CheckOneKbps(engine, curl, true, Line);

            var blocked = new NetworkRule { Name = "Live block", Application = curl, Protocol = RuleProtocol.TCP, Action = RuleAction.Block };
            // From here the limit rules are cleared and each step sets only firewall rules.
            engine.UpdateRules(Array.Empty<LimitRule>(), [blocked]);
            var blockStart = engine.BlockedPackets;
            // Attempt returns the exit code instead of throwing, because a non-zero exit is the
            // expected outcome under a block.
            var blockedExit = Attempt(curl);
            var blockedPassed = blockedExit != 0 && engine.BlockedPackets > blockStart;
            Line($"{(blockedPassed ? "PASS" : "FAIL")} TCP application blocker: curl exit={blockedExit}; blocked={engine.BlockedPackets - blockStart}");

            // The cast binds before the remainder, so the mask holds only tomorrow's DayOfWeek
            // bit. On a Saturday (6), (6 + 1) % 7 = 0 gives bit 0, Sunday. With today's bit
            // absent, the download below must succeed.
            var scheduleOff = blocked with { Days = 1 << (int)(DateTime.Now.DayOfWeek + 1) % 7 };
            engine.UpdateRules(Array.Empty<LimitRule>(), [scheduleOff]);
            var scheduleAllowed = Download(curl, 4 * 1024, Line) > 0;
            Line((scheduleAllowed ? "PASS" : "FAIL") + " inactive scheduled blocker permits download");

            var quota = blocked with { Id = Guid.NewGuid(), Name = "Live quota", Action = RuleAction.Allow, QuotaMiB = 0.003d };
            engine.UpdateRules(Array.Empty<LimitRule>(), [quota]);
            var quotaBlockBefore = engine.BlockedPackets;
            var quotaExit = Attempt(curl);
            // Usage is read for the quota rule at the current time. The ledger is then saved and
            // the journal flushed, so reloading both from disk below sees the same data.
            var persisted = ledger.Used(quota, DateTime.Now);
            ledger.Save();
            journal.Flush();
            var rows = journal.Read(DateTime.Now.AddHours(-1), DateTime.Now);
            // A second ledger loaded from the same file must report the identical usage, which
            // proves Save persisted it. Usage must also be non-zero but not above the quota, with
            // drops counted and curl failing.
            var quotaPassed = persisted > 0 && persisted <= quota.QuotaBytes && engine.BlockedPackets > quotaBlockBefore && quotaExit != 0 && new QuotaLedger(Path.Combine(folder, "quota.json")).Used(quota, DateTime.Now) == persisted;
            // The journal must hold drop records for both the block rule and the quota rule, plus
            // at least one row with downloaded bytes.
            var logsPassed = rows.Any(x => x.Rule == blocked.Name && x.Decision == "Blocked" && x.Dropped > 0) && rows.Any(x => x.Rule == quota.Name && x.Decision == "Quota" && x.Dropped > 0) && rows.Any(x => x.Download > 0);
            Line($"{(quotaPassed ? "PASS" : "FAIL")} quota: {persisted}/{quota.QuotaBytes} IP bytes, curl exit={quotaExit}; dropped={engine.BlockedPackets - quotaBlockBefore}");
            Line($"{(logsPassed ? "PASS" : "FAIL")} history and connection log: {rows.Length} records");

            var userSid = identity.User!.Value;
            // The ask rule is narrowed to port 443 and the current account SID, so a prompt
            // appears only if both conditions match.
            var ask = blocked with { Id = Guid.NewGuid(), Name = "Live ask", Action = RuleAction.Ask, RemotePort = 443, WindowsUserSid = userSid };
            engine.UpdateRules(Array.Empty<LimitRule>(), [ask]);
            var askExit = Attempt(curl);
            var prompts = engine.Firewall.Pending();
            var askPromptPassed = askExit != 0 && prompts.Length > 0;
            // Each pending prompt is answered with allow, and the loop below then expects a new
            // connection to succeed.
            foreach (var prompt in prompts) { engine.Firewall.Resolve(prompt.Id, true); }
            var askAllowPassed = false;
            // Makes up to four tries, answering any prompt that appears after each one, and stops
            // at the first zero exit.
            for (var attempt = 0; attempt < 4 && !askAllowPassed; attempt++)
            {
                askExit = Attempt(curl);
                askAllowPassed = askExit == 0;
                var pending = engine.Firewall.Pending();
                foreach (var prompt in pending) { engine.Firewall.Resolve(prompt.Id, true); }
            }
            Line($"{((askPromptPassed && askAllowPassed) ? "PASS" : "FAIL")} Ask firewall with account SID and HTTPS port: initial prompts={prompts.Length}, allowed retry={askAllowPassed}");

            var ignore = blocked with { Id = Guid.NewGuid(), Name = "Live ignore", Action = RuleAction.Ignore, QuotaMiB = 0.001d };
            // The 1 kbps limit rule would hold the download near 1 kbps. A speed above 1 kbps,
            // zero quota usage and no journal rows for the ignore rule together show that the rule
            // bypassed limiting, quota and logging.
            engine.UpdateRules([new LimitRule(curl, 1, 1, true)], [ignore]);
            var ignoredKbps = Download(curl, 8 * 1024, Line);
            journal.Flush();
            var ignorePassed = ignoredKbps > 1 && ledger.Used(ignore, DateTime.Now) == 0 && !journal.Read(DateTime.Now.AddHours(-1), DateTime.Now).Any(x => x.Rule == ignore.Name);
            Line($"{(ignorePassed ? "PASS" : "FAIL")} Ignore bypasses rate, quota and monitoring: {ignoredKbps:F2} kbps");

            // The tiny quota is exceeded early in the 32 KiB download, after which the rule should
            // throttle to 64 kbps. The pass bound of 70.4 kbps allows 10 percent over that.
            var throttle = quota with { Id = Guid.NewGuid(), Name = "Live quota throttle", QuotaAction = QuotaAction.Throttle, QuotaThrottleKbps = 64, QuotaMiB = 0.002d };
            engine.UpdateRules(Array.Empty<LimitRule>(), [throttle]);
            var throttled = Download(curl, 32 * 1024, Line);
            // Same quota with the notify action: traffic must continue, and the journal must
            // record "Quota exceeded".
            var notify = throttle with { Id = Guid.NewGuid(), Name = "Live quota notify", QuotaAction = QuotaAction.Notify };
            engine.UpdateRules(Array.Empty<LimitRule>(), [notify]);
            var notified = Download(curl, 8 * 1024, Line);
            journal.Flush();
            var quotaRows = journal.Read(DateTime.Now.AddHours(-1), DateTime.Now);
            var throttlePassed = throttled <= 70.4 && ledger.Used(throttle, DateTime.Now) > throttle.QuotaBytes && quotaRows.Any(x => x.Rule == throttle.Name && x.Decision == "Quota throttled" && x.Download > 0);
            var notifyPassed = ledger.Used(notify, DateTime.Now) > notify.QuotaBytes && quotaRows.Any(x => x.Rule == notify.Name && x.Decision == "Quota exceeded" && x.Download > 0);
            Line($"{(throttlePassed ? "PASS" : "FAIL")} Quota throttle: {throttled:F2} kbps at 64 kbps threshold");
            Line($"{(notifyPassed ? "PASS" : "FAIL")} Quota notify permits traffic: {notified:F2} kbps");

            var priorityPassed = CheckPriority(engine, curl, journal, Line);
            // The engine is stopped here, before the service host check runs.
            engine.Dispose();

            var servicePassed = CheckServiceHost(folder, curl, Line);

            // Every individual verdict must hold; a single failure makes the run return 1.
            var passed = downloadPassed && oneKbDownload && oneKbUpload && blockedPassed && scheduleAllowed && quotaPassed && logsPassed && askPromptPassed && askAllowPassed && ignorePassed && throttlePassed && notifyPassed && priorityPassed && servicePassed;
            return passed ? 0 : 1;
        }
        catch (Exception error)
        {
            Line("FAIL " + error.Message);
            return 1;
        }
    }

    /// <summary>
    /// Two download rules share a 128 kbps pool with weights 1 and 3, and they are told apart by
    /// the local port each curl binds to. Both downloads run at once, and the check covers the pool
    /// cap, the weighting and the journal.
    /// </summary>
    private static bool CheckPriority(LimiterEngine engine, string curl, TrafficJournal journal, Action<string> log)
    {
        static int FreePort()
        {
            // Binding to port 0 lets the OS assign a free port, which is read and then released
            // for curl to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
            finally { listener.Stop(); }
        }
        var lowPort = FreePort();
        var highPort = FreePort();
        // Retries until the two ports differ, so each rule matches only one download.
        while (highPort == lowPort) { highPort = FreePort(); }
        var low = new NetworkRule
        {
            Name = "Live priority low", Application = curl, Action = RuleAction.Priority,
            Direction = RuleDirection.Download, Protocol = RuleProtocol.TCP, LocalPort = lowPort,
            BandwidthWeight = 1, PoolDownloadKbps = 128, PoolUploadKbps = 0
        };
        var high = low with { Id = Guid.NewGuid(), Name = "Live priority high", LocalPort = highPort, BandwidthWeight = 3 };
        engine.UpdateRules(Array.Empty<LimitRule>(), [low, high]);
        var total = Stopwatch.StartNew();
        var lowTask = Task.Run(() => Download(curl, 64 * 1024, _ => { }, lowPort));
        var highTask = Task.Run(() => Download(curl, 64 * 1024, _ => { }, highPort));
        Task.WaitAll(lowTask, highTask);
        // Both downloads total 2 × 65536 bytes = 1048.576 kilobits over the shared elapsed time.
        // Finishing in 8 s gives about 131 kbps, which passes the 140.8 kbps bound (128 plus 10
        // percent).
        var combined = 2 * 64.0 * 1024 * 8 / 1000 / total.Elapsed.TotalSeconds;
        var rows = journal.Query(DateTime.Now.AddHours(-1), DateTime.Now, "Live priority", "Priority", 5000).Rows;
        // The high-weight download must be more than 10 percent faster than the low one. Both
        // rules must have journal rows with download bytes, and the engine must report no errors.
        var passed = combined <= 140.8 && highTask.Result > lowTask.Result * 1.10
            && rows.Any(x => x.Rule == low.Name && x.Download > 0)
            && rows.Any(x => x.Rule == high.Name && x.Download > 0)
            && engine.Errors == 0;
        log($"{(passed ? "PASS" : "FAIL or inconclusive")} weighted priority 1:3, pool 128 kbps: low={lowTask.Result:F2}, high={highTask.Result:F2}, combined={combined:F2} kbps");
        return passed;
    }

    /// <summary>
    /// Runs a BackgroundHost behind a named pipe and drives it with replace, start, status and stop
    /// requests. It checks that the host limits curl to 32 kbps and lists curl among its
    /// applications.
    /// </summary>
    private static bool CheckServiceHost(string folder, string curl, Action<string> log)
    {
        using var host = new BackgroundHost(Path.Combine(folder, "service"));
        using var stop = new CancellationTokenSource();
        // A random pipe name keeps this server apart from any other pipe server on the machine.
        var name = "ArusLimit.Test." + Guid.NewGuid().ToString("N");
        var pipe = Task.Run(() => ServicePipe.Serve(name, host, stop.Token));
        try
        {
            // Rules are replaced before start, so the limit is in place for the download that
            // follows.
            var update = ServicePipe.Send(new ServiceRequest("replace", new ServiceRules([new LimitRule(curl, 32, 0, true)], [])), name).GetAwaiter().GetResult();
            var start = ServicePipe.Send(new ServiceRequest("start"), name).GetAwaiter().GetResult();
            var speed = Download(curl, 16 * 1024, log);
            var status = ServicePipe.Send(new ServiceRequest("status"), name).GetAwaiter().GetResult();
            var stopped = ServicePipe.Send(new ServiceRequest("stop"), name).GetAwaiter().GetResult();
            // Status must list an application entry that starts with the curl path, compared
            // without case.
            var passed = start.Ok && update.Ok && stopped.Ok && speed <= 35.2 && status.Ok && status.Applications?.Any(x => x.StartsWith(curl, StringComparison.OrdinalIgnoreCase)) == true;
            log($"{(passed ? "PASS" : "FAIL")} background host via administrator named pipe: {speed:F2} kbps, start/stop={start.Ok}/{stopped.Ok}");
            return passed;
        }
        finally
        {
            // Cancelling ends Serve, and waiting on its task surfaces any exception it threw
            // before the host is disposed.
            stop.Cancel();
            pipe.GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Makes one short HTTPS request and returns curl's exit code without judging it; callers treat
    /// a non-zero code as blocked.
    /// </summary>
    private static int Attempt(string curl)
    {
        var start = new ProcessStartInfo(curl) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "--http1.1", "--silent", "--connect-timeout", "5", "--max-time", "7", "--output", "NUL", $"https://speed.cloudflare.com/__down?bytes=32768&nonce={Guid.NewGuid():N}" })
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start) ?? throw new InvalidOperationException("Could not start curl.");
        // The 10 second wait exceeds curl's own 7 second max time, so a timeout here means curl
        // itself hung.
        if (!process.WaitForExit(10_000))
        {
            process.Kill();
            throw new TimeoutException("curl timed out.");
        }

        return process.ExitCode;
    }

    /// <summary>
    /// Sets a 1 kbps limit on one direction and runs a 32 KiB download capped at 15 seconds. At 1
    /// kbps the download would need about 262 s, so curl is expected to hit its time limit.
    /// </summary>
    private static bool CheckOneKbps(LimiterEngine engine, string curl, bool outbound, Action<string> log)
    {
        // LimitRule takes the download limit before the upload limit, so only the chosen direction
        // gets 1 kbps.
        engine.UpdateRules([new LimitRule(curl, outbound ? 0 : 1, outbound ? 1 : 0, true)]);
        var before = engine.Counters.GetValueOrDefault(curl)?.Read() ?? (0, 0, 0);
        var limitedBefore = engine.LimitedPackets;
        var start = new ProcessStartInfo(curl) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "--http1.1", "--silent", "--show-error", "--max-time", "15", "--output", "NUL", $"https://speed.cloudflare.com/__down?bytes=32768&nonce={Guid.NewGuid():N}" })
        {
            start.ArgumentList.Add(argument);
        }

        var stopwatch = Stopwatch.StartNew();
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Could not start curl.");
        // Standard error is drained asynchronously so curl can't block on a full pipe, and its
        // text is logged only on failure.
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(20_000))
        {
            process.Kill();
            throw new TimeoutException("curl timed out.");
        }
        var seconds = stopwatch.Elapsed.TotalSeconds;
        var after = engine.Counters.GetValueOrDefault(curl)?.Read() ?? (0, 0, 0);
        // Upload counts sent IP bytes and Download counts received ones, so only the limited
        // direction is measured.
        var bytes = outbound ? after.Upload - before.Upload : after.Download - before.Download;
        var nearestKbps = bytes * 8d / 1000 / seconds;
        // Passing needs at least 10 s elapsed, some bytes moved, a rate of at most 1.05 kbps and
        // new limited packets. Both exit 0 and exit 28, curl's timeout code, are accepted because
        // the transfer is expected to be cut off.
        var passed = seconds >= 10 && bytes > 0 && nearestKbps <= 1.05
            && engine.LimitedPackets > limitedBefore && engine.Fault == null
            && (process.ExitCode == 0 || process.ExitCode == 28);
        log($"{(passed ? "PASS" : "FAIL or inconclusive")} 1 kbps {(outbound ? "upload" : "download")}: {bytes} IP bytes / {seconds:F3}s = {nearestKbps:F3} kbps; curl exit={process.ExitCode}; errors={engine.Errors}");
        if (!passed)
        {
            log(error.GetAwaiter().GetResult());
        }
        return passed;
    }

    /// <summary>
    /// Downloads the requested number of bytes through curl, optionally from a fixed local port.
    /// Returns kilobits per second computed from curl's own size and time report, and throws on a
    /// non-zero exit, a timeout or an unexpected size.
    /// </summary>
    internal static double Download(string curl, int bytes, Action<string> log, int localPort = 0)
    {
        var start = new ProcessStartInfo(curl) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // Zero means the OS chooses the port.
        if (localPort > 0)
        {
            start.ArgumentList.Add("--local-port");
            start.ArgumentList.Add(localPort.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        // --fail turns HTTP errors into non-zero exits, --write-out prints the size and total time
        // parsed below, and the random nonce makes every request URL unique.
        foreach (var argument in new[] { "--http1.1", "--silent", "--show-error", "--fail", "--connect-timeout", "12", "--max-time", "45", "--output", "NUL", "--write-out", "%{size_download} %{time_total}", $"https://speed.cloudflare.com/__down?bytes={bytes}&nonce={Guid.NewGuid():N}" })
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start) ?? throw new InvalidOperationException("Could not start curl.");
        // Both streams are read concurrently before waiting, so neither pipe can fill and stall
        // curl.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(50_000))
        {
            process.Kill();
            throw new TimeoutException("curl timed out.");
        }
        var text = output.GetAwaiter().GetResult();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"curl exit {process.ExitCode}: {error.GetAwaiter().GetResult()}");
        }

        var fields = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var size = double.Parse(fields[0], CultureInfo.InvariantCulture);
        var seconds = double.Parse(fields[1], CultureInfo.InvariantCulture);
        // A short or oversized body or a zero time would make the speed meaningless, so the run is
        // rejected.
        if (size != bytes || seconds <= 0)
        {
            throw new InvalidOperationException("Unexpected download: " + text);
        }

        log($"Downloaded {size:F0} bytes in {seconds:F3}s.");
        // For example, 32768 bytes in 8 s gives 32768 × 8 / 1000 / 8 = 32.768 kbps.
        return size * 8 / 1000 / seconds;
    }
}
