/*
 * Records six seconds from a named microphone and returns it as 20 ms mono frames at 48 kHz with
 * loudness figures. CaptureAsync finds the single active capture endpoint whose friendly name
 * matches, counts down three seconds, and collects WASAPI buffers in the device's native format.
 * It then resamples them to 16-bit PCM, keeps at most the last 250 frames and measures each with
 * CalculateRms. The raw and converted byte arrays are zeroed before return, and silent or short
 * recordings raise InvalidOperationException.
 */
#pragma warning disable CA1416

using NAudio.CoreAudioApi;
using NAudio.Wave;

internal static class PrivateVoiceAudioCapture
{
    private const int SampleRate = 48000;
    /// <summary>
    /// 960 samples at 48000 Hz is 20 ms, so FrameBytes is 1920 bytes of 16-bit mono.
    /// </summary>
    private const int FrameSamples = 960;
    private const int FrameBytes = FrameSamples * sizeof(short);

    public static async Task<PrivateVoiceCaptureResult> CaptureAsync(string preferredMicrophone)
    {
        using var enumerator = new MMDeviceEnumerator();
        var matches = new List<string>();
        MMDeviceCollection devices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
        // Matching ignores case, and only the endpoint IDs are kept because each enumerated device
        // is disposed at the end of its iteration.
        for (var index = 0; index < devices.Count; index++)
        {
            using MMDevice candidate = devices[index];
            if (string.Equals(candidate.FriendlyName, preferredMicrophone,
                              StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(candidate.ID);
            }
        }
        // Zero matches and duplicate friendly names are both rejected, so an ambiguous name never
        // picks an arbitrary device.
        if (matches.Count != 1)
        {
            throw new InvalidOperationException(
                "Exactly one preferred microphone endpoint was required.");
        }

        using var device = enumerator.GetDevice(matches[0]);
        using var capture = new WasapiCapture(device);
        WaveFormat nativeFormat = capture.WaveFormat;
        using var nativeAudio = new MemoryStream();
        var sync = new object();
        var stopped = new TaskCompletionSource<Exception?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // DataAvailable runs on the capture thread, so writes and the later ToArray share one lock
        // on sync.
        capture.DataAvailable += (_, eventArgs) =>
        {
            lock (sync)
            {
                nativeAudio.Write(eventArgs.Buffer, 0, eventArgs.BytesRecorded);
            }
        };
        // RecordingStopped completes the task with the stop exception, or null on a clean stop;
        // the task runs continuations asynchronously so the awaiting code does not resume on the
        // capture thread.
        capture.RecordingStopped += (_, eventArgs) => stopped.TrySetResult(eventArgs.Exception);

        Console.WriteLine("capture_endpoint=" + Sanitise(device.FriendlyName));
        Console.WriteLine("capture_native_format=" + nativeFormat?.ToString());
        for (var count = 3; count >= 1; count--)
        {
            Console.WriteLine($"microphone_capture_starts_in={count}");
            await Task.Delay(1000);
        }
        capture.StartRecording();
        Console.WriteLine("SPEAK_NOW_FOR_6_SECONDS=YES");
        await Task.Delay(TimeSpan.FromSeconds(6));
        capture.StopRecording();
        // WaitAsync throws TimeoutException if RecordingStopped has not fired within five seconds.
        Exception? stopFailure = await stopped.Task.WaitAsync(TimeSpan.FromSeconds(5));
        if (stopFailure is not null)
        {
            throw new InvalidOperationException("Microphone capture failed.", stopFailure);
        }

        byte[] sourceAudio;
        lock (sync)
        {
            sourceAudio = nativeAudio.ToArray();
        }
        if (sourceAudio.Length == 0)
        {
            throw new InvalidOperationException(
                "Preferred microphone returned no audio.");
        }
        using var source = new MemoryStream(sourceAudio, false);
        using var raw = new RawSourceWaveStream(source, nativeFormat);
        // The target is 48 kHz, 16-bit, mono, which matches the frame constants above.
        var target = new WaveFormat(SampleRate, 16, 1);
        using var resampler = new MediaFoundationResampler(raw, target)
        {
            ResamplerQuality = 60
        };
        using var pcm = new MemoryStream();
        var buffer = new byte[16 * 1024];
        // Read returning zero or less means the resampler has drained all of the native audio.
        while (true)
        {
            var read = resampler.Read(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                break;
            }
            pcm.Write(buffer, 0, read);
        }
        byte[] pcmBytes = pcm.ToArray();
        var candidates = pcmBytes.Length / FrameBytes;
        // Frames are taken from the end, so early audio is dropped; for example, a full 6 s gives
        // 576000 bytes, or 300 candidates, so frameCount is 250 and offset is 50, skipping the
        // first second. Fewer than 150 frames (3 s) fails.
        var frameCount = Math.Min(candidates, 250);
        if (frameCount < 150)
        {
            throw new InvalidOperationException(
                "Microphone conversion produced insufficient frames.");
        }
        var offset = candidates - frameCount;
        var frames = new short[frameCount][];
        double maximum = 0;
        double total = 0;
        for (var index = 0; index < frameCount; index++)
        {
            var frame = new short[FrameSamples];
            var start = (offset + index) * FrameBytes;
            Buffer.BlockCopy(pcmBytes, start, frame, 0, FrameBytes);
            var rms = CalculateRms(frame);
            maximum = Math.Max(maximum, rms);
            total += rms;
            frames[index] = frame;
        }
        // The lengths are recorded before zeroing so the result can report how many bytes were
        // wiped.
        var sourceAudioBytesZeroed = sourceAudio.Length;
        var convertedPcmBytesZeroed = pcmBytes.Length;
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(sourceAudio);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(pcmBytes);
        // The threshold applies to the loudest frame's RMS, not the mean; on failure the copied
        // frames are cleared too, so no audio survives the exception.
        if (maximum <= 250)
        {
            foreach (short[] frame in frames)
            {
                Array.Clear(frame, 0, frame.Length);
            }
            throw new InvalidOperationException(
                "Preferred microphone signal was effectively silent.");
        }
        return new PrivateVoiceCaptureResult(frames, maximum, total / frames.Length,
                                             sourceAudioBytesZeroed,
                                             convertedPcmBytesZeroed);
    }

    private static double CalculateRms(short[] samples)
    {
        double sumSquares = 0;
        foreach (short sample in samples)
        {
            // Casting to double before squaring keeps a frame of 960 full-scale samples from
            // overflowing.
            sumSquares += (double)sample * sample;
        }
        return Math.Sqrt(sumSquares / samples.Length);
    }

    private static string Sanitise(string value)
    {
        // Line breaks are flattened and the name is cut to 240 characters, so a device name stays
        // on its one key=value output line.
        string result = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return result.Length <= 240 ? result : result[..240];
    }
}
