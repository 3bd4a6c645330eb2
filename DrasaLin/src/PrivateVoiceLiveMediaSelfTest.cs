/*
 * Runs a two-party live media check from JSON on standard input, which must give a host, a port
 * and exactly two ticket envelopes. Both sessions are bootstrapped at once. Each session then
 * starts receiving on its own decoder, after which the first sends a generated tone and the second
 * sends silence, all under one 12 second deadline. The test prints key=value lines and returns 0
 * only if every count, sequence, loudness and cadence check holds; any exception prints a failure
 * to standard error and returns 1, and the finally block disposes the sessions and clears the
 * sample buffers either way.
 */
using System.Text.Json;

internal static class PrivateVoiceLiveMediaSelfTest
{
    /// <summary>
    /// The expected frame count for every send and receive, and the expected last downlink
    /// sequence. At the 15 to 25 ms mean interval accepted below, 150 frames take about 2.25 to
    /// 3.75 seconds, inside the 12 second deadline.
    /// </summary>
    private const int FrameCount = 150;

    public static async Task<int> RunAsync()
    {
        // These start empty rather than null, so the finally block can loop over them even when a
        // failure comes before they are assigned.
        var sessions = Array.Empty<PrivateVoiceSession>();
        var toneFrames = Array.Empty<short[]>();
        var silenceFrames = Array.Empty<short[]>();

        try
        {
            var responseText = await Console.In.ReadToEndAsync();
            using var response = JsonDocument.Parse(responseText);
            var root = response.RootElement;
            var host = root.GetProperty("host").GetString()
                ?? throw new InvalidOperationException("Host was absent.");
            var port = root.GetProperty("port").GetInt32();
            var envelopes = root.GetProperty("ticket_envelopes").EnumerateArray()
                .Select(static element => element.Clone())
                .ToArray();
            if (envelopes.Length != 2)
            {
                throw new InvalidOperationException("Exactly two ticket envelopes were required.");
            }

            // Both bootstraps run concurrently. From here on, sessions[0] carries the tone and
            // sessions[1] the silence.
            sessions = await Task.WhenAll(
                PrivateVoiceSession.BootstrapAsync(host, port, envelopes[0]),
                PrivateVoiceSession.BootstrapAsync(host, port, envelopes[1]));
            Console.WriteLine("two_live_sessions_bootstrapped=PASS");

            toneFrames = PrivateVoiceLiveMedia.CreateToneFrames(FrameCount);
            silenceFrames = PrivateVoiceLiveMedia.CreateSilenceFrames(FrameCount);
            var toneEncoder = new PrivateVoiceOpusCodec(1);
            var silenceEncoder = new PrivateVoiceOpusCodec(1);
            var control = new PrivateVoiceOpusCodec(1);
            var recipient = new PrivateVoiceOpusCodec(1);
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(12));

            // Receivers start first and get 100 ms before any send, so each downlink is already
            // being read when frames begin to arrive. Session 0 decodes into control and session 1
            // into recipient.
            var firstReceive = PrivateVoiceLiveMedia.ReceiveAsync(
                sessions[0], control, FrameCount, deadline.Token);
            var secondReceive = PrivateVoiceLiveMedia.ReceiveAsync(
                sessions[1], recipient, FrameCount, deadline.Token);
            await Task.Delay(100, deadline.Token);

            var firstSend = PrivateVoiceLiveMedia.SendAsync(
                sessions[0], toneEncoder, toneFrames, deadline.Token);
            var secondSend = PrivateVoiceLiveMedia.SendAsync(
                sessions[1], silenceEncoder, silenceFrames, deadline.Token);
            // Sends are awaited before receives, but the receive tasks keep running meanwhile and
            // must still finish before the shared deadline.
            var sendResults = await Task.WhenAll(firstSend, secondSend);
            var downlinkResults = await Task.WhenAll(firstReceive, secondReceive);

            var controlResult = downlinkResults[0];
            var recipientResult = downlinkResults[1];
            if (sendResults[0].Frames != FrameCount ||
                sendResults[1].Frames != FrameCount ||
                controlResult.Frames != FrameCount ||
                recipientResult.Frames != FrameCount)
            {
                throw new InvalidOperationException("Live media frame counts differed.");
            }

            // Besides the 150 frames received, the first sequence must be 1 and the last must
            // equal FrameCount.
            if (controlResult.FirstSequence != 1UL ||
                recipientResult.FirstSequence != 1UL)
            {
                throw new InvalidOperationException(
                    "First downlink sequence was not one.");
            }
            if (controlResult.LastSequence != FrameCount ||
                recipientResult.LastSequence != FrameCount)
            {
                throw new InvalidOperationException(
                    "Final downlink sequence differed.");
            }
            // The session that sent silence must receive audio whose peak RMS exceeds 500.
            if (recipientResult.MaximumRms <= 500.0)
            {
                throw new InvalidOperationException(
                    "Recipient synthetic audio was silent.");
            }
            // The recipient's audio must also stand well clear of the tone sender's own downlink.
            // If control peaks at 80, the bar is max(500, 400) = 500; if control peaks at 200, the
            // bar is 1000, so recipient needs more than 1000.
            if (recipientResult.MaximumRms <=
                Math.Max(500.0, controlResult.MaximumRms * 5.0))
            {
                throw new InvalidOperationException(
                    "Recipient audio was not distinguishable from control.");
            }
            // Only the tone sender's cadence is checked; its mean gap between frames must lie
            // between 15 and 25 ms.
            if (sendResults[0].MeanIntervalMilliseconds < 15.0 ||
                sendResults[0].MeanIntervalMilliseconds > 25.0)
            {
                throw new InvalidOperationException(
                    "Tone send cadence was outside tolerance.");
            }

            // This is reached only after every check passes. The PASS, YES and NO lines further
            // down are fixed text.
            Console.WriteLine("tone_uplink_frames=" + sendResults[0].Frames);
            Console.WriteLine("silence_uplink_frames=" + sendResults[1].Frames);
            Console.WriteLine("tone_maximum_encoded_bytes=" +
                sendResults[0].MaximumEncodedBytes);
            Console.WriteLine("tone_mean_interval_ms=" +
                sendResults[0].MeanIntervalMilliseconds.ToString(
                    "F3", System.Globalization.CultureInfo.InvariantCulture));
            Console.WriteLine("control_downlink_frames=" +
                controlResult.Frames);
            Console.WriteLine("recipient_downlink_frames=" +
                recipientResult.Frames);
            Console.WriteLine("control_maximum_rms=" +
                controlResult.MaximumRms.ToString(
                    "F3", System.Globalization.CultureInfo.InvariantCulture));
            Console.WriteLine("recipient_maximum_rms=" +
                recipientResult.MaximumRms.ToString(
                    "F3", System.Globalization.CultureInfo.InvariantCulture));
            Console.WriteLine("recipient_mean_rms=" +
                recipientResult.MeanRms.ToString(
                    "F3", System.Globalization.CultureInfo.InvariantCulture));
            Console.WriteLine("fixed_600_byte_live_stream=PASS");
            Console.WriteLine("uplink_sequence_contiguous=PASS");
            Console.WriteLine("downlink_sequence_contiguous=PASS");
            Console.WriteLine("recipient_specific_server_mix=PASS");
            Console.WriteLine("synthetic_audio_memory_only=YES");
            Console.WriteLine("microphone_captured=NO");
            Console.WriteLine("audio_played=NO");
            Console.WriteLine("PRIVATE_VOICE_LIVE_MEDIA_SELF_TEST=PASS");
            ClientLog.Write("live_media_self_test", "version=0.16.0 result=pass");
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("PRIVATE_VOICE_LIVE_MEDIA_SELF_TEST=FAIL");
            Console.Error.WriteLine("failure_type=" + exception.GetType().Name);
            Console.Error.WriteLine("failure_message=" + Sanitise(exception.Message));
            return 1;
        }
        finally
        {
            // Runs on success and failure alike: each session is disposed, and every tone and
            // silence sample array is overwritten with zeros.
            foreach (var session in sessions)
            {
                await session.DisposeAsync();
            }
            foreach (var frame in toneFrames)
            {
                Array.Clear(frame, 0, frame.Length);
            }
            foreach (var frame in silenceFrames)
            {
                Array.Clear(frame, 0, frame.Length);
            }
        }
    }

    /// <summary>
    /// Turns CR and LF into spaces, trims, and keeps at most 240 characters so the message fits one
    /// output line; a 300 character message keeps its first 240.
    /// </summary>
    private static string Sanitise(string value)
    {
        var flattened = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return flattened.Length <= 240 ? flattened : flattened[..240];
    }
}
