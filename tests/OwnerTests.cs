/*
 * Checks owner lookup against a real loopback TCP connection of this process, and reads this
 * process's identity directly. The first test finds the connection's owning process, account and
 * start time, and the listener's entry. The second expects an account SID, the process start time
 * and no package family.
 */
using System.Net;
using System.Net.Sockets;

namespace ArusLimit.Tests;

public sealed class OwnerTests
{
    [Fact]
    public void LookupNamesTheProcessAndAccountOfALoopbackConnection()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            using var accepted = listener.AcceptTcpClient();
            var local = (IPEndPoint)accepted.Client.LocalEndPoint!;
            var remote = (IPEndPoint)accepted.Client.RemoteEndPoint!;
            var lookup = new OwnerLookup { IncludeIdentity = true };
            // Refresh runs only after the connection exists, so the lookup can hold an entry for
            // it.
            lookup.Refresh(true, 200);
            // The key is built from the accepted socket: local is the listener's port and remote
            // is the client's ephemeral port, with protocol 6 for TCP.
            var identity = lookup.FindIdentity(new ConnectionKey(6, new(local.Address, (ushort)local.Port), new(remote.Address, (ushort)remote.Port)));
            Assert.NotNull(identity);
            Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id, identity!.Pid);
            Assert.StartsWith("S-1-", identity.UserSid);
            Assert.True(identity.StartTicks > 0);
            // The listening socket must show up once, as a LISTEN entry on its port with no remote
            // endpoint.
            Assert.Null(lookup.Active().Single(x => x.Protocol == 6 && x.State == "LISTEN" && x.Local.Port == ((IPEndPoint)listener.LocalEndpoint).Port).Remote);
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void IdentityOfAProcessCarriesItsAccountAndStartButNoPackage()
    {
        using var self = System.Diagnostics.Process.GetCurrentProcess();
        var identity = ProcessIdentity.Read(self.Id, self.MainModule!.FileName);
        // The SID must be S-1-22-1- followed only by digits.
        Assert.Matches(@"^S-1-22-1-\d+$", identity.UserSid);
        Assert.Null(identity.PackageFamily);
        Assert.Equal(self.StartTime.Ticks, identity.StartTicks);
    }
}
