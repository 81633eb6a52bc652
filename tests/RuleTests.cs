/*
 * Covers RuleStore saving and reloading, including a load that fails on a bad rate. It also covers
 * NetworkRule.Validate for the application, process and connection scopes. The last test reads
 * IPv6 packets with a fragment header through PacketParser and checks how Normalize treats an
 * IPv4-mapped address.
 */
using System.Net;

namespace ArusLimit.Tests;

/// <summary>Rules and error paths that the self-test does not take.</summary>
public sealed class RuleTests
{
    [Fact]
    public void StoreKeepsItsRulesWhenTheFileHoldsAnInvalidRate()
    {
        var file = Path.Combine(Path.GetTempPath(), "aruslimit-rules-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var store = new RuleStore(file);
            store.Rules["C:\\app.exe"] = new LimitRule("C:\\app.exe", 100, 50, true);
            store.Save();
            var reloaded = new RuleStore(file);
            reloaded.Load();
            // The rule saved under C:\app.exe is found as C:\APP.EXE, so the reloaded store's keys
            // compare without regard to case.
            Assert.Equal(100, reloaded.Rules["C:\\APP.EXE"].DownloadKbps);
            // The same rule is rewritten with DownloadKbps -1, a rate the store must reject.
            File.WriteAllText(file, "[{\"Path\":\"C:\\\\app.exe\",\"DownloadKbps\":-1,\"UploadKbps\":0,\"Enabled\":true}]");
            Assert.Throws<ArgumentException>(reloaded.Load);
            // The failed Load leaves the rules loaded earlier in place, still at 100.
            Assert.Equal(100, reloaded.Rules["C:\\app.exe"].DownloadKbps);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void TreeScopesNeedTheirProcessAndConnection()
    {
        var application = new NetworkRule { Scope = TrafficScope.Application, Application = "C:\\app.exe" };
        application.Validate();
        // Application scope needs a concrete path; the "*" wildcard is refused.
        Assert.Throws<ArgumentException>(() => (application with { Application = "*" }).Validate());
        // Switching to Process scope without a process id is refused.
        Assert.Throws<ArgumentException>(() => (application with { Scope = TrafficScope.Process }).Validate());
        var connection = application with { Scope = TrafficScope.Connection, ProcessId = 7, ProcessStartTicks = 1, LocalAddress = "10.0.0.1", LocalPort = 5000, RemoteAddress = "10.0.0.2", RemotePort = 443 };
        // Even with the process and a full address and port pair, Connection scope is refused
        // until a protocol is set; with TCP it passes.
        Assert.Throws<ArgumentException>(connection.Validate);
        (connection with { Protocol = RuleProtocol.TCP }).Validate();
    }

    [Fact]
    public void PacketParserGivesNoKeyForLaterFragmentsAndMapsIPv4InIPv6()
    {
        var packet = new byte[56];
        packet[0] = 0x60; packet[6] = 44; // fragment header, then UDP
        IPAddress.Parse("2001:db8::1").GetAddressBytes().CopyTo(packet, 8);
        IPAddress.Parse("2001:db8::2").GetAddressBytes().CopyTo(packet, 24);
        packet[40] = 17; packet[43] = 0x08; // fragment offset 1
        // A nonzero fragment offset means a later fragment, which carries no UDP header, so no key
        // is read.
        Assert.False(PacketParser.TryRead(packet, true, out _));
        packet[43] = 0;
        // With offset 0 the parser goes past the fragment header and reports its next header, 17
        // (UDP), as the protocol.
        Assert.True(PacketParser.TryRead(packet, true, out var key));
        Assert.Equal(17, key.Protocol);
        // An IPv4-mapped IPv6 address normalizes to the plain IPv4 address.
        Assert.Equal(IPAddress.Parse("192.0.2.1"), PacketParser.Normalize(IPAddress.Parse("::ffff:192.0.2.1")));
    }
}
