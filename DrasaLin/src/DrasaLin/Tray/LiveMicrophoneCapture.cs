/*
 * Opens the one active capture microphone whose name matches the preferred name, ignoring case,
 * and accepts it only if its shared format is 48 kHz stereo float. Each WASAPI buffer is averaged
 * to mono, converted to 16-bit samples and cut into fixed frames, which are queued in a small
 * bounded channel for a single consumer. Start must come before StopAsync has any effect, and
 * DisposeAsync stops capture, detaches the handler and zeroes the buffers it still holds.
 */
using NAudio.CoreAudioApi;

using NAudio.Wave;

using System.Threading.Channels;

namespace DrasaLin.Tray;

internal sealed class LiveMicrophoneCapture : IAsyncDisposable
{
    /// <summary>
    /// At 48000 samples per second, 960 mono samples make one 20 ms frame.
    /// </summary>
    private const int FrameSamples = 960;
    /// <summary>
    /// Guards partial and partialCount, which OnDataAvailable and ClearPendingFrames both change.
    /// </summary>
    private readonly object sync = new();
    private readonly MMDevice device;
    private readonly WasapiCapture capture;
    private readonly Channel<short[]> frames;
    private readonly short[] partial = new short[FrameSamples];
    /// <summary>
    /// Completes with the RecordingStopped error, or null after a normal stop.
    /// </summary>
    private readonly TaskCompletionSource<Exception?> stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int partialCount;
    private bool started;
    private bool stopRequested;

    public LiveMicrophoneCapture(string preferredMicrophone)
    {
        using var enumerator = new MMDeviceEnumerator();
        var endpoints = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
        var matches = new List<string>();
        for (var index = 0; index < endpoints.Count; index++)
            using (var endpoint = endpoints[index])
                if (string.Equals(endpoint.FriendlyName, preferredMicrophone, StringComparison.OrdinalIgnoreCase))
                    matches.Add(endpoint.ID);

        // No match and several matches both fail, so an ambiguous name is never resolved by
        // picking one.
        if (matches.Count != 1)
            throw new InvalidOperationException("Exactly one preferred microphone endpoint was required.");

        device = enumerator.GetDevice(matches[0]);
        capture = new WasapiCapture(device);
        var format = capture.WaveFormat;
        // OnDataAvailable reads fixed 8-byte float pairs, so any other format is refused; the
        // constructor throws, so it must dispose capture and device itself.
        if (format.SampleRate != 48000 ||
            format.Channels != 2 ||
            format.BitsPerSample != 32 ||
            format.Encoding != WaveFormatEncoding.IeeeFloat)
        {
            capture.Dispose();
            device.Dispose();
            throw new InvalidOperationException("Tray alpha requires 48 kHz stereo IEEE-float capture.");
        }

        // Holds 25 frames, or 500 ms; when the reader falls behind, the oldest frame is discarded
        // so queued audio never grows past that.
        frames = Channel.CreateBounded<short[]>(new BoundedChannelOptions(25)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.DropOldest
        });
        capture.DataAvailable += OnDataAvailable;
        capture.RecordingStopped += (_, eventArgs) => stopped.TrySetResult(eventArgs.Exception);
    }

    public string FriendlyName => device.FriendlyName;
    public WaveFormat NativeFormat => capture.WaveFormat;

    public void Start()
    {
        if (started)
            throw new InvalidOperationException("Microphone capture was already started.");
        started = true;
        capture.StartRecording();
    }

    public bool TryReadFrame(out short[] frame) => frames.Reader.TryRead(out frame!);

    /// <summary>
    /// Waits for the next 20 ms frame.
    /// </summary>
    public Task<short[]> ReadFrameAsync(CancellationToken cancellationToken) => frames.Reader.ReadAsync(cancellationToken).AsTask();

    /// <summary>
    /// Drops and zeroes every queued frame and the partly filled one, so nothing captured before
    /// this call is read after it.
    /// </summary>
    public void ClearPendingFrames()
    {
        lock (sync)
        {
            while (frames.Reader.TryRead(out var frame))
                Array.Clear(frame);
            partialCount = 0;
            Array.Clear(partial);
        }
    }

    public async Task StopAsync()
    {
        // Returns early if Start was never called or a stop was already requested.
        if (!started || stopRequested)
            return;
        stopRequested = true;
        capture.StopRecording();
        // WaitAsync throws TimeoutException if RecordingStopped has not fired within five seconds.
        var result = await stopped.Task.WaitAsync(TimeSpan.FromSeconds(5));
        if (result is not null)
            throw new InvalidOperationException("Microphone capture stopped with an error.", result);
    }

    public async ValueTask DisposeAsync()
    {
        // Stop errors are ignored so the handler, device and buffers are still released.
        try { await StopAsync(); }
        catch { }
        capture.DataAvailable -= OnDataAvailable;
        capture.Dispose();
        device.Dispose();
        while (frames.Reader.TryRead(out var frame))
            Array.Clear(frame);
        Array.Clear(partial);
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs eventArgs)
    {
        lock (sync)
        {
            var sampleBytes = 8; // Left + right channel, both little-endian floats.
            // A trailing incomplete pair is skipped, for example 20 recorded bytes leave 16 usable
            // bytes, or two samples.
            var usableBytes = eventArgs.BytesRecorded - (eventArgs.BytesRecorded % sampleBytes);
            for (var offset = 0; offset < usableBytes; offset += sampleBytes)
            {
                var left = BitConverter.ToSingle(eventArgs.Buffer, offset);
                var right = BitConverter.ToSingle(eventArgs.Buffer, offset + 4);
                // For example, left 0.5 and right -0.1 give 0.2, which scales to 6553.4 and rounds
                // to 6553.
                var mono = (left + right) * 0.5f;
                // NaN or infinity becomes silence, so Clamp and the checked cast never see it.
                if (!float.IsFinite(mono))
                    mono = 0f;
                mono = Math.Clamp(mono, -1f, 1f);
                partial[partialCount++] = checked((short)Math.Round(mono * short.MaxValue));
                if (partialCount == FrameSamples)
                {
                    // The queued frame gets its own copy, so partial can be zeroed and refilled.
                    var completed = partial.ToArray();
                    partialCount = 0;
                    Array.Clear(partial);
                    frames.Writer.TryWrite(completed);
                }
            }
        }
    }
}
