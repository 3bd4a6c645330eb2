// Stand-in for NAudio.Wasapi's WasapiCapture, which records from a Windows Core Audio (WASAPI)
// capture endpoint and cannot run on Linux. The endpoint is a WAV file (see FileAudioEndpoints.cs):
// StartRecording plays that file, looping, converted to the shared-mode mix format (48 kHz stereo
// 32-bit float unless WaveFormat was set), and raises DataAvailable on a background thread every
// 10 ms with 10 ms of audio, paced by a Stopwatch so the total tracks real time. Like the real
// class it reuses one buffer for every DataAvailable, and raises RecordingStopped (with the
// failure, if any) on the SynchronizationContext that constructed it, or on the capture thread.
using System;
using System.Diagnostics;
using System.Threading;

namespace NAudio.CoreAudioApi;

using NAudio.Wave;

public class WasapiCapture : IWaveIn
{
    private readonly MMDevice device;
    private readonly SynchronizationContext? syncContext = SynchronizationContext.Current;
    private readonly ManualResetEvent stopRequested = new(false);
    private Thread? captureThread;

    public WasapiCapture(MMDevice captureDevice)
    {
        if (captureDevice.DataFlow != DataFlow.Capture)
            throw new ArgumentException("Not a capture endpoint.", nameof(captureDevice));
        device = captureDevice;
    }

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    public void StartRecording()
    {
        if (captureThread is not null)
            throw new InvalidOperationException("Previous recording still in progress");
        // Opening happens here, so a missing or unreadable file throws from StartRecording, as a
        // failing endpoint initialisation does on Windows.
        var reader = new WaveFileReader(device.FilePath);
        IWaveProvider converted;
        try
        {
            converted = new MediaFoundationResampler(new Looping(reader), WaveFormat);
        }
        catch
        {
            reader.Dispose();
            throw;
        }
        stopRequested.Reset();
        captureThread = new Thread(() => CaptureLoop(reader, converted))
        {
            IsBackground = true,
            Name = "WasapiCapture " + device.FriendlyName
        };
        captureThread.Start();
    }

    public void StopRecording() => stopRequested.Set();

    public void Dispose()
    {
        StopRecording();
        var thread = captureThread;
        if (thread is not null && thread != Thread.CurrentThread)
            thread.Join();
    }

    private void CaptureLoop(WaveFileReader reader, IWaveProvider converted)
    {
        Exception? failure = null;
        try
        {
            int rate = converted.WaveFormat.SampleRate, blockAlign = converted.WaveFormat.BlockAlign;
            var chunkFrames = rate / 100;
            // Up to 100 ms (the default WASAPI buffer) goes out at once when the loop fell behind.
            var buffer = new byte[chunkFrames * 10 * blockAlign];
            long deliveredFrames = 0;
            var clock = Stopwatch.StartNew();
            while (!stopRequested.WaitOne(0))
            {
                var due = clock.ElapsedTicks * rate / Stopwatch.Frequency - deliveredFrames;
                if (due < chunkFrames)
                {
                    var waitMs = (chunkFrames - due) * 1000 / rate + 1;
                    stopRequested.WaitOne((int)waitMs);
                    continue;
                }
                var frames = (int)Math.Min(due - due % chunkFrames, chunkFrames * 10L);
                var bytes = frames * blockAlign;
                var filled = 0;
                while (filled < bytes)
                {
                    var read = converted.Read(buffer, filled, bytes - filled);
                    if (read <= 0)
                        break;
                    filled += read;
                }
                Array.Clear(buffer, filled, bytes - filled);
                deliveredFrames += frames;
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, bytes));
            }
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        finally
        {
            reader.Dispose();
            captureThread = null;
        }
        FileAudioEndpoints.RaiseStopped(syncContext, RecordingStopped, this, failure);
    }

    /// <summary>Reads the file and starts again at its end; an empty file reads as silence.</summary>
    private sealed class Looping : IWaveProvider
    {
        private readonly WaveFileReader reader;

        public Looping(WaveFileReader reader) => this.reader = reader;

        public WaveFormat WaveFormat => reader.WaveFormat;

        public int Read(byte[] buffer, int offset, int count)
        {
            var total = 0;
            while (total < count)
            {
                var read = reader.Read(buffer, offset + total, count - total);
                if (read > 0)
                {
                    total += read;
                    continue;
                }
                if (reader.Position == 0)
                {
                    Array.Clear(buffer, offset + total, count - total);
                    return count;
                }
                reader.Position = 0;
            }
            return total;
        }
    }
}
