/*
 * Opens a TLS 1.3 connection for a voice session and runs one bootstrap exchange over it. The
 * server certificate is accepted only when the SHA-256 of its raw data matches the 64-hex-digit
 * fingerprint in the ticket envelope. The ticket is then sent as a length-prefixed JSON request,
 * and a length-prefixed JSON reply is read back. An accepted reply must match the client's packet
 * size and 20 ms interval and supply a 16 byte handle, a 32 byte key and two 4 byte nonce
 * prefixes, all in base64url; the session owns the connection and these arrays until DisposeAsync
 * closes the one and zeroes the other.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

internal sealed class PrivateVoiceSession : IAsyncDisposable
{
    /// <summary>
    /// Held only so DisposeAsync can close the socket alongside the stream.
    /// </summary>
    private readonly TcpClient tcpClient;

    /// <summary>
    /// Instances come only from BootstrapAsync, after every length and parameter check has passed.
    /// </summary>
    private PrivateVoiceSession(
        TcpClient tcpClient,
        SslStream stream,
        byte[] sessionHandle,
        byte[] mediaKey,
        byte[] uplinkNoncePrefix,
        byte[] downlinkNoncePrefix,
        int packetBytes,
        int packetIntervalMilliseconds)
    {
        this.tcpClient = tcpClient;
        Stream = stream;
        SessionHandle = sessionHandle;
        MediaKey = mediaKey;
        UplinkNoncePrefix = uplinkNoncePrefix;
        DownlinkNoncePrefix = downlinkNoncePrefix;
        PacketBytes = packetBytes;
        PacketIntervalMilliseconds = packetIntervalMilliseconds;
    }

    public SslStream Stream { get; }
    /// <summary>
    /// The getters hand out the stored arrays themselves, so callers share them and see zeros once
    /// the session is disposed.
    /// </summary>
    public byte[] SessionHandle { get; }
    public byte[] MediaKey { get; }
    public byte[] UplinkNoncePrefix { get; }
    public byte[] DownlinkNoncePrefix { get; }
    public int PacketBytes { get; }
    public int PacketIntervalMilliseconds { get; }

    public static async Task<PrivateVoiceSession> BootstrapAsync(
        string host,
        int port,
        JsonElement ticketEnvelope)
    {
        // The endpoint is rejected before any socket is created; the port must be 1 to 65535.
        if (string.IsNullOrWhiteSpace(host) || port is < 1 or > 65535)
        {
            throw new ArgumentException("Session endpoint was invalid.");
        }
        var expectedFingerprint = ticketEnvelope.GetProperty("certificate_sha256").GetString()
            ?? throw new InvalidOperationException("Certificate fingerprint was absent.");
        // A SHA-256 digest written in hex is 64 characters, so any other length or any non-hex
        // character stops the bootstrap here.
        if (expectedFingerprint.Length != 64 ||
            !expectedFingerprint.All(Uri.IsHexDigit))
        {
            throw new InvalidOperationException("Certificate fingerprint was invalid.");
        }
        var ticket = ticketEnvelope.GetProperty("ticket").Clone();
        // NoDelay turns off Nagle batching, so small writes go out at once.
        var client = new TcpClient { NoDelay = true };
        SslStream? stream = null;
        // One 12 second budget covers connect, handshake, request and reply together.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        try
        {
            await client.ConnectAsync(host, port, timeout.Token);
            // Disposing this stream also closes the network stream. The callback ignores chain and
            // name results and decides only by the pinned fingerprint.
            stream = new SslStream(
                client.GetStream(),
                leaveInnerStreamOpen: false,
                (_, certificate, _, _) =>
                    ValidateCertificate(certificate, expectedFingerprint));

            await stream.AuthenticateAsClientAsync(
                new SslClientAuthenticationOptions
                {
                    TargetHost = "localhost",
                    EnabledSslProtocols = SslProtocols.Tls13,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck
                },
                timeout.Token);
            // Tls13 is the only enabled protocol, and the negotiated value is checked again after
            // the handshake.
            if (stream.SslProtocol != SslProtocols.Tls13)
            {
                throw new AuthenticationException("TLS 1.3 was not negotiated.");
            }

            var request = BuildBootstrapRequest(ticket);
            await SendControlMessageAsync(stream, request, timeout.Token);
            using var response = await ReceiveControlMessageAsync(stream, timeout.Token);
            var root = response.RootElement;
            if (root.GetProperty("status").GetString() != "accepted")
            {
                throw new InvalidOperationException("Private-voice bootstrap was rejected.");
            }
            var packetBytes = root.GetProperty("packet_bytes").GetInt32();
            var packetIntervalMilliseconds = root.GetProperty("packet_interval_ms").GetInt32();
            // Both values are fixed by the client: the packet size must equal
            // PrivateVoicePacketCodec.PacketBytes and the interval must be 20 ms.
            if (packetBytes != PrivateVoicePacketCodec.PacketBytes || packetIntervalMilliseconds != 20)
            {
                throw new InvalidOperationException(
                    "Server media parameters differed from the client protocol.");
            }
            // A null string decodes to an empty array, which the length check below then rejects.
            var sessionHandle = DecodeBase64Url(root.GetProperty("session_handle").GetString() ?? string.Empty);
            var mediaKey = DecodeBase64Url(root.GetProperty("media_key").GetString() ?? string.Empty);
            var uplinkNoncePrefix = DecodeBase64Url(root.GetProperty("uplink_nonce_prefix").GetString() ?? string.Empty);
            var downlinkNoncePrefix = DecodeBase64Url(root.GetProperty("downlink_nonce_prefix").GetString() ?? string.Empty);
            if (sessionHandle.Length != 16 ||
                mediaKey.Length != 32 ||
                uplinkNoncePrefix.Length != 4 ||
                downlinkNoncePrefix.Length != 4)
            {
                // These arrays never reach a session, so they are zeroed here before the exception
                // leaves.
                Zero(sessionHandle, mediaKey, uplinkNoncePrefix, downlinkNoncePrefix);
                throw new InvalidOperationException("Bootstrap key material lengths were invalid.");
            }

            return new PrivateVoiceSession(
                client,
                stream,
                sessionHandle,
                mediaKey,
                uplinkNoncePrefix,
                downlinkNoncePrefix,
                packetBytes,
                packetIntervalMilliseconds);
        }
        catch
        {
            // Any failure closes whatever was opened and rethrows; stream is still null if the
            // failure came before it was created.
            stream?.Dispose();
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Completes synchronously. The stream is disposed first, then the socket, and then the four
    /// key arrays are zeroed, so the session must not be used afterwards.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Stream.Dispose();
        tcpClient.Dispose();
        Zero(SessionHandle, MediaKey, UplinkNoncePrefix, DownlinkNoncePrefix);
        return ValueTask.CompletedTask;
    }

    private static bool ValidateCertificate(
        X509Certificate? certificate,
        string expectedFingerprint)
    {
        if (certificate is null)
        {
            return false;
        }
        // Hashes the raw certificate data and compares the uppercase hex with the expected
        // fingerprint ignoring case, so a lowercase fingerprint such as ab12... matches AB12....
        // The digest is zeroed whether or not they match.
        var encoded = certificate.GetRawCertData();
        var digest = SHA256.HashData(encoded);
        try
        {
            return string.Equals(
                Convert.ToHexString(digest),
                expectedFingerprint,
                StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(digest);
        }
    }

    /// <summary>
    /// Produces {"operation":"bootstrap","ticket":...}. The inner using disposes the writer,
    /// flushing it into output, before ToArray reads the bytes.
    /// </summary>
    private static byte[] BuildBootstrapRequest(JsonElement ticket)
    {
        using var output = new MemoryStream();
        using (var writer = new Utf8JsonWriter(output))
        {
            writer.WriteStartObject();
            writer.WriteString("operation", "bootstrap");
            writer.WritePropertyName("ticket");
            ticket.WriteTo(writer);
            writer.WriteEndObject();
        }
        return output.ToArray();
    }

    private static async Task SendControlMessageAsync(
        SslStream stream,
        byte[] payload,
        CancellationToken cancellationToken)
    {
        // Frames a message as a 4 byte big-endian length followed by a payload of 1 to 65,536
        // bytes; for example, a 300 byte payload gets the prefix 00 00 01 2C.
        if (payload.Length is 0 or > 65_536)
        {
            throw new InvalidOperationException("Control request length was invalid.");
        }
        var prefix = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(prefix, unchecked((uint)payload.Length));
        await stream.WriteAsync(prefix, cancellationToken);
        await stream.WriteAsync(payload, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    private static async Task<JsonDocument> ReceiveControlMessageAsync(
        SslStream stream,
        CancellationToken cancellationToken)
    {
        var prefix = await ReadExactAsync(stream, 4, cancellationToken);
        var length = BinaryPrimitives.ReadUInt32BigEndian(prefix);
        // The same bounds apply on receive, checked before the body buffer is allocated, so the
        // checked cast below cannot overflow.
        if (length is 0 or > 65_536)
        {
            throw new InvalidOperationException("Control response length was invalid.");
        }
        var body = await ReadExactAsync(stream, checked((int)length), cancellationToken);
        return JsonDocument.Parse(new MemoryStream(body, writable: false));
    }

    /// <summary>
    /// ReadAsync may return fewer bytes than asked, so reading repeats until size bytes are in. A
    /// zero-byte read means the peer closed first.
    /// </summary>
    private static async Task<byte[]> ReadExactAsync(
        Stream stream,
        int size,
        CancellationToken cancellationToken)
    {
        var output = new byte[size];
        var offset = 0;
        while (offset < size)
        {
            var count = await stream.ReadAsync(
                output.AsMemory(offset, size - offset),
                cancellationToken);
            if (count == 0)
            {
                throw new EndOfStreamException("TLS session closed unexpectedly.");
            }
            offset += count;
        }
        return output;
    }

    /// <summary>
    /// Maps the URL alphabet back to standard base64 and restores padding from the length mod 4.
    /// For example, "AQ" becomes "AQ==" and decodes to one byte, 0x01, while a remainder of 1 can
    /// never be valid base64 and throws.
    /// </summary>
    private static byte[] DecodeBase64Url(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        var remainder = padded.Length % 4;
        if (remainder == 2)
        {
            padded += "==";
        }
        else if (remainder == 3)
        {
            padded += "=";
        }
        else if (remainder is 1)
        {
            throw new FormatException("Base64url value was invalid.");
        }
        return Convert.FromBase64String(padded);
    }

    private static void Zero(params byte[][] values)
    {
        foreach (var value in values)
        {
            CryptographicOperations.ZeroMemory(value);
        }
    }
}

/// <summary>
/// Single-session check: reads host, port and one ticket envelope from standard input, bootstraps,
/// and prints the negotiated values and returns 0, or prints a failure to standard error and
/// returns 1.
/// </summary>
internal static class PrivateVoiceSessionSelfTest
{
    public static async Task<int> RunAsync()
    {
        try
        {
            var responseText = await Console.In.ReadToEndAsync();
            using var response = JsonDocument.Parse(responseText);
            var root = response.RootElement;
            var host = root.GetProperty("host").GetString()
                ?? throw new InvalidOperationException("Host was absent.");
            var port = root.GetProperty("port").GetInt32();
            var envelope = root.GetProperty("ticket_envelope").Clone();
            // await using disposes the session, closing it and zeroing its keys, when the try
            // block is left.
            await using var session = await PrivateVoiceSession.BootstrapAsync(
                host,
                port,
                envelope);
            Console.WriteLine("tls_version=TLS1.3");
            Console.WriteLine("certificate_pinning=PASS");
            Console.WriteLine("bootstrap_status=accepted");
            // These lengths and values were already enforced by BootstrapAsync. The lines around
            // them are fixed text.
            Console.WriteLine("packet_bytes=" + session.PacketBytes);
            Console.WriteLine("packet_interval_ms=" + session.PacketIntervalMilliseconds);
            Console.WriteLine("session_handle_bytes=" + session.SessionHandle.Length);
            Console.WriteLine("media_key_bytes=" + session.MediaKey.Length);
            Console.WriteLine("uplink_nonce_prefix_bytes=" + session.UplinkNoncePrefix.Length);
            Console.WriteLine("downlink_nonce_prefix_bytes=" + session.DownlinkNoncePrefix.Length);
            Console.WriteLine("audio_sent=NO");
            Console.WriteLine("audio_received=NO");
            Console.WriteLine("ticket_persisted=NO");
            Console.WriteLine("media_key_persisted=NO");
            Console.WriteLine("PRIVATE_VOICE_SESSION_SELF_TEST=PASS");
            ClientLog.Write("session_self_test", "version=0.16.0 result=pass");
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("PRIVATE_VOICE_SESSION_SELF_TEST=FAIL");
            Console.Error.WriteLine("failure_type=" + exception.GetType().Name);
            Console.Error.WriteLine("failure_message=" + Sanitise(exception.Message));
            return 1;
        }
    }

    /// <summary>
    /// Applies the same flattening as the live media test: CR and LF become spaces, and the result
    /// is cut to 240 characters.
    /// </summary>
    private static string Sanitise(string value)
    {
        var flattened = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return flattened.Length <= 240 ? flattened : flattened[..240];
    }
}
