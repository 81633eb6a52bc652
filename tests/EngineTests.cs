using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArusLimit.Tests;

/// <summary>
/// Runs LimiterEngine as the program does, with packets of a real loopback connection of this
/// process fed through the WinDivert stand-in, and reads what the engine lets through.
/// </summary>
public sealed class EngineTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "aruslimit-engine-" + Guid.NewGuid().ToString("N"));
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly TcpClient client = new();
    private readonly TcpClient accepted;
    private readonly UdpClient feed = new(), output;
    private readonly int port;
    private readonly string self = Process.GetCurrentProcess().MainModule!.FileName;

    public EngineTests()
    {
        listener.Start();
        client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        accepted = listener.AcceptTcpClient();
        // The stand-in reads at the chosen port and delivers at the next one.
        for (port = 40000 + new Random().Next(20000); ; port += 2)
        {
            try { output = new UdpClient(new IPEndPoint(IPAddress.Loopback, port + 1)); break; }
            catch (SocketException) { }
        }
        Environment.SetEnvironmentVariable("WINDIVERT_STUB_PORT", port.ToString());
    }

    public void Dispose()
    {
        feed.Dispose(); output.Dispose(); accepted.Dispose(); client.Dispose(); listener.Stop();
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    private LimiterEngine Start(LimitRule[] basic, NetworkRule[] rules, TrafficJournal journal)
    {
        var engine = new LimiterEngine(basic, rules, journal, new QuotaLedger(Path.Combine(folder, "quota.json")));
        engine.Start();
        return engine;
    }

    /// <summary>Sends one inbound TCP packet of the connection (server to client) with a payload.</summary>
    private void FeedDownload(int payload)
    {
        var server = (IPEndPoint)accepted.Client.LocalEndPoint!;
        var local = (IPEndPoint)client.Client.LocalEndPoint!;
        var packet = new byte[1 + 40 + payload];
        packet[0] = 0; // inbound, not loopback
        packet[1] = 0x45; packet[3] = (byte)((40 + payload) >> 8); packet[4] = (byte)(40 + payload); packet[9] = 64; packet[10] = 6;
        server.Address.GetAddressBytes().CopyTo(packet, 13);
        local.Address.GetAddressBytes().CopyTo(packet, 17);
        packet[21] = (byte)(server.Port >> 8); packet[22] = (byte)server.Port;
        packet[23] = (byte)(local.Port >> 8); packet[24] = (byte)local.Port;
        packet[33] = 0x50;
        feed.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, port));
    }

    /// <summary>Arrival times, in seconds, of what the engine reinjects within the wait.</summary>
    private List<double> Collect(int count, int milliseconds)
    {
        var times = new List<double>();
        var clock = Stopwatch.StartNew();
        output.Client.ReceiveTimeout = 200;
        while (times.Count < count && clock.ElapsedMilliseconds < milliseconds)
        {
            try { IPEndPoint? from = null; output.Receive(ref from); times.Add(clock.Elapsed.TotalSeconds); }
            catch (SocketException) { }
        }
        return times;
    }

    [Fact]
    public void BasicLimitPacesTheApplicationAtItsRate()
    {
        using var engine = Start([new LimitRule(self, 160, 0, true)], [], new TrafficJournal(Path.Combine(folder, "history")));
        for (var i = 0; i < 30; i++) FeedDownload(960);
        var times = Collect(30, 20000);
        Assert.Equal(30, times.Count);
        // 24 packets of 1000 IP bytes after the sixth, at 160 Kbit/s (20,000 bytes a second). The
        // first ones can wait in the socket before Collect starts reading, so they don't time it.
        var measured = 24 * 1000 * 8 / 1000.0 / (times[29] - times[5]);
        Assert.InRange(measured / 160, 0.8, 1.2);
        Assert.True(engine.LimitedPackets >= 30);
    }

    [Fact]
    public void BlockRuleDropsTheConnectionAndJournalsIt()
    {
        var journal = new TrafficJournal(Path.Combine(folder, "history"));
        var block = new NetworkRule { Name = "Test block", Application = self, Protocol = RuleProtocol.TCP, Action = RuleAction.Block };
        using (var engine = Start([], [block], journal))
        {
            for (var i = 0; i < 5; i++) FeedDownload(100);
            Assert.Empty(Collect(1, 1500));
            Assert.Equal(5, engine.BlockedPackets);
        }
        var rows = journal.Read(DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));
        Assert.Contains(rows, x => x.Rule == "Test block" && x.Decision == "Blocked" && x.Dropped == 5 && x.Application == self);
    }

    [Fact]
    public void QuotaUsageIsSavedWhenTheHistoryCannotBeWritten()
    {
        // A file where the history folder belongs makes every journal flush fail.
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "history"), "");
        var quota = new NetworkRule { Name = "Test quota", Application = self, QuotaMiB = 1, QuotaAction = QuotaAction.Notify };
        using (var engine = Start([], [quota], new TrafficJournal(Path.Combine(folder, "history"))))
        {
            FeedDownload(100);
            Assert.Single(Collect(1, 3000));
        }
        Assert.Equal(140, new QuotaLedger(Path.Combine(folder, "quota.json")).Used(quota, DateTime.Now));
    }

    [Fact]
    public void AskRuleQueuesAPromptAndPassesOnceAllowed()
    {
        var ask = new NetworkRule { Name = "Test ask", Application = self, Action = RuleAction.Ask };
        using var engine = Start([], [ask], new TrafficJournal(Path.Combine(folder, "history")));
        FeedDownload(100);
        Assert.Empty(Collect(1, 1000));
        var prompt = Assert.Single(engine.Firewall.Pending());
        Assert.Equal(self, prompt.Application);
        engine.Firewall.Resolve(prompt.Id, true);
        FeedDownload(100);
        Assert.Single(Collect(1, 3000));
    }
}
