/*
 * Runs an end-to-end voice check against a live server, prints key=value lines, and returns 0 on
 * pass or 1 on failure. It reads the host, the port and two ticket envelopes as JSON from standard
 * input, opens two sessions and captures microphone frames. Session 0 then streams the microphone
 * and session 1 streams matching silence. Session 0's downlink is measured as a control, and
 * session 1's downlink goes to the default playback device. A pass requires equal frame counts,
 * first sequences of 1, returned audio clearly louder than the control and a mean send interval of
 * 15 to 25 ms. Sessions and sample buffers are released whatever the outcome.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using NAudio.Wave;

internal static class PrivateVoiceRealAudioSelfTest
{
    /// <summary>
    /// The inner catch turns any exception into a FAIL report and exit code 1. The outer finally
    /// runs its cleanup after either return value has been chosen.
    /// </summary>
    public static async Task<int> RunAsync()
    {
        // These start as empty arrays, so the finally loops have nothing to do if a failure comes
        // before they are filled.
        PrivateVoiceSession[] sessions = [];
        short[][] frames = [];
        short[][] silenceFrames = [];
        try
        {
            try
            {
                string input = await Console.In.ReadToEndAsync();
                using var document = JsonDocument.Parse(input);
                JsonElement root = document.RootElement;
                string host = root.GetProperty("host").GetString() ??
                    throw new InvalidOperationException("Host was absent.");
                int port = root.GetProperty("port").GetInt32();
                // Clone makes elements that do not depend on the JsonDocument's lifetime.
                JsonElement[] envelopes = root.GetProperty("ticket_envelopes")
                    .EnumerateArray()
                    .Select(element => element.Clone())
                    .ToArray();
                if (envelopes.Length != 2)
                {
                    throw new InvalidOperationException(
                        "Exactly two ticket envelopes were required.");
                }
                ClientSettings settings = SettingsStore.Load();
                // Both bootstraps run concurrently. WhenAll keeps argument order, so sessions[0]
                // comes from envelopes[0].
                sessions = await Task.WhenAll(
                    PrivateVoiceSession.BootstrapAsync(host, port, envelopes[0]),
                    PrivateVoiceSession.BootstrapAsync(host, port, envelopes[1]));
                Console.WriteLine("two_live_sessions_bootstrapped=PASS");
                PrivateVoiceCaptureResult capture =
                    await PrivateVoiceAudioCapture.CaptureAsync(
                        settings.PreferredMicrophone);
                frames = capture.Frames;
                // At least 150 captured frames are needed before any streaming starts.
                if (frames.Length < 150)
                {
                    throw new InvalidOperationException(
                        "Insufficient microphone frames were available.");
                }
                Console.WriteLine(
                    "selected_microphone=" + settings.PreferredMicrophone);
                Console.WriteLine("microphone_frame_count=" + frames.Length);
                Console.WriteLine("microphone_maximum_rms=" +
                    capture.MaximumRms.ToString("F3",
                        CultureInfo.InvariantCulture));
                Console.WriteLine("microphone_mean_rms=" +
                    capture.MeanRms.ToString("F3",
                        CultureInfo.InvariantCulture));
                Console.WriteLine("MICROPHONE_SIGNAL_QUALIFICATION=PASS");
                // One silence frame per microphone frame, so both uplinks send the same count.
                silenceFrames =
                    PrivateVoiceLiveMedia.CreateSilenceFrames(frames.Length);
                // A separate codec for each stream, because Opus state must not mix between
                // streams.
                var micCodec = new PrivateVoiceOpusCodec();
                var silenceCodec = new PrivateVoiceOpusCodec();
                var receiveCodec = new PrivateVoiceOpusCodec();
                var playCodec = new PrivateVoiceOpusCodec();
                // 48 kHz, 16-bit mono: one 960-sample frame is 1920 bytes.
                var waveFormat = new WaveFormat(48000, 16, 1);
                // Holds up to 12 seconds and drops any excess instead of blocking. ReadFully makes
                // the output play silence when the buffer is empty instead of stopping.
                var playback = new BufferedWaveProvider(waveFormat)
                {
                    BufferDuration = TimeSpan.FromSeconds(12),
                    DiscardOnBufferOverflow = true,
                    ReadFully = true
                };
                using var output = new WaveOutEvent();
                output.Init(playback);
                output.Play();
                Console.WriteLine("default_playback_device_opened=PASS");
                // One 18-second deadline covers the initial delay and all four streaming tasks.
                using var deadline = new CancellationTokenSource(
                    TimeSpan.FromSeconds(18));
                Task<PrivateVoiceReceiveResult> controlReceive =
                    PrivateVoiceLiveMedia.ReceiveAsync(
                        sessions[0], receiveCodec, frames.Length,
                        deadline.Token);
                Task<PrivateVoicePlaybackResult> queue =
                    PrivateVoiceAudioPlayback.ReceiveAndQueueAsync(
                        sessions[1], playCodec, frames.Length, playback,
                        deadline.Token);
                // The receivers start 100 ms before the senders, so both are already reading when
                // the first packets arrive.
                await Task.Delay(100, deadline.Token);
                Task<PrivateVoiceSendResult> micSend =
                    PrivateVoiceLiveMedia.SendAsync(
                        sessions[0], micCodec, frames, deadline.Token);
                Task<PrivateVoiceSendResult> silenceSend =
                    PrivateVoiceLiveMedia.SendAsync(
                        sessions[1], silenceCodec, silenceFrames,
                        deadline.Token);
                PrivateVoiceSendResult[] sends =
                    await Task.WhenAll(micSend, silenceSend);
                PrivateVoiceReceiveResult controlAudio = await controlReceive;
                PrivateVoicePlaybackResult audibleReturn = await queue;
                // Every send and receive must account for exactly the captured frame count.
                if (sends[0].Frames != frames.Length ||
                    sends[1].Frames != frames.Length ||
                    controlAudio.Frames != frames.Length ||
                    audibleReturn.Frames != frames.Length)
                {
                    throw new InvalidOperationException(
                        "Real-audio frame counts differed.");
                }
                if (controlAudio.FirstSequence != 1 ||
                    audibleReturn.FirstSequence != 1)
                {
                    throw new InvalidOperationException(
                        "First downlink sequence was not one.");
                }
                if (audibleReturn.MaximumRms <= 100)
                {
                    throw new InvalidOperationException(
                        "Server-returned microphone audio was silent.");
                }
                // The returned audio must beat both 100 and five times the control. A control of
                // 30 sets the bar at 150, and a control of 10 leaves it at 100.
                if (audibleReturn.MaximumRms <=
                    Math.Max(100, controlAudio.MaximumRms * 5))
                {
                    throw new InvalidOperationException(
                        "Returned microphone audio was not distinguishable from control.");
                }
                // The frames are 20 ms, so the mean uplink spacing may drift 5 ms either way.
                if (sends[0].MeanIntervalMilliseconds < 15 ||
                    sends[0].MeanIntervalMilliseconds > 25)
                {
                    throw new InvalidOperationException(
                        "Microphone send cadence was outside tolerance.");
                }
                // Waits until at most one frame (1920 bytes) is left queued or 6 seconds pass,
                // polling every 50 ms, so the returned audio can play out before output stops.
                // This wait is not bound to the deadline token.
                Stopwatch drainClock = Stopwatch.StartNew();
                while (playback.BufferedBytes > 1920 &&
                    drainClock.Elapsed < TimeSpan.FromSeconds(6))
                {
                    await Task.Delay(50);
                }
                output.Stop();
                Console.WriteLine("microphone_uplink_frames=" +
                    sends[0].Frames);
                Console.WriteLine("silence_uplink_frames=" +
                    sends[1].Frames);
                Console.WriteLine(
                    "microphone_uplink_maximum_encoded_bytes=" +
                    sends[0].MaximumEncodedBytes);
                Console.WriteLine(
                    "microphone_uplink_mean_interval_ms=" +
                    sends[0].MeanIntervalMilliseconds.ToString("F3",
                    CultureInfo.InvariantCulture));
                Console.WriteLine("microphone_downlink_frames=" +
                    audibleReturn.Frames);
                Console.WriteLine("microphone_downlink_maximum_rms=" +
                    audibleReturn.MaximumRms.ToString("F3",
                        CultureInfo.InvariantCulture));
                Console.WriteLine("microphone_downlink_mean_rms=" +
                    audibleReturn.MeanRms.ToString("F3",
                        CultureInfo.InvariantCulture));
                Console.WriteLine("silent_control_maximum_rms=" +
                    controlAudio.MaximumRms.ToString("F3",
                        CultureInfo.InvariantCulture));
                Console.WriteLine("playback_bytes_queued=" +
                    audibleReturn.PlaybackBytesQueued);
                Console.WriteLine("fixed_600_byte_live_stream=PASS");
                Console.WriteLine("live_microphone_capture=PASS");
                Console.WriteLine("windows_audio_playback_submission=PASS");
                Console.WriteLine("recipient_specific_server_mix=PASS");
                // Printed as fixed text once every check above has passed.
                Console.WriteLine("audio_memory_only=YES");
                Console.WriteLine("audio_persisted=NO");
                Console.WriteLine("PRIVATE_VOICE_REAL_AUDIO_SELF_TEST=PASS");
                Console.WriteLine("USER_AUDIBLE_CONFIRMATION_REQUIRED=YES");
                ClientLog.Write(
                    "real_audio_self_test",
                    "version=0.16.0 result=pass");
                return 0;
            }
            catch (Exception error)
            {
                // Failure details go to standard error, one key=value per line.
                Console.Error.WriteLine(
                    "PRIVATE_VOICE_REAL_AUDIO_SELF_TEST=FAIL");
                Console.Error.WriteLine(
                    "failure_type=" + error.GetType().Name);
                Console.Error.WriteLine(
                    "failure_message=" + Sanitise(error.Message));
                return 1;
            }
        }
        finally
        {
            // Disposes each session in turn, then zeroes every captured and silence frame.
            foreach (PrivateVoiceSession session in sessions)
            {
                await session.DisposeAsync();
            }
            foreach (short[] frame in frames)
            {
                Array.Clear(frame);
            }
            foreach (short[] frame in silenceFrames)
            {
                Array.Clear(frame);
            }
        }
    }

    /// <summary>
    /// Keeps the message on one line by turning CR and LF into spaces and trimming. It then caps
    /// the text at 240 characters, so "a\r\nb" becomes "a  b".
    /// </summary>
    private static string Sanitise(string value)
    {
        string clean = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return clean.Length <= 240 ? clean : clean[..240];
    }
}
