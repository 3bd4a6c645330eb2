// Stands in for the voice service's game-side relay: the TLS 1.3 control port that redeems
// tickets (the UDP bootstrap of PrivateVoiceUdpSession and the older bootstrap of
// PrivateVoiceSession, whose 600-byte media records then run over the same TLS stream), the UDP
// media port, the per-listener mixer that lets every session hear all the others, and the
// server-authoritative voice mute pushed on the control channel.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace VoiceStandIn;

internal sealed class VoiceRelay(ServiceState state)
{
    private const int FrameSamples = 960;
    private const int FrameIntervalMilliseconds = 20;
    private const long TicketLifetimeSeconds = 600;
    private const long SessionLifetimeSeconds = 12 * 3600;
    /// <summary>At most one second of a talker's audio waits for the mixer; older frames are dropped.</summary>
    private const int MaximumQueuedFrames = 50;
    private const string UdpTransport = "tls-tcp-control+udp-media-v1";
    private const string StreamTransport = "tls-tcp-stream-v1";
    private const string SpatialModel = "camera-relative-equal-power-v1";

    private sealed record TicketRecord(string DeviceId, int Slot, long ExpiresUnix);

    private readonly ConcurrentDictionary<string, TicketRecord> tickets = new();
    private readonly ConcurrentDictionary<string, RelaySession> sessions = new();
    private readonly object muteLock = new();
    private readonly Dictionary<string, long?> deviceMutes = new();
    private (bool Active, long? Expires) globalMute;
    private int nextSlot;
    private Socket? udp;

    // ---- tickets ----------------------------------------------------------------------------

    /// <summary>
    /// Issues a single-use ticket for one bootstrap and wraps it in the envelope the client
    /// checks. Self-test tickets belong to a pseudo device "selftest-&lt;slot&gt;".
    /// </summary>
    public JsonObject IssueTicket(string? deviceId, bool legacyStream)
    {
        var slot = Interlocked.Increment(ref nextSlot);
        var token = Base64Url.Random(32);
        var expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + TicketLifetimeSeconds;
        tickets[token] = new TicketRecord(deviceId ?? "selftest-" + slot, slot, expires);
        return new JsonObject
        {
            ["status"] = "issued",
            ["schema_version"] = 1,
            ["slot"] = slot,
            ["ticket"] = new JsonObject { ["schema_version"] = 1, ["ticket_id"] = token, ["slot"] = slot, ["expires_unix"] = expires },
            ["certificate_sha256"] = state.Certificates.LeafSha256Hex,
            ["control_host"] = state.Options.Host,
            ["control_port"] = state.Options.ControlPort,
            ["transport"] = legacyStream ? StreamTransport : UdpTransport,
            ["packet_bytes"] = PrivateVoicePacketCodec.PacketBytes,
            ["packet_interval_ms"] = FrameIntervalMilliseconds,
        };
    }

    // ---- run --------------------------------------------------------------------------------

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var address = state.Options.BindAddress;
        udp = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        udp.Bind(new IPEndPoint(address, state.Options.MediaPort));
        var control = new TcpListener(address, state.Options.ControlPort);
        control.Start();
        var mixer = new Thread(() => MixerLoop(cancellationToken)) { IsBackground = true, Name = "voice-mixer", Priority = ThreadPriority.AboveNormal };
        mixer.Start();
        await Task.WhenAll(
            AcceptControlAsync(control, cancellationToken),
            ReceiveUdpAsync(udp, cancellationToken),
            HousekeepingAsync(cancellationToken));
    }

    private async Task AcceptControlAsync(TcpListener listener, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(cancellationToken);
                _ = HandleControlAsync(client, cancellationToken);
            }
        }
        catch (OperationCanceledException) { }
        finally { listener.Stop(); }
    }

    private async Task HandleControlAsync(TcpClient client, CancellationToken cancellationToken)
    {
        client.NoDelay = true;
        var stream = new SslStream(client.GetStream(), false);
        RelaySession? session = null;
        var remote = client.Client.RemoteEndPoint?.ToString() ?? "?";
        try
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(12));
                await stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = state.Certificates.Leaf,
                    EnabledSslProtocols = SslProtocols.Tls13,
                    ClientCertificateRequired = false,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                }, timeout.Token);
                using var request = await ReadFrameAsync(stream, timeout.Token);
                var (reply, created) = Bootstrap(request.RootElement, client);
                if (created is null)
                {
                    state.Log($"control_bootstrap_rejected from={remote} reason={reply["reason"]}");
                    await WriteFrameAsync(stream, reply, timeout.Token);
                    return;
                }
                session = created;
                session.Stream = stream;
                sessions[session.Key] = session;
                await WriteFrameAsync(stream, reply, timeout.Token);
            }
            state.Log($"control_bootstrap_accepted device_id={session.DeviceId} slot={session.Slot} mode={(session.LegacyStream ? "tls-stream" : "udp")} muted={session.LastMute.Active}");
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, session.Closing.Token);
            if (session.LegacyStream)
            {
                var writer = LegacyWriterAsync(session, linked.Token);
                session.Ready = true;
                try { await LegacyReaderAsync(session, linked.Token); }
                finally { session.Outbox.Writer.TryComplete(); linked.Cancel(); await writer; }
            }
            else
            {
                session.Ready = true;
                // The client sends nothing after the bootstrap; the read only notices it leaving.
                while (true)
                {
                    using var unexpected = await ReadFrameAsync(stream, linked.Token);
                    state.Log($"control_message_ignored device_id={session.DeviceId}");
                }
            }
        }
        catch (Exception exception)
        {
            var routine = exception is IOException or OperationCanceledException or ObjectDisposedException or SocketException;
            if (session is null || !routine) state.Log($"control_connection_failed from={remote} {exception.GetType().Name}: {exception.Message}");
        }
        finally
        {
            if (session is not null)
            {
                sessions.TryRemove(session.Key, out _);
                session.Close();
                state.Log($"session_closed device_id={session.DeviceId} slot={session.Slot} uplink_frames={session.UplinkFrames} downlink_frames={session.DownlinkSequence}");
            }
            stream.Dispose();
            client.Dispose();
        }
    }

    /// <summary>Redeems the ticket and answers for the bootstrap flavour the request asks for.</summary>
    private (JsonObject Reply, RelaySession? Session) Bootstrap(JsonElement request, TcpClient client)
    {
        static (JsonObject, RelaySession?) Reject(string reason) =>
            (new JsonObject { ["status"] = "rejected", ["schema_version"] = 1, ["reason"] = reason }, null);

        if (request.ValueKind != JsonValueKind.Object ||
            !request.TryGetProperty("operation", out var operation) || operation.ValueKind != JsonValueKind.String || operation.GetString() != "bootstrap")
            return Reject("unsupported_operation");
        if (!request.TryGetProperty("ticket", out var ticket) || ticket.ValueKind != JsonValueKind.Object ||
            !ticket.TryGetProperty("ticket_id", out var ticketId) || ticketId.ValueKind != JsonValueKind.String)
            return Reject("ticket_malformed");
        // Single use: the ticket is gone once presented, valid or not.
        if (!tickets.TryRemove(ticketId.GetString()!, out var record))
            return Reject("ticket_unknown_or_used");
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (record.ExpiresUnix <= now)
            return Reject("ticket_expired");
        if (!ticket.TryGetProperty("slot", out var slot) || !slot.TryGetInt32(out var slotNumber) || slotNumber != record.Slot)
            return Reject("ticket_slot_mismatch");

        // The UDP bootstrap names its media transport; the older one sends only the ticket.
        var udpMode = request.TryGetProperty("media_transport", out var mediaTransport);
        if (udpMode)
        {
            int Number(string name) => request.TryGetProperty(name, out var value) && value.TryGetInt32(out var number) ? number : -1;
            if (mediaTransport.ValueKind != JsonValueKind.String || mediaTransport.GetString() != "udp-datagram-v1")
                return Reject("unsupported_media_transport");
            if (Number("control_status_schema") != 1 || Number("uplink_channels") != 1 || Number("downlink_channels") != 2 ||
                !request.TryGetProperty("spatial_model", out var model) || model.ValueKind != JsonValueKind.String || model.GetString() != SpatialModel)
                return Reject("unsupported_media_parameters");
        }

        var session = new RelaySession(record.DeviceId, record.Slot, !udpMode, now + SessionLifetimeSeconds, client);
        var mute = EffectiveMute(record.DeviceId);
        session.LastMute = mute;
        var reply = new JsonObject
        {
            ["status"] = "accepted",
            ["schema_version"] = 1,
            ["transport"] = udpMode ? UdpTransport : StreamTransport,
            ["session_handle"] = Base64Url.Encode(session.Handle),
            ["media_key"] = Base64Url.Encode(session.MediaKey),
            ["uplink_nonce_prefix"] = Base64Url.Encode(session.UplinkPrefix),
            ["downlink_nonce_prefix"] = Base64Url.Encode(session.DownlinkPrefix),
            ["packet_bytes"] = PrivateVoicePacketCodec.PacketBytes,
            ["packet_interval_ms"] = FrameIntervalMilliseconds,
            ["expires_unix"] = session.ExpiresUnix,
        };
        if (udpMode)
        {
            reply["media_transport"] = "udp-datagram-v1";
            reply["media_host"] = state.Options.Host;
            reply["media_port"] = state.Options.MediaPort;
            reply["public_media_port"] = state.Options.MediaPort;
            reply["jitter_buffer_frames"] = 3;
            reply["uplink_channels"] = 1;
            reply["downlink_channels"] = 2;
            reply["spatial_model"] = SpatialModel;
            reply["voice_transmit_allowed"] = !mute.Active;
            reply["voice_mute"] = MuteJson(mute);
            if (request.TryGetProperty("idle_media_suppression_schema", out var idle) && idle.TryGetInt32(out var idleSchema) && idleSchema == 1)
            {
                reply["idle_media_suppression_schema"] = 1;
                reply["idle_keepalive_interval_ms"] = 15000;
            }
        }
        return (reply, session);
    }

    // ---- media in ---------------------------------------------------------------------------

    private async Task ReceiveUdpAsync(Socket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[2048];
        EndPoint any = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                SocketReceiveFromResult received;
                try { received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, cancellationToken); }
                catch (SocketException) { continue; }
                if (received.ReceivedBytes != PrivateVoicePacketCodec.PacketBytes || buffer[4] != PrivateVoicePacketCodec.UplinkPacket) continue;
                var packet = buffer.AsSpan(0, PrivateVoicePacketCodec.PacketBytes).ToArray();
                if (!sessions.TryGetValue(Convert.ToHexString(packet, 5, 16), out var session) || session.LegacyStream) continue;
                ulong sequence;
                byte[] audio;
                try { (sequence, audio) = PrivateVoicePacketCodec.Open(session.MediaKey, session.UplinkPrefix, session.Handle, PrivateVoicePacketCodec.UplinkPacket, packet); }
                catch (CryptographicException) { continue; }
                if (!session.Replay.TryAccept(sequence)) continue;
                // Downlink goes wherever the latest authenticated uplink came from.
                session.Endpoint = (IPEndPoint)received.RemoteEndPoint;
                AcceptAudio(session, audio);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task LegacyReaderAsync(RelaySession session, CancellationToken cancellationToken)
    {
        var record = new byte[PrivateVoicePacketCodec.PacketBytes];
        while (true)
        {
            await session.Stream!.ReadExactlyAsync(record, cancellationToken);
            ulong sequence;
            byte[] audio;
            try { (sequence, audio) = PrivateVoicePacketCodec.Open(session.MediaKey, session.UplinkPrefix, session.Handle, PrivateVoicePacketCodec.UplinkPacket, record); }
            catch (CryptographicException exception) { throw new InvalidDataException("Uplink record failed authentication: " + exception.Message); }
            if (!session.Replay.TryAccept(sequence)) throw new InvalidDataException("Uplink record sequence was replayed.");
            AcceptAudio(session, audio);
        }
    }

    /// <summary>Empty payloads are keepalives; a muted talker's audio is not relayed.</summary>
    private void AcceptAudio(RelaySession session, byte[] audio)
    {
        Interlocked.Increment(ref session.UplinkFrames);
        if (audio.Length == 0) return;
        if (EffectiveMute(session.DeviceId).Active) { CryptographicOperations.ZeroMemory(audio); return; }
        short[] pcm;
        try { pcm = session.Decoder.Decode(audio); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Concentus.OpusException) { return; }
        finally { CryptographicOperations.ZeroMemory(audio); }
        lock (session.Queue)
        {
            session.Queue.Enqueue(pcm);
            while (session.Queue.Count > MaximumQueuedFrames) session.Queue.Dequeue();
        }
    }

    // ---- mixing and media out ---------------------------------------------------------------

    /// <summary>
    /// Every 20 ms each talker gives up at most one decoded frame; each listener gets the sum of
    /// everyone else's frames, Opus-encoded for its own downlink (stereo for UDP sessions, mono
    /// for the older stream sessions) and sealed with its own key and next sequence. Without
    /// position data every source sits in the centre, the same signal on both channels.
    /// </summary>
    private void MixerLoop(CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        long tick = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            tick++;
            var wait = tick * FrameIntervalMilliseconds - clock.ElapsedMilliseconds;
            if (wait > 0) Thread.Sleep((int)wait);
            // After a long stall the schedule restarts rather than bursting to catch up.
            else if (wait < -500) tick = clock.ElapsedMilliseconds / FrameIntervalMilliseconds;
            try { MixOnce(); }
            catch (Exception exception) { state.Log($"mixer_error {exception.GetType().Name}: {exception.Message}"); }
        }
    }

    private void MixOnce()
    {
        var live = sessions.Values.ToArray();
        var frames = new List<(RelaySession Talker, short[] Pcm)>();
        foreach (var talker in live)
            lock (talker.Queue)
                if (talker.Queue.TryDequeue(out var pcm)) frames.Add((talker, pcm));
        if (frames.Count == 0) return;
        var sum = new int[FrameSamples];
        foreach (var listener in live)
        {
            if (!listener.CanReceive) continue;
            Array.Clear(sum);
            var contributors = 0;
            foreach (var (talker, pcm) in frames)
            {
                if (ReferenceEquals(talker, listener)) continue;
                for (var i = 0; i < FrameSamples; i++) sum[i] += pcm[i];
                contributors++;
            }
            if (contributors == 0) continue;
            var output = new short[FrameSamples * listener.DownlinkChannels];
            for (var i = 0; i < FrameSamples; i++)
            {
                var sample = (short)Math.Clamp(sum[i], short.MinValue, short.MaxValue);
                for (var channel = 0; channel < listener.DownlinkChannels; channel++) output[i * listener.DownlinkChannels + channel] = sample;
            }
            var encoded = listener.Encoder.Encode(output);
            var sequence = ++listener.DownlinkSequence;
            var packet = PrivateVoicePacketCodec.Seal(listener.MediaKey, listener.DownlinkPrefix, listener.Handle, PrivateVoicePacketCodec.DownlinkPacket, sequence, encoded);
            CryptographicOperations.ZeroMemory(encoded);
            if (listener.LegacyStream) listener.Outbox.Writer.TryWrite(packet);
            else
            {
                try { udp!.SendTo(packet, listener.Endpoint!); }
                catch (SocketException) { }
            }
        }
        foreach (var (_, pcm) in frames) Array.Clear(pcm);
    }

    private static async Task LegacyWriterAsync(RelaySession session, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var packet in session.Outbox.Reader.ReadAllAsync(cancellationToken))
            {
                await session.Stream!.WriteAsync(packet, cancellationToken);
                await session.Stream.FlushAsync(cancellationToken);
            }
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException or SocketException)
        {
            session.Close();
        }
    }

    // ---- voice mute ---------------------------------------------------------------------------

    private (bool Active, long? Expires) EffectiveMute(string deviceId)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        lock (muteLock)
        {
            var device = deviceMutes.TryGetValue(deviceId, out var deviceExpires) && (deviceExpires is null || deviceExpires > now);
            var global = globalMute.Active && (globalMute.Expires is null || globalMute.Expires > now);
            if (!device && !global) return (false, null);
            // An open-ended mute outlasts any timed one; otherwise the later expiry holds.
            if ((device && deviceExpires is null) || (global && globalMute.Expires is null)) return (true, null);
            return (true, Math.Max(device ? deviceExpires!.Value : 0, global ? globalMute.Expires!.Value : 0));
        }
    }

    public JsonObject MuteStateJson(string deviceId) => MuteJson(EffectiveMute(deviceId));

    private static JsonObject MuteJson((bool Active, long? Expires) mute) => new()
    {
        ["active"] = mute.Active,
        ["expires_unix"] = mute.Expires,
        ["authority_unavailable"] = false,
    };

    public async Task<int> SetMuteAsync(string target, bool mute, long? expiresUnix)
    {
        lock (muteLock)
        {
            if (target == "all")
            {
                globalMute = mute ? (true, expiresUnix) : (false, null);
                if (!mute) deviceMutes.Clear();
            }
            else if (mute) deviceMutes[target] = expiresUnix;
            else deviceMutes.Remove(target);
        }
        return await PushMuteChangesAsync();
    }

    /// <summary>Sends voice_mute_state to every UDP session whose effective mute changed.</summary>
    private async Task<int> PushMuteChangesAsync()
    {
        var pushed = 0;
        foreach (var session in sessions.Values.Where(s => !s.LegacyStream && s.Ready))
        {
            var mute = EffectiveMute(session.DeviceId);
            if (mute == session.LastMute) continue;
            session.LastMute = mute;
            var message = new JsonObject
            {
                ["operation"] = "voice_mute_state",
                ["schema_version"] = 1,
                ["voice_transmit_allowed"] = !mute.Active,
                ["voice_mute"] = MuteJson(mute),
            };
            await session.ControlWriteLock.WaitAsync();
            try
            {
                await WriteFrameAsync(session.Stream!, message, CancellationToken.None);
                pushed++;
                state.Log($"voice_mute_state_sent device_id={session.DeviceId} active={mute.Active} expires_unix={mute.Expires?.ToString() ?? "none"}");
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or SocketException)
            {
                session.Close();
            }
            finally { session.ControlWriteLock.Release(); }
        }
        return pushed;
    }

    private async Task HousekeepingAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                lock (muteLock)
                {
                    foreach (var expired in deviceMutes.Where(pair => pair.Value <= now).Select(pair => pair.Key).ToArray()) deviceMutes.Remove(expired);
                    if (globalMute.Active && globalMute.Expires <= now) globalMute = (false, null);
                }
                await PushMuteChangesAsync();
                foreach (var stale in tickets.Where(pair => pair.Value.ExpiresUnix <= now).Select(pair => pair.Key).ToArray()) tickets.TryRemove(stale, out _);
                foreach (var session in sessions.Values.Where(s => s.ExpiresUnix <= now)) session.Close();
            }
        }
        catch (OperationCanceledException) { }
    }

    // ---- operator views -----------------------------------------------------------------------

    public int CloseDevice(string deviceId)
    {
        var closed = 0;
        foreach (var session in sessions.Values.Where(s => s.DeviceId == deviceId)) { session.Close(); closed++; }
        return closed;
    }

    public JsonArray Describe() => new(sessions.Values.OrderBy(s => s.Slot).Select(s => (JsonNode)new JsonObject
    {
        ["device_id"] = s.DeviceId,
        ["slot"] = s.Slot,
        ["mode"] = s.LegacyStream ? "tls-stream" : "udp",
        ["media_endpoint"] = s.LegacyStream ? null : s.Endpoint?.ToString(),
        ["uplink_frames"] = Interlocked.Read(ref s.UplinkFrames),
        ["downlink_frames"] = (long)s.DownlinkSequence,
        ["voice_mute"] = MuteJson(EffectiveMute(s.DeviceId)),
    }).ToArray());

    // ---- control framing: 4-byte big-endian length, then 1..65536 bytes of JSON ---------------

    private static async Task<JsonDocument> ReadFrameAsync(Stream stream, CancellationToken cancellationToken)
    {
        var prefix = new byte[4];
        await stream.ReadExactlyAsync(prefix, cancellationToken);
        var length = BinaryPrimitives.ReadUInt32BigEndian(prefix);
        if (length is 0 or > 65536) throw new InvalidDataException("Control frame length was invalid.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, cancellationToken);
        // Parsing from a stream copies the bytes, so the payload can be wiped afterwards.
        try { return JsonDocument.Parse(new MemoryStream(payload, false)); }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    private static async Task WriteFrameAsync(Stream stream, JsonNode message, CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message);
        var frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)payload.Length);
        payload.CopyTo(frame, 4);
        await stream.WriteAsync(frame, cancellationToken);
        await stream.FlushAsync(cancellationToken);
        CryptographicOperations.ZeroMemory(payload);
        CryptographicOperations.ZeroMemory(frame);
    }
}

/// <summary>One bootstrapped client session: its keys, its media path and its mixer state.</summary>
internal sealed class RelaySession
{
    public RelaySession(string deviceId, int slot, bool legacyStream, long expiresUnix, TcpClient client)
    {
        DeviceId = deviceId;
        Slot = slot;
        LegacyStream = legacyStream;
        ExpiresUnix = expiresUnix;
        this.client = client;
        Handle = RandomNumberGenerator.GetBytes(16);
        MediaKey = RandomNumberGenerator.GetBytes(32);
        UplinkPrefix = RandomNumberGenerator.GetBytes(4);
        // One key serves both directions, so the two nonce prefixes must differ.
        do DownlinkPrefix = RandomNumberGenerator.GetBytes(4);
        while (DownlinkPrefix.AsSpan().SequenceEqual(UplinkPrefix));
        DownlinkChannels = legacyStream ? 1 : 2;
        Encoder = new PrivateVoiceOpusCodec(DownlinkChannels);
        Decoder = new PrivateVoiceOpusCodec(1);
    }

    private readonly TcpClient client;
    public string DeviceId { get; }
    public int Slot { get; }
    public bool LegacyStream { get; }
    public long ExpiresUnix { get; }
    public byte[] Handle { get; }
    public string Key => Convert.ToHexString(Handle);
    public byte[] MediaKey { get; }
    public byte[] UplinkPrefix { get; }
    public byte[] DownlinkPrefix { get; }
    public int DownlinkChannels { get; }
    public PrivateVoiceOpusCodec Encoder { get; }
    public PrivateVoiceOpusCodec Decoder { get; }
    public ReplayWindow Replay { get; } = new();
    public Queue<short[]> Queue { get; } = new();
    public Channel<byte[]> Outbox { get; } = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.DropWrite, SingleReader = true });
    public SemaphoreSlim ControlWriteLock { get; } = new(1, 1);
    public CancellationTokenSource Closing { get; } = new();
    public SslStream? Stream { get; set; }
    public volatile bool Ready;
    public volatile IPEndPoint? Endpoint;
    public (bool Active, long? Expires) LastMute { get; set; }
    public ulong DownlinkSequence;
    public long UplinkFrames;
    private int closed;

    public bool CanReceive => Ready && closed == 0 && (LegacyStream || Endpoint is not null);

    public void Close()
    {
        if (Interlocked.Exchange(ref closed, 1) != 0) return;
        Ready = false;
        Outbox.Writer.TryComplete();
        try { Closing.Cancel(); } catch (ObjectDisposedException) { }
        client.Dispose();
    }
}

/// <summary>Sliding 64-sequence replay window; sequence 0 is never valid.</summary>
internal sealed class ReplayWindow
{
    private readonly object sync = new();
    private ulong highest;
    private ulong seen;

    public bool TryAccept(ulong sequence)
    {
        lock (sync)
        {
            if (sequence == 0) return false;
            if (sequence > highest)
            {
                var shift = sequence - highest;
                seen = highest == 0 || shift >= 64 ? 1UL : (seen << (int)shift) | 1UL;
                highest = sequence;
                return true;
            }
            var offset = highest - sequence;
            if (offset >= 64 || (seen & (1UL << (int)offset)) != 0) return false;
            seen |= 1UL << (int)offset;
            return true;
        }
    }
}
