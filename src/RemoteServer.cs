/*
 * Listens for TCP clients, wraps each in TLS using a stored or newly generated certificate, reads
 * one framed request, checks its token and role, and writes one framed reply before closing. The
 * constructor starts the accept loop, which runs until Dispose cancels the shared token. At most
 * four connections are served at once, and extra ones are closed straight away rather than queued.
 * Each connection has one fifteen-second deadline that covers the handshake, the request, the
 * handler and the reply.
 */
namespace ArusLimit;

using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

internal sealed class RemoteServer : IDisposable
{
    private readonly CancellationTokenSource cancel = new();
    /// <summary>
    /// Four slots cap concurrent connections; AcceptLoop takes one and Serve always returns it.
    /// </summary>
    private readonly SemaphoreSlim slots = new(4);
    private readonly TcpListener listener;
    private readonly X509Certificate2 cert;
    private readonly RemoteUsers users;
    private readonly Func<RemoteRequest, Task<RemoteResponse>> handle;
    private bool disposed;

    /// <summary>
    /// Uppercase hex of the certificate's SHA-256 hash, which Send compares with the hash the
    /// server presents; a regenerated certificate changes this value.
    /// </summary>
    public string Fingerprint => Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));

    /// <summary>
    /// Reads the port actually bound, so a port of 0 reports the one the system chose.
    /// </summary>
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public RemoteServer(IPAddress address, int port, RemoteUsers users, Func<RemoteRequest, Task<RemoteResponse>> handle, string? certificateFile = null)
    {
        this.users = users;
        this.handle = handle;
        cert = LoadCertificate(certificateFile);
        listener = new TcpListener(address, port);
        try
        {
            listener.Start();
        }
        catch
        {
            // The constructor has not finished, so Dispose can never run; the certificate is
            // released here before the bind failure is rethrown.
            cert.Dispose();
            throw;
        }
        // The loop is not awaited and keeps running in the background until cancellation.
        _ = AcceptLoop();
    }

    private static X509Certificate2 LoadCertificate(string? file)
    {
        if (file is not null && File.Exists(file))
        {
            X509Certificate2? stored = new X509Certificate2(File.ReadAllBytes(file), (string?)null, X509KeyStorageFlags.MachineKeySet);
            // A stored certificate is reused only if it has a private key, is already valid and
            // stays valid for more than another day; otherwise it is disposed and a new one is
            // made.
            if (stored.HasPrivateKey && stored.NotBefore <= DateTime.Now && stored.NotAfter > DateTime.Now.AddDays(1))
            {
                return stored;
            }

            stored.Dispose();
        }

        byte[] pfx = SelfSigned("CN=ArusLimit Remote", DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddYears(1));
        if (file is not null)
        {
            // Writing a temporary file and then moving it over the target keeps a failed write
            // from leaving a partial file at the path.
            File.WriteAllBytes(file + ".tmp", pfx);
            File.Move(file + ".tmp", file, true);
        }

        return new X509Certificate2(pfx, (string?)null, file is null ? X509KeyStorageFlags.DefaultKeySet : X509KeyStorageFlags.MachineKeySet);
    }

    /// <summary>
    /// A 2048-bit RSA key and a self-signed SHA-256 certificate for it, exported as PKCS#12
    /// without a password.
    /// </summary>
    private static byte[] SelfSigned(string subject, DateTime notBefore, DateTime notAfter)
    {
        var random = new Org.BouncyCastle.Security.SecureRandom();
        var keys = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
        keys.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(random, 2048));
        var pair = keys.GenerateKeyPair();
        var name = new Org.BouncyCastle.Asn1.X509.X509Name(subject);
        var generator = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
        generator.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.ProbablePrime(120, random));
        generator.SetIssuerDN(name);
        generator.SetSubjectDN(name);
        generator.SetNotBefore(notBefore);
        generator.SetNotAfter(notAfter);
        generator.SetPublicKey(pair.Public);
        var certificate = generator.Generate(new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("SHA256WITHRSA", pair.Private, random));
        var store = new Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder().Build();
        store.SetKeyEntry("ArusLimit Remote", new Org.BouncyCastle.Pkcs.AsymmetricKeyEntry(pair.Private), [new Org.BouncyCastle.Pkcs.X509CertificateEntry(certificate)]);
        using var output = new MemoryStream();
        store.Save(output, [], random);
        return output.ToArray();
    }

    private async Task AcceptLoop()
    {
        try
        {
            while (!cancel.IsCancellationRequested)
            {
                TcpClient client = await listener.AcceptTcpClientAsync(cancel.Token);
                // Wait(0) takes a slot without blocking; when all four are taken, the new client
                // is dropped.
                if (!slots.Wait(0))
                {
                    client.Dispose();
                    continue;
                }

                _ = Serve(client);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (SocketException) when (disposed)
        {
        }
    }

    private async Task Serve(TcpClient client)
    {
        try
        {
            using (client)
            using (SslStream ssl = new SslStream(client.GetStream(), false))
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions()
                {
                    ServerCertificate = cert,
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                }, timeout.Token);
                RemoteRequest request = await RemoteWire.Read<RemoteRequest>(ssl, timeout.Token);
                RemoteRole? role = users.Authenticate(request.Token);
                // An unknown token, or a role not permitted for the command, gets Unauthorized
                // without the handler being called; waiting on the handler is bounded by the same
                // timeout.
                RemoteResponse response = role is not null && RemoteUsers.Permitted(role.Value, request.Command) ? await handle(request).WaitAsync(timeout.Token) : new RemoteResponse(false, "Unauthorized");
                await RemoteWire.Write(ssl, response, timeout.Token);
            }
        }
        catch
        {
        }
        finally
        {
            // Runs on success, failure or timeout, so every slot taken in AcceptLoop comes back.
            slots.Release();
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Set before the listener stops, so AcceptLoop's SocketException filter treats the
        // resulting error as shutdown.
        disposed = true;
        cancel.Cancel();
        listener.Stop();
        cert.Dispose();
    }
}
