/*
 * Runs a six-second live audio round trip over a local UDP socket and reports pass or fail as
 * key=value lines on the console. Microphone frames are Opus-encoded and sent as sealed uplink
 * packets through the transport to an in-process echo server. That server opens each packet,
 * checks its sequence, reseals it as a downlink and sends it back. A receive loop feeds the
 * downlinks into a bounded channel, and a playout loop reorders them in a small jitter buffer,
 * decodes them and queues the PCM to the default output device. All four tasks share one token
 * that cancels after 20 seconds, and the counts and levels they return decide the verdict.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Channels;
using NAudio.Wave;

internal static class PrivateVoiceUdpAudioLoopbackSelfTest
{
    /// <summary>
    /// 960 samples at 48 kHz is 20 ms, matching FrameIntervalMilliseconds; FrameBytes is therefore
    /// 1920 bytes of 16-bit mono PCM.
    /// </summary>
    private const int FrameSamples = 960;
    private const int FrameBytes = FrameSamples * sizeof(short);
    private const int FrameIntervalMilliseconds = 20;
    /// <summary>
    /// The product of 300 frames and 20 ms per frame gives the six seconds printed as
    /// udp_audio_test_duration_seconds.
    /// </summary>
    private const int FrameCount = 300; // 6 seconds
    /// <summary>
    /// Playout does not start until this many distinct sequences are pending, which gives about 60
    /// ms of headroom for late or reordered datagrams.
    /// </summary>
    private const int JitterBufferFrames = 3;

    /// <summary>
    /// Returns 0 on pass and 1 on any exception; the failure details go to standard error, with the
    /// message flattened to one line and capped at 300 characters.
    /// </summary>
    public static int Run()
    {
        try
        {
            return RunCoreAsync().GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("PRIVATE_VOICE_UDP_AUDIO_LOOPBACK_SELF_TEST=FAIL");
            Console.Error.WriteLine("failure_type=" + exception.GetType().Name);
            Console.Error.WriteLine("failure_message=" + Sanitise(exception.Message));
            Console.Error.Flush();
            return 1;
        }
    }

    private static async Task<int> RunCoreAsync()
    {
        ClientSettings settings = SettingsStore.Load();
        // The key, both nonce prefixes and the session handle are generated fresh for each run.
        // The same arrays go to both the transport and the echo server, so each side can open what
        // the other seals.
        byte[] mediaKey = RandomNumberGenerator.GetBytes(32);
        byte[] uplinkNoncePrefix = RandomNumberGenerator.GetBytes(4);
        byte[] downlinkNoncePrefix = RandomNumberGenerator.GetBytes(4);
        byte[] sessionHandle = RandomNumberGenerator.GetBytes(16);
        try
        {
        using UdpClient server = new(AddressFamily.InterNetwork);
        // Port 0 lets the operating system pick a free loopback port, and the transport is then
        // pointed at whichever port was chosen.
        server.Client.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        IPEndPoint endpoint = (IPEndPoint)(server.Client.LocalEndPoint ?? throw new InvalidOperationException("UDP loopback endpoint was absent."));
        await using PrivateVoiceUdpDatagramTransport transport = new(mediaKey, uplinkNoncePrefix, downlinkNoncePrefix, sessionHandle, "127.0.0.1", endpoint.Port);
        await using LiveMicrophoneCapture microphone = new(settings.PreferredMicrophone);

        WaveFormat playbackFormat = new(48000, 16, 1);
        // ReadFully keeps the output device fed with silence when the buffer runs dry, so playback
        // can start before any audio has arrived.
        BufferedWaveProvider playbackBuffer = new(playbackFormat)
        {
            BufferDuration = TimeSpan.FromSeconds(3),
            DiscardOnBufferOverflow = false,
            ReadFully = true
        };
        using WaveOutEvent playback = new();
        playback.Init(playbackBuffer);

        WriteLive("client_version=0.16.0");
        WriteLive("capture_endpoint=" + microphone.FriendlyName.Replace('\r', ' ').Replace('\n', ' '));
        WriteLive("capture_native_format=" + microphone.NativeFormat?.ToString());
        WriteLive("playback_device=WINDOWS_DEFAULT");
        WriteLive("udp_audio_test_duration_seconds=6");
        for (int second = 3; second >= 1; second--)
        {
            WriteLive("udp_audio_starts_in=" + second);
            await Task.Delay(1000);
        }

        microphone.Start();
        playback.Play();
        // Capture and playback are started, then given half a second before the user is prompted
        // to speak.
        await Task.Delay(500);
        WriteLive("MICROPHONE_ACTIVE=YES");
        WriteLive("SPEAK_NOW_FOR_6_SECONDS=YES");

        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(20));
        // With Wait mode and a capacity of 64, a slow playout loop holds back the receive loop
        // instead of losing datagrams. The single-writer and single-reader options match the one
        // receive task and the one playout task.
        Channel<PrivateVoiceUdpDatagramResult> downlinks = Channel.CreateBounded<PrivateVoiceUdpDatagramResult>(
            new BoundedChannelOptions(64)
            {
                SingleWriter = true,
                SingleReader = true,
                FullMode = BoundedChannelFullMode.Wait
            });

        // The echo, receive and playout tasks run concurrently while sending proceeds on this
        // flow. Their results are awaited only after all 300 frames have been sent.
        Task<int> echoTask = EchoServerAsync(server, mediaKey, uplinkNoncePrefix, downlinkNoncePrefix, sessionHandle, timeout.Token);
        Task<int> receiveTask = ReceiveDatagramsAsync(transport, downlinks.Writer, timeout.Token);
        PrivateVoiceOpusCodec encoder = new(1);
        PrivateVoiceOpusCodec decoder = new(1);
        Task<PrivateVoiceUdpAudioPlaybackMetrics> playbackTask = PlayDownlinksAsync(downlinks.Reader, decoder, playbackBuffer, timeout.Token);
        PrivateVoiceUdpAudioSendMetrics send = await SendMicrophoneAsync(transport, encoder, microphone, timeout.Token);
        int echoed = await echoTask;
        int received = await receiveTask;
        PrivateVoiceUdpAudioPlaybackMetrics played = await playbackTask;
        await microphone.StopAsync();
        Stopwatch drainClock = Stopwatch.StartNew();
        // Lets queued audio play out until at most one frame remains. It gives up after 2 s so
        // that a stalled output device cannot hang the test.
        while (playbackBuffer.BufferedBytes > FrameBytes && drainClock.Elapsed < TimeSpan.FromSeconds(2))
        {
            await Task.Delay(50);
        }
        playback.Stop();

        // Every stage must have handled exactly 300 frames, so a single drop at any point fails
        // the run.
        if (send.Frames != FrameCount || echoed != FrameCount || received != FrameCount || played.Frames != FrameCount)
        {
            throw new InvalidOperationException("UDP audio frame counts differed.");
        }
        // 240 is 80% of the 300 frames; any remainder was sent as silence fallback.
        if (send.MicrophoneFrames < 240)
        {
            throw new InvalidOperationException("Too few microphone frames were captured.");
        }
        // RMS is measured on 16-bit samples, and the loudest frame must exceed 200 on both the
        // source side and the playback side.
        if (send.MaximumSourceRms <= 200)
        {
            throw new InvalidOperationException("Microphone input was effectively silent.");
        }
        // The mean gap between successive sends must lie within 20 ± 4 ms.
        if (send.MeanIntervalMilliseconds < 16 || send.MeanIntervalMilliseconds > 24)
        {
            throw new InvalidOperationException("UDP microphone cadence was outside tolerance.");
        }
        if (played.ConcealedFrames > 1)
        {
            throw new InvalidOperationException("Local UDP loopback concealed more than one frame.");
        }
        if (played.MaximumRms <= 200)
        {
            throw new InvalidOperationException("UDP playback was effectively silent.");
        }

        WriteLive("udp_audio_microphone_frames=" + send.MicrophoneFrames);
        WriteLive("udp_audio_silence_fallback_frames=" + send.SilenceFallbackFrames);
        WriteLive("udp_audio_maximum_encoded_bytes=" + send.MaximumEncodedBytes);
        WriteLive("udp_audio_uplink_mean_interval_ms=" + send.MeanIntervalMilliseconds.ToString("F3", CultureInfo.InvariantCulture));
        WriteLive("udp_audio_microphone_maximum_rms=" + send.MaximumSourceRms.ToString("F3", CultureInfo.InvariantCulture));
        WriteLive("udp_audio_microphone_mean_rms=" + send.MeanSourceRms.ToString("F3", CultureInfo.InvariantCulture));
        WriteLive("udp_audio_server_echoed_frames=" + echoed);
        WriteLive("udp_audio_network_datagrams=" + played.NetworkDatagrams);
        WriteLive("udp_audio_concealed_frames=" + played.ConcealedFrames);
        WriteLive("udp_audio_maximum_buffered_frames=" + played.MaximumBufferedFrames);
        WriteLive("udp_audio_playback_maximum_rms=" + played.MaximumRms.ToString("F3", CultureInfo.InvariantCulture));
        WriteLive("udp_audio_playback_mean_rms=" + played.MeanRms.ToString("F3", CultureInfo.InvariantCulture));
        WriteLive("udp_audio_playback_bytes_queued=" + played.PlaybackBytesQueued);
        WriteLive("udp_audio_jitter_buffer_frames=" + JitterBufferFrames);
        WriteLive("udp_audio_loopback_scope=WINDOWS_LOCAL_ONLY");
        WriteLive("external_network_connection_attempted=NO");
        WriteLive("audio_memory_only=YES");
        WriteLive("audio_persisted=NO");
        WriteLive("PRIVATE_VOICE_UDP_AUDIO_LOOPBACK_SELF_TEST=PASS");
        WriteLive("USER_AUDIBLE_CONFIRMATION_REQUIRED=YES");
        return 0;
        }
        finally
        {
            // Zeroing happens in finally, so the key material is cleared on both pass and failure.
            CryptographicOperations.ZeroMemory(mediaKey);
            CryptographicOperations.ZeroMemory(uplinkNoncePrefix);
            CryptographicOperations.ZeroMemory(downlinkNoncePrefix);
            CryptographicOperations.ZeroMemory(sessionHandle);
        }
    }

    /// <summary>
    /// Plays the server side. It accepts only full-size packets, requires sequences 1, 2, 3… in
    /// strict order, and reseals each payload for the downlink. It returns after 300 echoes or
    /// throws on the first mismatch or on cancellation.
    /// </summary>
    private static async Task<int> EchoServerAsync(UdpClient server, byte[] mediaKey, byte[] uplinkNoncePrefix, byte[] downlinkNoncePrefix, byte[] sessionHandle, CancellationToken cancellationToken)
    {
        int echoed = 0;
        while (echoed < FrameCount)
        {
            UdpReceiveResult received = await server.ReceiveAsync(cancellationToken);
            // Datagrams of the wrong size are wiped and skipped without being counted, so they
            // cannot advance the expected sequence.
            if (received.Buffer.Length != PrivateVoicePacketCodec.PacketBytes)
            {
                CryptographicOperations.ZeroMemory(received.Buffer);
                continue;
            }
            (ulong sequence, byte[] encoded) = PrivateVoicePacketCodec.Open(mediaKey, uplinkNoncePrefix, sessionHandle, PrivateVoicePacketCodec.UplinkPacket, received.Buffer);
            CryptographicOperations.ZeroMemory(received.Buffer);
            // Any reorder, duplicate or gap throws, because the next accepted sequence must be
            // exactly one more than the echo count.
            if (sequence != checked((ulong)echoed + 1))
            {
                CryptographicOperations.ZeroMemory(encoded);
                throw new InvalidOperationException("Local UDP uplink sequence differed.");
            }
            // The payload is resealed with the downlink prefix and packet type but keeps the
            // uplink sequence, so playout can match each frame to its send order.
            byte[] downlink = PrivateVoicePacketCodec.Seal(mediaKey, downlinkNoncePrefix, sessionHandle, PrivateVoicePacketCodec.DownlinkPacket, sequence, encoded);
            try
            {
                // Replies go to whichever endpoint sent the uplink, which is the transport's local
                // socket.
                int sent = await server.SendAsync(downlink, downlink.Length, received.RemoteEndPoint);
                if (sent != PrivateVoicePacketCodec.PacketBytes)
                {
                    throw new InvalidOperationException("Local UDP downlink length differed.");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(encoded);
                CryptographicOperations.ZeroMemory(downlink);
            }
            echoed++;
        }
        return echoed;
    }

    /// <summary>
    /// Moves exactly 300 downlink results into the channel. Completing the writer with the
    /// exception on failure ends the playout loop's pending read instead of leaving it waiting
    /// until the timeout.
    /// </summary>
    private static async Task<int> ReceiveDatagramsAsync(PrivateVoiceUdpDatagramTransport transport, ChannelWriter<PrivateVoiceUdpDatagramResult> writer, CancellationToken cancellationToken)
    {
        int received = 0;
        try
        {
            while (received < FrameCount)
            {
                PrivateVoiceUdpDatagramResult result = await transport.ReceiveDownlinkAsync(cancellationToken);
                await writer.WriteAsync(result, cancellationToken);
                received++;
            }
            writer.TryComplete();
            return received;
        }
        catch (Exception completionException)
        {
            writer.TryComplete(completionException);
            throw;
        }
    }

    private static async Task<PrivateVoiceUdpAudioSendMetrics> SendMicrophoneAsync(PrivateVoiceUdpDatagramTransport transport, PrivateVoiceOpusCodec encoder, LiveMicrophoneCapture microphone, CancellationToken cancellationToken)
    {
        // A single zero-filled frame is reused whenever the microphone has nothing ready, so the
        // sequence numbering stays continuous.
        short[] silence = new short[FrameSamples];
        List<double> sendTimes = new(FrameCount);
        int microphoneFrames = 0, fallbackFrames = 0, maximumEncodedBytes = 0;
        double maximumSourceRms = 0, totalSourceRms = 0;
        Stopwatch clock = Stopwatch.StartNew();
        try
        {
            for (int index = 0; index < FrameCount; index++)
            {
                // Each target time is measured from the start rather than from the previous send,
                // so lateness does not accumulate. For example, frame 10 targets 200 ms; if the
                // clock already reads 205 ms, the frame is sent at once.
                TimeSpan delay = TimeSpan.FromMilliseconds(index * FrameIntervalMilliseconds) - clock.Elapsed;
                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay, cancellationToken);
                }
                bool producedMicrophone = microphone.TryReadFrame(out short[]? live);
                short[] source = producedMicrophone ? live! : silence;
                if (producedMicrophone)
                {
                    microphoneFrames++;
                }
                else
                {
                    fallbackFrames++;
                }
                double sourceRms = CalculateRms(source);
                maximumSourceRms = Math.Max(maximumSourceRms, sourceRms);
                totalSourceRms += sourceRms;
                byte[] encoded = encoder.Encode(source);
                try
                {
                    maximumEncodedBytes = Math.Max(maximumEncodedBytes, encoded.Length);
                    await transport.SendUplinkAsync(checked((ulong)index + 1), encoded, cancellationToken);
                    sendTimes.Add(clock.Elapsed.TotalMilliseconds);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(encoded);
                    // Live buffers are cleared after each use, while the shared silence frame is
                    // cleared once in the outer finally.
                    if (!ReferenceEquals(source, silence))
                    {
                        Array.Clear(source);
                    }
                }
            }
        }
        finally
        {
            Array.Clear(silence);
        }
        // The gaps telescope, so the mean equals (last − first) / (count − 1). For example, a
        // first send at 0.4 ms and a last at 5980.4 ms give 5980 / 299 = 20.0 ms.
        double mean = 0;
        if (sendTimes.Count > 1)
        {
            double total = 0;
            for (int i = 1; i < sendTimes.Count; i++)
            {
                total += sendTimes[i] - sendTimes[i - 1];
            }
            mean = total / (sendTimes.Count - 1);
        }
        // Dividing by FrameCount is exact here, because the loop either runs all 300 frames or
        // throws.
        return new PrivateVoiceUdpAudioSendMetrics(
            FrameCount,
            microphoneFrames,
            fallbackFrames,
            maximumEncodedBytes,
            mean,
            maximumSourceRms,
            totalSourceRms / FrameCount);
    }

    /// <summary>
    /// Prefills the jitter buffer and then plays one frame every 20 ms on its own clock, choosing
    /// frames by sequence number. A missing sequence gets a short grace read and is then replaced
    /// with silence.
    /// </summary>
    private static async Task<PrivateVoiceUdpAudioPlaybackMetrics> PlayDownlinksAsync(
        ChannelReader<PrivateVoiceUdpDatagramResult> reader,
        PrivateVoiceOpusCodec decoder,
        BufferedWaveProvider playbackBuffer,
        CancellationToken cancellationToken)
    {
        // Keyed by sequence, so early arrivals wait here until their turn.
        SortedDictionary<ulong, byte[]> pending = new();
        int networkDatagrams = 0;
        int concealedFrames = 0;
        int maximumBufferedFrames = 0;
        int playbackBytesQueued = 0;
        double maximumRms = 0;
        double totalRms = 0;
        try
        {
            // A duplicate replaces its earlier entry instead of adding one, so the prefill
            // continues until three distinct sequences are held.
            while (pending.Count < JitterBufferFrames)
            {
                PrivateVoiceUdpDatagramResult first = await reader.ReadAsync(cancellationToken);
                AddPending(pending, first);
                networkDatagrams++;
            }
            maximumBufferedFrames = pending.Count;

            Stopwatch playoutClock = Stopwatch.StartNew();
            for (int frameIndex = 0; frameIndex < FrameCount; frameIndex++)
            {
                TimeSpan delay = TimeSpan.FromMilliseconds(frameIndex * FrameIntervalMilliseconds) - playoutClock.Elapsed;
                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay, cancellationToken);
                }
                // Drains everything already in the channel without waiting, so newly arrived
                // frames are available for this tick.
                while (reader.TryRead(out PrivateVoiceUdpDatagramResult additional))
                {
                    AddPending(pending, additional);
                    networkDatagrams++;
                }
                maximumBufferedFrames = Math.Max(maximumBufferedFrames, pending.Count);

                // Frame index 0 plays sequence 1, matching the sender's numbering.
                ulong sequence = checked((ulong)frameIndex + 1);
                short[] output;
                if (pending.Remove(sequence, out byte[]? encoded))
                {
                    try
                    {
                        output = decoder.Decode(encoded);
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(encoded);
                    }
                }
                else
                {
                    using CancellationTokenSource lateWait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // A missing frame gets one extra read with up to 8 ms of grace. The when
                    // filter swallows only that grace timeout, so the shared 20-second
                    // cancellation still propagates.
                    lateWait.CancelAfter(8);
                    try
                    {
                        PrivateVoiceUdpDatagramResult additional = await reader.ReadAsync(lateWait.Token);
                        AddPending(pending, additional);
                        networkDatagrams++;
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                    }
                    if (pending.Remove(sequence, out encoded))
                    {
                        try
                        {
                            output = decoder.Decode(encoded);
                        }
                        finally
                        {
                            CryptographicOperations.ZeroMemory(encoded);
                        }
                    }
                    else
                    {
                        // Concealment is a zeroed 960-sample frame, which plays as 20 ms of
                        // silence.
                        output = new short[FrameSamples];
                        concealedFrames++;
                    }
                }

                try
                {
                    double rms = CalculateRms(output);
                    maximumRms = Math.Max(maximumRms, rms);
                    totalRms += rms;
                    // BlockCopy copies exactly 1920 bytes, so a decoded frame must hold at least
                    // 960 samples or the copy throws.
                    byte[] playback = new byte[FrameBytes];
                    try
                    {
                        Buffer.BlockCopy(output, 0, playback, 0, playback.Length);
                        playbackBuffer.AddSamples(playback, 0, playback.Length);
                        playbackBytesQueued += playback.Length;
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(playback);
                    }
                }
                finally
                {
                    Array.Clear(output);
                }
            }

            // Leftover datagrams are moved into pending so that the finally block wipes them; they
            // are also counted as network datagrams.
            while (reader.TryRead(out PrivateVoiceUdpDatagramResult remainder))
            {
                AddPending(pending, remainder);
                networkDatagrams++;
            }
        }
        finally
        {
            // Wipes every encoded buffer that was never played, on both success and failure.
            foreach (byte[] stale in pending.Values)
            {
                CryptographicOperations.ZeroMemory(stale);
            }
            pending.Clear();
        }
        return new PrivateVoiceUdpAudioPlaybackMetrics(
            FrameCount,
            networkDatagrams,
            concealedFrames,
            maximumBufferedFrames,
            maximumRms,
            totalRms / FrameCount,
            playbackBytesQueued);
    }

    /// <summary>
    /// Keeps one buffer per sequence; for a duplicate, the older payload is wiped and the newest
    /// one is kept.
    /// </summary>
    private static void AddPending(SortedDictionary<ulong, byte[]> pending, PrivateVoiceUdpDatagramResult result)
    {
        if (pending.Remove(result.Sequence, out byte[]? old))
        {
            CryptographicOperations.ZeroMemory(old);
        }
        pending[result.Sequence] = result.EncodedAudio;
    }

    /// <summary>
    /// Root mean square of the samples. For example, {300, −400} gives sqrt((90000 + 160000) / 2) ≈
    /// 353.6. An empty array yields NaN because of 0/0.
    /// </summary>
    private static double CalculateRms(short[] samples)
    {
        double sum = 0;
        foreach (short value in samples)
        {
            sum += (double)value * value;
        }
        return Math.Sqrt(sum / samples.Length);
    }

    /// <summary>
    /// Flushing after every line lets a watching process see progress, such as the countdown, as it
    /// happens.
    /// </summary>
    private static void WriteLive(string value)
    {
        Console.WriteLine(value);
        Console.Out.Flush();
    }

    private static string Sanitise(string value)
    {
        string trimmed = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return trimmed.Length <= 300 ? trimmed : trimmed[..300];
    }
}
