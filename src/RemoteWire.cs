/*
 * Frames messages on a stream as a four-byte big-endian length followed by UTF-8 JSON, capped at 1
 * MiB in both directions, and runs the client side of one request-reply exchange. Send connects
 * and accepts the server only if its certificate's SHA-256 hash matches the pinned fingerprint. It
 * then writes the request with Write and reads the reply with Read, all under one fifteen-second
 * deadline that matches the server's.
 */
namespace ArusLimit;

using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

internal static class RemoteWire
{
    private const int MaxFrame = 1024 * 1024;

    public static async Task Write<T>(Stream stream, T item, CancellationToken token)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(item);
        if (payload.Length > MaxFrame)
        {
            throw new InvalidDataException("Remote message too large.");
        }

        byte[] prefix = new byte[4];
        // A 300-byte payload, for example, gets the prefix 00 00 01 2C.
        BinaryPrimitives.WriteInt32BigEndian(prefix, payload.Length);
        await stream.WriteAsync(prefix, token);
        await stream.WriteAsync(payload, token);
        await stream.FlushAsync(token);
    }

    public static async Task<T> Read<T>(Stream stream, CancellationToken token)
    {
        byte[] prefix = new byte[4];
        await stream.ReadExactlyAsync(prefix, token);
        int count = BinaryPrimitives.ReadInt32BigEndian(prefix);
        // Checked before allocating, so the buffer never exceeds MaxFrame; prefix 00 10 00 01
        // gives 1048577 and is rejected.
        if (count <= 0 || count > MaxFrame)
        {
            throw new InvalidDataException("Invalid remote message size.");
        }

        byte[] payload = new byte[count];
        await stream.ReadExactlyAsync(payload, token);
        // A payload of JSON null deserializes to null and is rejected here.
        return JsonSerializer.Deserialize<T>(payload) ?? throw new InvalidDataException("Empty message.");
    }

    public static async Task<RemoteResponse> Send(string host, int port, string fingerprint, RemoteRequest request)
    {
        // Colons and spaces are stripped, so AB:CD and AB CD parse alike; non-hex text throws, and
        // any length other than 32 bytes is refused.
        byte[] expected = Convert.FromHexString(fingerprint.Replace(":", "").Replace(" ", ""));
        if (expected.Length != 32)
        {
            throw new ArgumentException("SHA-256 fingerprint required.");
        }

        using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using TcpClient client = new TcpClient();
        await client.ConnectAsync(host, port, timeout.Token);
        using SslStream ssl = new SslStream(client.GetStream(), false, (_, certificate, __, ___) => certificate is not null && CryptographicOperations.FixedTimeEquals(expected, SHA256.HashData(certificate.GetRawCertData())));
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions()
        {
            TargetHost = host,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
        }, timeout.Token);
        await Write(ssl, request, timeout.Token);
        return await Read<RemoteResponse>(ssl, timeout.Token);
    }
}
