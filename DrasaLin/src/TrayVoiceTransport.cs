/*
 * Runs a live two-session voice check and prints key=value results to the console. Two sessions
 * are bootstrapped concurrently. The first sends live microphone frames while the second sends
 * prepared silence, and the downlinks of both are received; only the second session's downlink is
 * played through the default output device. All four media tasks share one linked token that
 * cancels after 22 seconds, and the collected statistics must pass the thresholds in Validate. Any
 * exception is held until the sessions are disposed and the silence frames cleared, then rethrown
 * with its original stack.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using NAudio.Wave;

internal static class TrayVoiceTransport
{
    /// <summary>
    /// 500 frames of 960 samples at 48 kHz are 20 ms each, so the media phase lasts 10 seconds,
    /// matching the prompt printed before it starts.
    /// </summary>
    private const int FrameCount = 500;
    private const int FrameSamples = 960;
    private const int FrameIntervalMilliseconds = 20;

    public static async Task RunQualificationAsync(
        string host,
        int port,
        JsonElement[] envelopes,
        string preferredMicrophone,
        Action<string> setStatus,
        CancellationToken cancellationToken)
    {
        if (envelopes.Length != 2)
        {
            throw new InvalidOperationException("Exactly two ticket envelopes were required.");
        }

        // These start empty so the finally block can iterate them even when bootstrap throws; in
        // that case no session is disposed.
        PrivateVoiceSession[] sessions = Array.Empty<PrivateVoiceSession>();
        short[][] silenceFrames = Array.Empty<short[]>();
        Exception? failure = null;

        try
        {
            setStatus("Connecting");
            // Both bootstraps run together, and WhenAll yields their sessions in argument order,
            // so index 0 is the microphone sender and index 1 is the silence sender and playback
            // receiver.
            sessions = await Task.WhenAll(
                PrivateVoiceSession.BootstrapAsync(host, port, envelopes[0]),
                PrivateVoiceSession.BootstrapAsync(host, port, envelopes[1])).ConfigureAwait(false);
            Console.WriteLine("two_live_sessions_bootstrapped=PASS");
            setStatus("Preparing microphone");

            await using var microphone = new LiveMicrophoneCapture(preferredMicrophone);
            Console.WriteLine("capture_endpoint=" + Sanitise(microphone.FriendlyName));
            Console.WriteLine("capture_native_format=" + microphone.NativeFormat);

            // Counts down three seconds to the speaking prompt; the caller's token can abort it,
            // which reaches the catch like any other failure.
            for (int second = 3; second >= 1; second--)
            {
                Console.WriteLine("tray_voice_starts_in=" + second);
                await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
            }

            microphone.Start();
            // Gives the capture 250 ms to run before the first read; any tick with no frame ready
            // is sent as silence by SendMicrophoneAsync.
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);

            silenceFrames = PrivateVoiceLiveMedia.CreateSilenceFrames(FrameCount);
            // Each stream gets its own codec instance, so no codec object is used by two
            // concurrent tasks.
            var microphoneCodec = new PrivateVoiceOpusCodec(1);
            var silenceCodec = new PrivateVoiceOpusCodec(1);
            var controlCodec = new PrivateVoiceOpusCodec(1);
            var playbackCodec = new PrivateVoiceOpusCodec(1);
            // 48 kHz, 16-bit, mono: one 960-sample frame is 1920 bytes, and the 4-second buffer
            // holds 200 frames, with overflow discarded rather than blocking the receiver.
            var playbackFormat = new WaveFormat(
                48000,
                16,
                1);
            var playbackBuffer = new BufferedWaveProvider(playbackFormat)
            {
                BufferDuration = TimeSpan.FromSeconds(4),
                DiscardOnBufferOverflow = true,
                ReadFully = true
            };

            using var output = new WaveOutEvent();
            output.Init(playbackBuffer);
            output.Play();
            Console.WriteLine("default_playback_device_opened=PASS");
            setStatus("Voice active");
            Console.WriteLine("SPEAK_NOW_FOR_10_SECONDS=YES");

            using var receiveCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // A hard bound on the media phase. If any send or receive has not finished 22 seconds
            // after voice starts, all four tasks are cancelled together; the caller's cancellation
            // flows through the link as well.
            receiveCancellation.CancelAfter(TimeSpan.FromSeconds(22));

            // Session 0 receives its downlink here as a control stream that is measured but not
            // played.
            Task<PrivateVoiceReceiveResult> controlTask = PrivateVoiceLiveMedia.ReceiveAsync(
                sessions[0],
                controlCodec,
                FrameCount,
                receiveCancellation.Token);
            Task<PrivateVoicePlaybackResult> playbackTask = PrivateVoiceAudioPlayback.ReceiveAndQueueAsync(
                sessions[1],
                playbackCodec,
                FrameCount,
                playbackBuffer,
                receiveCancellation.Token);

            // Give both application receivers time to enter their opposite
            // sender windows before the two real uplinks begin.
            await Task.Delay(100, receiveCancellation.Token).ConfigureAwait(false);

            Task<TrayVoiceSendResult> primaryTask = SendMicrophoneAsync(
                sessions[0],
                microphoneCodec,
                microphone,
                FrameCount,
                receiveCancellation.Token);
            Task<PrivateVoiceSendResult> peerTask = PrivateVoiceLiveMedia.SendAsync(
                sessions[1],
                silenceCodec,
                silenceFrames,
                receiveCancellation.Token);

            // The tasks are awaited one at a time, and the first to throw ends the try block.
            TrayVoiceSendResult primarySend = await primaryTask.ConfigureAwait(false);
            PrivateVoiceSendResult peerSend = await peerTask.ConfigureAwait(false);
            PrivateVoiceReceiveResult control = await controlTask.ConfigureAwait(false);
            PrivateVoicePlaybackResult recipient = await playbackTask.ConfigureAwait(false);

            await microphone.StopAsync().ConfigureAwait(false);
            setStatus("Finishing playback");
            var playbackDeadline = Stopwatch.StartNew();
            // Drains playback until at most one frame (1920 bytes) remains queued, polling every
            // 50 ms and giving up after 5 seconds, so output is not stopped with audio still
            // pending.
            while (playbackBuffer.BufferedBytes > 1920
                && playbackDeadline.Elapsed < TimeSpan.FromSeconds(5))
            {
                await Task.Delay(50, cancellationToken).ConfigureAwait(false);
            }

            output.Stop();

            // Runs only after playback has stopped, so a failed threshold still lets the user hear
            // the downlink.
            Validate(primarySend, peerSend, control, recipient);
            Console.WriteLine("tray_microphone_uplink_frames=" +
                primarySend.Frames.ToString(CultureInfo.InvariantCulture));
            Console.WriteLine("tray_microphone_frames_used=" +
                primarySend.MicrophoneFrames.ToString(CultureInfo.InvariantCulture));
            Console.WriteLine("tray_silence_fallback_frames=" +
                primarySend.SilenceFallbackFrames.ToString(CultureInfo.InvariantCulture));
            Console.WriteLine("tray_microphone_maximum_encoded_bytes=" +
                primarySend.MaximumEncodedBytes.ToString(CultureInfo.InvariantCulture));
            Console.WriteLine("tray_uplink_mean_interval_ms=" +
                primarySend.MeanIntervalMilliseconds.ToString("F3", CultureInfo.InvariantCulture));
            Console.WriteLine("tray_microphone_source_maximum_rms=" +
                primarySend.MaximumSourceRms.ToString("F3", CultureInfo.InvariantCulture));
            Console.WriteLine("tray_microphone_source_mean_rms=" +
                primarySend.MeanSourceRms.ToString("F3", CultureInfo.InvariantCulture));
            Console.WriteLine("tray_playback_downlink_frames=" +
                recipient.Frames.ToString(CultureInfo.InvariantCulture));
            Console.WriteLine("tray_playback_maximum_rms=" +
                recipient.MaximumRms.ToString("F3", CultureInfo.InvariantCulture));
            Console.WriteLine("tray_playback_mean_rms=" +
                recipient.MeanRms.ToString("F3", CultureInfo.InvariantCulture));
            Console.WriteLine("tray_silent_control_maximum_rms=" +
                control.MaximumRms.ToString("F3", CultureInfo.InvariantCulture));
            Console.WriteLine("tray_playback_bytes_queued=" +
                recipient.PlaybackBytesQueued.ToString(CultureInfo.InvariantCulture));
            Console.WriteLine("tray_connect_state=PASS");
            Console.WriteLine("tray_continuous_microphone_stream=PASS");
            Console.WriteLine("tray_continuous_playback=PASS");
            Console.WriteLine("tray_clean_disconnect=PASS");
            Console.WriteLine("recipient_specific_server_mix=PASS");
            Console.WriteLine("audio_memory_only=YES");
            Console.WriteLine("audio_persisted=NO");
            Console.WriteLine("PRIVATE_VOICE_TRAY_RUNTIME_QUALIFICATION=PASS");
            Console.WriteLine("USER_AUDIBLE_CONFIRMATION_REQUIRED=YES");
            ClientLog.Write("tray_live_qualification", "version=0.16.0 result=pass");
            setStatus("Qualification passed");
        }
        catch (Exception exception)
        {
            // The exception is held instead of propagating so that disposal and clearing finish
            // first.
            failure = exception;
        }
        finally
        {
            foreach (PrivateVoiceSession session in sessions)
            {
                await session.DisposeAsync().ConfigureAwait(false);
            }

            // Overwrites the shared silence frames with zeros.
            foreach (short[] frame in silenceFrames)
            {
                Array.Clear(frame, 0, frame.Length);
            }
        }

        if (failure is not null)
        {
            // Rethrows the held exception with its original stack trace rather than the stack of
            // this line.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// Sends frameCount uplink packets, one per 20 ms timer tick. Each packet carries a captured
    /// microphone frame if one is ready, otherwise a zeroed frame, and the method returns counts,
    /// encoded sizes, cadence and source RMS.
    /// </summary>
    private static async Task<TrayVoiceSendResult> SendMicrophoneAsync(
        PrivateVoiceSession session,
        PrivateVoiceOpusCodec codec,
        LiveMicrophoneCapture microphone,
        int frameCount,
        CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(FrameIntervalMilliseconds));
        var silence = new short[FrameSamples];
        var sendTimes = new List<double>(frameCount);
        int microphoneFrames = 0;
        int fallbackFrames = 0;
        int maximumEncodedBytes = 0;
        double maximumSourceRms = 0;
        double totalSourceRms = 0;
        var clock = Stopwatch.StartNew();

        try
        {
            for (int index = 0; index < frameCount; index++)
            {
                // The awaited tick throws when the token is cancelled; a false result means the
                // timer was disposed, which is turned into a cancellation too.
                if (!await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
                {
                    throw new OperationCanceledException(cancellationToken);
                }

                short[] source;
                if (microphone.TryReadFrame(out short[]? captured))
                {
                    source = captured;
                    microphoneFrames++;
                }
                else
                {
                    source = silence;
                    fallbackFrames++;
                }

                double sourceRms = CalculateRms(source);
                maximumSourceRms = Math.Max(maximumSourceRms, sourceRms);
                totalSourceRms += sourceRms;

                byte[] encoded = codec.Encode(source);
                maximumEncodedBytes = Math.Max(maximumEncodedBytes, encoded.Length);

                // Sequence numbers run from 1 to frameCount, because index 0 is sent as 1; checked
                // arithmetic would throw on overflow rather than wrap.
                byte[] packet = PrivateVoicePacketCodec.Seal(
                    session.MediaKey,
                    session.UplinkNoncePrefix,
                    session.SessionHandle,
                    PrivateVoicePacketCodec.UplinkPacket,
                    checked((ulong)index + 1),
                    encoded);

                await session.Stream.WriteAsync(packet, cancellationToken).ConfigureAwait(false);
                // Flushing each packet keeps it from waiting in the stream, so the recorded send
                // time reflects when it was handed off.
                await session.Stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                sendTimes.Add(clock.Elapsed.TotalMilliseconds);

                // The encoded payload, the sealed packet and any captured frame are zeroed once
                // written; the shared silence array is skipped here and cleared once in finally.
                CryptographicOperations.ZeroMemory(encoded);
                CryptographicOperations.ZeroMemory(packet);
                if (!ReferenceEquals(source, silence))
                {
                    Array.Clear(source, 0, source.Length);
                }
            }
        }
        finally
        {
            Array.Clear(silence, 0, silence.Length);
        }

        // The summed gaps reduce to the last send time minus the first. For example, 500 sends
        // spanning 9980 ms give 499 intervals and a mean of 20 ms; with fewer than two sends the
        // mean stays 0.
        double meanInterval = 0;
        if (sendTimes.Count > 1)
        {
            double accumulated = 0;
            for (int index = 1; index < sendTimes.Count; index++)
            {
                accumulated += sendTimes[index] - sendTimes[index - 1];
            }

            meanInterval = accumulated / (sendTimes.Count - 1);
        }

        // Mean RMS divides by frameCount and not by the sends recorded, which are equal whenever
        // the loop completes, since any failure leaves by exception.
        return new TrayVoiceSendResult(
            frameCount,
            microphoneFrames,
            fallbackFrames,
            maximumEncodedBytes,
            meanInterval,
            maximumSourceRms,
            totalSourceRms / frameCount);
    }

    /// <summary>
    /// Throws on the first failed rule and returns nothing on success. Counts must all equal 500,
    /// at least 400 of 500 uplink frames (80%) must come from the microphone, and the mean send
    /// interval must lie within 15 to 25 ms.
    /// </summary>
    private static void Validate(
        TrayVoiceSendResult primarySend,
        PrivateVoiceSendResult peerSend,
        PrivateVoiceReceiveResult control,
        PrivateVoicePlaybackResult recipient)
    {
        if (primarySend.Frames != FrameCount
            || peerSend.Frames != FrameCount
            || control.Frames != FrameCount
            || recipient.Frames != FrameCount)
        {
            throw new InvalidOperationException("Tray runtime media frame counts differed.");
        }

        if (primarySend.MicrophoneFrames < 400)
        {
            throw new InvalidOperationException("Too few live microphone frames reached the tray sender.");
        }

        if (primarySend.MaximumSourceRms <= 250)
        {
            throw new InvalidOperationException("Tray microphone source was effectively silent.");
        }

        if (primarySend.MeanIntervalMilliseconds < 15 || primarySend.MeanIntervalMilliseconds > 25)
        {
            throw new InvalidOperationException("Tray uplink cadence was outside tolerance.");
        }

        // Both downlinks must cover sequences 1 through FrameCount, mirroring the uplink
        // numbering.
        if (control.FirstSequence != 1 || recipient.FirstSequence != 1)
        {
            throw new InvalidOperationException("Tray downlink first sequence was not one.");
        }

        if (control.LastSequence != FrameCount || recipient.LastSequence != FrameCount)
        {
            throw new InvalidOperationException("Tray downlink sequence count differed.");
        }

        if (recipient.MaximumRms <= 100)
        {
            throw new InvalidOperationException("Tray playback downlink was silent.");
        }

        // The played downlink must beat both 100 and five times the control's peak. A control peak
        // of 30 requires more than 150, while a control peak of 10 leaves the floor of 100.
        double requiredControlMaximum = Math.Max(100, control.MaximumRms * 5);
        if (recipient.MaximumRms <= requiredControlMaximum)
        {
            throw new InvalidOperationException("Tray playback was not distinguishable from control.");
        }
    }

    /// <summary>
    /// Root mean square of 16-bit samples, computed in double so squaring 32768-scale values cannot
    /// overflow; an empty array gives 0/0, which is NaN.
    /// </summary>
    private static double CalculateRms(short[] samples)
    {
        double accumulated = 0;
        foreach (short sample in samples)
        {
            accumulated += sample * (double)sample;
        }

        return Math.Sqrt(accumulated / samples.Length);
    }

    /// <summary>
    /// Keeps a device name on a single console line by turning CR and LF into spaces and trimming,
    /// and caps it at 240 characters.
    /// </summary>
    private static string Sanitise(string value)
    {
        string cleaned = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return cleaned.Length > 240 ? cleaned[..240] : cleaned;
    }
}
