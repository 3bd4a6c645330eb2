/*
 * Sets up an encrypted private-voice session and then keeps its control channel open.
 * BootstrapAsync checks a ticket envelope, connects over TCP, requires TLS 1.3 and accepts the
 * server certificate only if its SHA-256 fingerprint matches the envelope. It then sends a JSON
 * bootstrap request carrying the ticket and turns the validated reply into session parameters and
 * key material. Control messages in both directions are a 4-byte big-endian length followed by 1
 * to 65536 bytes of JSON. The session owns the TCP client and TLS stream: MonitorControlAsync
 * keeps reading voice-mute updates from that stream, and DisposeAsync closes it and zeroes the key
 * arrays that CreateDatagramTransport passed on.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

internal sealed class PrivateVoiceUdpSession : IAsyncDisposable
{
    /// <summary>
    /// Kept only so DisposeAsync can close the connection; ControlStream wraps this client's
    /// network stream.
    /// </summary>
    private readonly TcpClient tcpClient;

    /// <summary>
    /// Only BootstrapAsync calls this, and only after every key array has passed its length check.
    /// </summary>
    private PrivateVoiceUdpSession(
        TcpClient tcpClient,
        SslStream controlStream,
        byte[] sessionHandle,
        byte[] mediaKey,
        byte[] uplinkNoncePrefix,
        byte[] downlinkNoncePrefix,
        PrivateVoiceUdpSessionParameters parameters)
    {
        this.tcpClient = tcpClient;
        ControlStream = controlStream;
        SessionHandle = sessionHandle;
        MediaKey = mediaKey;
        UplinkNoncePrefix = uplinkNoncePrefix;
        DownlinkNoncePrefix = downlinkNoncePrefix;
        Parameters = parameters;
    }

    public SslStream ControlStream { get; }

    /// <summary>
    /// Always 16 bytes; zeroed by DisposeAsync.
    /// </summary>
    public byte[] SessionHandle { get; }

    /// <summary>
    /// Always 32 bytes; zeroed by DisposeAsync.
    /// </summary>
    public byte[] MediaKey { get; }

    /// <summary>
    /// Both prefixes are always 4 bytes and are zeroed by DisposeAsync.
    /// </summary>
    public byte[] UplinkNoncePrefix { get; }
    public byte[] DownlinkNoncePrefix { get; }

    public PrivateVoiceUdpSessionParameters Parameters { get; }

    /// <summary>
    /// One 12-second timeout covers the whole exchange: connect, TLS handshake, request write and
    /// response read. On any failure the partly built connection is disposed before the exception
    /// propagates.
    /// </summary>
    public static async Task<PrivateVoiceUdpSession> BootstrapAsync(
        string controlHost,
        int controlPort,
        JsonElement ticketEnvelope)
    {
        if (string.IsNullOrWhiteSpace(controlHost) ||
            controlPort is < 1 or > 65535)
        {
            throw new ArgumentException("UDP control endpoint was invalid.");
        }
        // Each field must exist, but only ticket and certificate_sha256 are read here; the
        // endpoint comes from the controlHost and controlPort arguments.
        foreach (string property in new[]
            {
                "status",
                "schema_version",
                "slot",
                "ticket",
                "certificate_sha256",
                "control_host",
                "control_port",
                "transport",
                "packet_bytes",
                "packet_interval_ms"
            })
        {
            if (!ticketEnvelope.TryGetProperty(property, out _))
            {
                throw new InvalidOperationException(
                    $"Ticket envelope was missing required field {property}.");
            }
        }

        string expectedFingerprint =
            ticketEnvelope.GetProperty("certificate_sha256").GetString()
            ?? throw new InvalidOperationException("Certificate fingerprint was absent.");
        // A SHA-256 digest in hex is 64 characters; case does not matter because
        // ValidateCertificate compares case-insensitively.
        if (expectedFingerprint.Length != 64 ||
            expectedFingerprint.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidOperationException("Certificate fingerprint was invalid.");
        }
        // Clone gives the ticket a lifetime independent of the document that owns the envelope.
        JsonElement ticket = ticketEnvelope.GetProperty("ticket").Clone();

        TcpClient client = new() { NoDelay = true };
        SslStream? stream = null;
        using CancellationTokenSource timeout =
            new(TimeSpan.FromSeconds(12));
        try
        {
            await client.ConnectAsync(controlHost, controlPort, timeout.Token);
            // The callback replaces normal chain and name checks, so the certificate is accepted
            // only if its hash matches the pinned fingerprint; passing false means disposing the
            // SslStream also closes the network stream.
            stream = new SslStream(client.GetStream(), false,
                (_, certificate, _, _) => ValidateCertificate(certificate, expectedFingerprint));
            // Only TLS 1.3 is offered and revocation checking is off; whether the certificate is
            // accepted is decided by the fingerprint callback.
            await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "localhost",
                EnabledSslProtocols = SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, timeout.Token);
            // Rejects the connection if TLS 1.3 was not the protocol actually negotiated.
            if (stream.SslProtocol != SslProtocols.Tls13)
            {
                throw new AuthenticationException("TLS 1.3 was not negotiated.");
            }

            byte[] request = BuildBootstrapRequest(ticket);
            try
            {
                // The complete request is held only for the bounded write and then
                // zeroed. The long-lived ticket remains confined to this function
                // and is never retained in the returned session object.
                await SendControlMessageAsync(stream, request, timeout.Token);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(request);
            }
            using JsonDocument response = await ReceiveControlMessageAsync(
                stream, timeout.Token);
            // Throws on a rejected status or bad parameters before any key material is decoded.
            PrivateVoiceUdpSessionParameters parameters = ValidateAcceptedResponse(
                response.RootElement);
            // A null field becomes an empty string, which decodes to an empty array and then fails
            // the length check below.
            byte[] sessionHandle = DecodeBase64Url(
                response.RootElement.GetProperty("session_handle").GetString()
                ?? string.Empty);
            byte[] mediaKey = DecodeBase64Url(
                response.RootElement.GetProperty("media_key").GetString()
                ?? string.Empty);
            byte[] uplinkNoncePrefix = DecodeBase64Url(
                response.RootElement.GetProperty("uplink_nonce_prefix").GetString()
                ?? string.Empty);
            byte[] downlinkNoncePrefix = DecodeBase64Url(
                response.RootElement.GetProperty("downlink_nonce_prefix").GetString()
                ?? string.Empty);
            // Expected encoded sizes are 22 characters for the 16-byte handle, 43 for the 32-byte
            // key and 6 for each 4-byte prefix.
            if (sessionHandle.Length != 16 ||
                mediaKey.Length != 32 ||
                uplinkNoncePrefix.Length != 4 ||
                downlinkNoncePrefix.Length != 4)
            {
                // Nothing owns these arrays yet, so they are wiped here before the exception
                // leaves.
                Zero(sessionHandle, mediaKey, uplinkNoncePrefix, downlinkNoncePrefix);
                throw new InvalidOperationException(
                    "UDP bootstrap key material lengths were invalid.");
            }
            // Ownership of client and stream passes to the session; from here only DisposeAsync
            // closes them.
            return new PrivateVoiceUdpSession(
                client,
                stream,
                sessionHandle,
                mediaKey,
                uplinkNoncePrefix,
                downlinkNoncePrefix,
                parameters);
        }
        catch
        {
            // stream is still null if connecting failed, and the cancellation from the timeout
            // also lands here.
            stream?.Dispose();
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Sends media to the caller's publicHost on PublicMediaPort, not to the server-reported
    /// MediaHost and MediaPort. It passes the session's own arrays, so DisposeAsync zeroes the same
    /// arrays the transport received.
    /// </summary>
    public PrivateVoiceUdpDatagramTransport CreateDatagramTransport(string publicHost)
    {
        return new PrivateVoiceUdpDatagramTransport(
            MediaKey,
            UplinkNoncePrefix,
            DownlinkNoncePrefix,
            SessionHandle,
            publicHost,
            Parameters.PublicMediaPort);
    }

    /// <summary>
    /// Loops until a read or check throws: cancellation, EndOfStreamException when the server
    /// closes, a length or parse error, or any message that is not a version-1 voice_mute_state.
    /// Each valid update runs stateChanged before the next read.
    /// </summary>
    public async Task MonitorControlAsync(
        Action<ServerVoiceMuteState> stateChanged,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stateChanged);
        while (true)
        {
            using JsonDocument document =
                await ReceiveControlMessageAsync(ControlStream, cancellationToken);
            JsonElement root = document.RootElement;
            // A missing operation or schema_version field makes GetProperty throw, which also ends
            // monitoring.
            if (root.GetProperty("operation").GetString() != "voice_mute_state" ||
                root.GetProperty("schema_version").GetInt32() != 1)
            {
                throw new InvalidOperationException(
                    "Unexpected voice control message was received.");
            }
            stateChanged(ValidateVoiceMuteState(root));
        }
    }

    /// <summary>
    /// Closes the stream before the client, then wipes the key material; all of it runs
    /// synchronously.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        ControlStream.Dispose();
        tcpClient.Dispose();
        Zero(SessionHandle, MediaKey, UplinkNoncePrefix, DownlinkNoncePrefix);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// These two hooks exist so the self-test can reach the private builder and validator without
    /// opening a connection.
    /// </summary>
    internal static byte[] BuildBootstrapRequestForSelfTest(JsonElement ticket)
    {
        return BuildBootstrapRequest(ticket);
    }

    internal static PrivateVoiceUdpSessionParameters ValidateAcceptedResponseForSelfTest(
        JsonElement response)
    {
        return ValidateAcceptedResponse(response);
    }

    /// <summary>
    /// Checks that every field is present and then checks values. Fixed values must match exactly,
    /// ports must be 1 to 65535 and jitter buffering 2 to 10 frames. Key material is only checked
    /// for presence here; BootstrapAsync decodes it.
    /// </summary>
    private static PrivateVoiceUdpSessionParameters ValidateAcceptedResponse(
        JsonElement root)
    {
        foreach (string property in new[]
            {
                "status",
                "schema_version",
                "transport",
                "session_handle",
                "media_key",
                "uplink_nonce_prefix",
                "downlink_nonce_prefix",
                "packet_bytes",
                "packet_interval_ms",
                "media_transport",
                "media_host",
                "media_port",
                "public_media_port",
                "jitter_buffer_frames",
                "uplink_channels",
                "downlink_channels",
                "spatial_model",
                "expires_unix",
                "voice_transmit_allowed",
                "voice_mute"
            })
        {
            if (!root.TryGetProperty(property, out _))
            {
                throw new InvalidOperationException(
                    $"Bootstrap response was missing required field {property}.");
            }
        }
        if (root.GetProperty("status").GetString() != "accepted")
        {
            throw new InvalidOperationException("Private-voice UDP bootstrap was rejected.");
        }
        string transport = root.GetProperty("transport").GetString() ?? string.Empty;
        string mediaTransport = root.GetProperty("media_transport").GetString() ?? string.Empty;
        // Both the control transport name and the media transport version must match what this
        // client asked for.
        if (transport != "tls-tcp-control+udp-media-v1" ||
            mediaTransport != ReleaseIdentity.MediaTransportVersion)
        {
            throw new InvalidOperationException("Server did not accept UDP media transport.");
        }
        int packetBytes = root.GetProperty("packet_bytes").GetInt32();
        int packetIntervalMs = root.GetProperty("packet_interval_ms").GetInt32();
        string mediaHost = root.GetProperty("media_host").GetString() ?? string.Empty;
        int mediaPort = root.GetProperty("media_port").GetInt32();
        int publicMediaPort = root.GetProperty("public_media_port").GetInt32();
        int jitterBufferFrames = root.GetProperty("jitter_buffer_frames").GetInt32();
        int uplinkChannels = root.GetProperty("uplink_channels").GetInt32();
        int downlinkChannels = root.GetProperty("downlink_channels").GetInt32();
        string spatialModel = root.GetProperty("spatial_model").GetString() ?? string.Empty;
        ServerVoiceMuteState voiceMute = ValidateVoiceMuteState(root);
        // Idle suppression is optional: it is turned on only when the schema field is the number
        // 1. If the field is missing, is another number or is not a number, it stays off and the
        // keepalive interval stays 0.
        bool idleMediaSuppressionEnabled =
            root.TryGetProperty("idle_media_suppression_schema", out JsonElement suppressionSchema) &&
            suppressionSchema.ValueKind == JsonValueKind.Number &&
            suppressionSchema.GetInt32() == 1;
        int idleKeepaliveIntervalMilliseconds = 0;
        if (idleMediaSuppressionEnabled)
        {
            if (!root.TryGetProperty(
                    "idle_keepalive_interval_ms",
                    out JsonElement keepaliveInterval) ||
                keepaliveInterval.ValueKind != JsonValueKind.Number)
            {
                throw new InvalidOperationException(
                    "Server idle-media suppression parameters were incomplete.");
            }
            idleKeepaliveIntervalMilliseconds = keepaliveInterval.GetInt32();
            // When suppression is on, the keepalive must be 5000 to 60000 ms; for example 15000 is
            // accepted and 1000 is rejected.
            if (idleKeepaliveIntervalMilliseconds is < 5000 or > 60000)
            {
                throw new InvalidOperationException(
                    "Server idle-media keepalive interval was invalid.");
            }
        }
        // Packet size and interval, channel counts and spatial model must equal what
        // BuildBootstrapRequest offered.
        if (packetBytes != PrivateVoicePacketCodec.PacketBytes ||
            packetIntervalMs != 20 ||
            string.IsNullOrWhiteSpace(mediaHost) ||
            mediaPort is < 1 or > 65535 ||
            publicMediaPort is < 1 or > 65535 ||
            jitterBufferFrames is < 2 or > 10 ||
            uplinkChannels != 1 ||
            downlinkChannels != 2 ||
            spatialModel != "camera-relative-equal-power-v1")
        {
            throw new InvalidOperationException("Server UDP media parameters were invalid.");
        }
        return new PrivateVoiceUdpSessionParameters(
            transport,
            mediaTransport,
            mediaHost,
            mediaPort,
            publicMediaPort,
            jitterBufferFrames,
            packetBytes,
            packetIntervalMs,
            uplinkChannels,
            downlinkChannels,
            spatialModel,
            voiceMute,
            idleMediaSuppressionEnabled,
            idleKeepaliveIntervalMilliseconds);
    }

    /// <summary>
    /// Requires the mute state to agree with voice_transmit_allowed: exactly one of the two is
    /// true. The authority can only be unavailable while muted, and an expiry is allowed only while
    /// muted and must be between 1 and 253402300799. For example active=true, transmit=false and
    /// expiry 4102444700 passes; active=false with any expiry throws.
    /// </summary>
    private static ServerVoiceMuteState ValidateVoiceMuteState(JsonElement root)
    {
        bool transmitAllowed = root.GetProperty("voice_transmit_allowed").GetBoolean();
        JsonElement state = root.GetProperty("voice_mute");
        if (state.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("Server voice-mute state was invalid.");
        }
        bool active = state.GetProperty("active").GetBoolean();
        bool unavailable = state.GetProperty("authority_unavailable").GetBoolean();
        JsonElement expires = state.GetProperty("expires_unix");
        // A JSON null means the mute has no expiry; any non-integer value makes GetInt64 throw.
        long? expiresUnix = expires.ValueKind == JsonValueKind.Null ? null : expires.GetInt64();
        if (transmitAllowed == active ||
            (unavailable && !active) ||
            (!active && expiresUnix is not null) ||
            (expiresUnix is not null && (expiresUnix <= 0 || expiresUnix > 253402300799L)))
        {
            throw new InvalidOperationException("Server voice-mute state was inconsistent.");
        }
        return new ServerVoiceMuteState(active, expiresUnix, unavailable);
    }

    /// <summary>
    /// The ticket is written unchanged as a nested value after the fixed capability fields.
    /// </summary>
    private static byte[] BuildBootstrapRequest(JsonElement ticket)
    {
        using MemoryStream stream = new();
        using Utf8JsonWriter writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteString("operation", "bootstrap");
        writer.WriteString("media_transport", ReleaseIdentity.MediaTransportVersion);
        writer.WriteNumber("control_status_schema", 1);
        writer.WriteNumber("idle_media_suppression_schema", 1);
        writer.WriteNumber("uplink_channels", 1);
        writer.WriteNumber("downlink_channels", 2);
        writer.WriteString("spatial_model", "camera-relative-equal-power-v1");
        writer.WritePropertyName("ticket");
        ticket.WriteTo(writer);
        writer.WriteEndObject();
        // Flush pushes the writer's buffered bytes into the stream; without it ToArray could
        // return an incomplete object.
        writer.Flush();
        return stream.ToArray();
    }

    private static async Task SendControlMessageAsync(
        SslStream stream,
        byte[] payload,
        CancellationToken cancellationToken)
    {
        // Uses the same 1 to 65536 byte limit as ReceiveControlMessageAsync.
        if (payload.Length == 0 || payload.Length > 65536)
        {
            throw new InvalidOperationException("UDP control request length was invalid.");
        }
        byte[] lengthPrefix = new byte[4];
        // Writes the length as 4 big-endian bytes; 1024 bytes, for example, gives 00 00 04 00.
        BinaryPrimitives.WriteUInt32BigEndian(lengthPrefix, checked((uint)payload.Length));
        await stream.WriteAsync(lengthPrefix, cancellationToken);
        await stream.WriteAsync(payload, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    private static async Task<JsonDocument> ReceiveControlMessageAsync(
        SslStream stream,
        CancellationToken cancellationToken)
    {
        // The length is read as unsigned, so a high-bit prefix is treated as a large value and
        // rejected by the range check rather than wrapping negative.
        byte[] prefix = await ReadExactAsync(stream, 4, cancellationToken);
        uint length = BinaryPrimitives.ReadUInt32BigEndian(prefix);
        if (length == 0 || length > 65536)
        {
            throw new InvalidOperationException("UDP control response length was invalid.");
        }
        // checked cannot fail here because the range check already capped length at 65536.
        byte[] payload = await ReadExactAsync(stream, checked((int)length), cancellationToken);
        try
        {
            return JsonDocument.Parse(new MemoryStream(payload, false));
        }
        finally
        {
            // The payload buffer is zeroed whether parsing succeeds or throws.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// ReadAsync may return fewer bytes than asked, so this loops until the full length has
    /// arrived; a zero-byte read means the peer closed and raises EndOfStreamException.
    /// </summary>
    private static async Task<byte[]> ReadExactAsync(
        Stream stream,
        int length,
        CancellationToken cancellationToken)
    {
        byte[] output = new byte[length];
        int offset = 0;
        while (offset < length)
        {
            int count = await stream.ReadAsync(
                output.AsMemory(offset, length - offset),
                cancellationToken);
            if (count == 0)
            {
                throw new EndOfStreamException("UDP control stream ended unexpectedly.");
            }
            offset += count;
        }
        return output;
    }

    /// <summary>
    /// Hashes the certificate's raw DER bytes; ToHexString produces upper-case hex, so the
    /// comparison ignores case.
    /// </summary>
    private static bool ValidateCertificate(X509Certificate? certificate, string expectedFingerprint)
    {
        if (certificate is null)
        {
            return false;
        }
        byte[] actual = SHA256.HashData(certificate.GetRawCertData());
        try
        {
            return string.Equals(
                Convert.ToHexString(actual),
                expectedFingerprint,
                StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(actual);
        }
    }

    /// <summary>
    /// Converts base64url to standard base64 and restores padding: a length that leaves remainder 2
    /// gets two '=', remainder 3 gets one, and remainder 1 cannot be valid base64.
    /// </summary>
    private static byte[] DecodeBase64Url(string value)
    {
        string padded = value.Replace('-', '+').Replace('_', '/');
        switch (padded.Length % 4)
        {
            case 2:
                padded += "==";
                break;
            case 3:
                padded += "=";
                break;
            case 1:
                throw new FormatException("Base64url value was invalid.");
        }
        return Convert.FromBase64String(padded);
    }

    /// <summary>
    /// Wipes each array in turn.
    /// </summary>
    private static void Zero(params byte[][] values)
    {
        foreach (byte[] value in values)
        {
            CryptographicOperations.ZeroMemory(value);
        }
    }
}
