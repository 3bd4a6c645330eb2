// Stand-in for NAudio.WinMM's WaveOutEvent, which plays through Windows' winmm waveOut API and
// cannot run on Linux. The device is a WAV file (see FileAudioEndpoints.cs and WaveOut.cs): Play
// starts a background thread that, like the real player, reads NumberOfBuffers buffers of
// DesiredLatency / NumberOfBuffers ms from the IWaveProvider ahead and refills one each time one
// has "played" on a Stopwatch clock. Each played buffer is scaled by Volume and appended to the
// device file, whose WAV header is rewritten after each write (so sox can read it at any time).
// Stop discards queued, unplayed buffers (as waveOutReset does); the source returning 0 bytes
// ends playback once the queue drains. PlaybackStopped is raised on the SynchronizationContext
// that constructed the player, or on the playback thread.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace NAudio.Wave;

public class WaveOutEvent : IWavePlayer
{
    private readonly SynchronizationContext? syncContext = SynchronizationContext.Current;
    private readonly AutoResetEvent wake = new(false);
    private IWaveProvider? source;
    private string? devicePath;
    private Thread? playbackThread;
    private volatile PlaybackState playbackState = PlaybackState.Stopped;
    private volatile float volume = 1f;
    private bool headerChecked;

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public int DesiredLatency { get; set; } = 300;

    public int NumberOfBuffers { get; set; } = 2;

    /// <summary>-1 is the default device (the first device file); set it before Init.</summary>
    public int DeviceNumber { get; set; } = -1;

    public PlaybackState PlaybackState => playbackState;

    public WaveFormat OutputWaveFormat => source?.WaveFormat!;

    public float Volume
    {
        get => volume;
        set => volume = value is >= 0f and <= 1f
            ? value
            : throw new ArgumentOutOfRangeException(nameof(value), "Volume must be between 0.0 and 1.0");
    }

    public void Init(IWaveProvider waveProvider)
    {
        if (playbackState != PlaybackState.Stopped)
            throw new InvalidOperationException("Can't re-initialize during playback");
        devicePath = WaveOut.DevicePath(DeviceNumber);
        source = waveProvider;
        headerChecked = false;
    }

    public void Play()
    {
        if (source is null)
            throw new InvalidOperationException("Must call Init first");
        if (playbackState == PlaybackState.Playing)
            return;
        if (playbackState == PlaybackState.Paused)
        {
            playbackState = PlaybackState.Playing;
            wake.Set();
            return;
        }
        var previous = playbackThread;
        if (previous is not null && previous != Thread.CurrentThread)
            previous.Join();
        playbackState = PlaybackState.Playing;
        playbackThread = new Thread(PlaybackLoop) { IsBackground = true, Name = "WaveOutEvent" };
        playbackThread.Start();
    }

    public void Pause()
    {
        if (playbackState == PlaybackState.Playing)
        {
            playbackState = PlaybackState.Paused;
            wake.Set();
        }
    }

    public void Stop()
    {
        if (playbackState != PlaybackState.Stopped)
        {
            playbackState = PlaybackState.Stopped;
            wake.Set();
        }
    }

    public void Dispose()
    {
        Stop();
        var thread = playbackThread;
        if (thread is not null && thread != Thread.CurrentThread)
            thread.Join();
    }

    private void PlaybackLoop()
    {
        Exception? failure = null;
        try
        {
            var format = source!.WaveFormat;
            var bufferBytes = format.ConvertLatencyToByteSize((DesiredLatency + NumberOfBuffers - 1) / NumberOfBuffers);
            var queue = new Queue<(byte[] Data, int Count)>();
            void Refill()
            {
                var data = new byte[bufferBytes];
                var read = source.Read(data, 0, data.Length);
                if (read > 0)
                    queue.Enqueue((data, read));
            }
            for (var index = 0; index < NumberOfBuffers; index++)
                Refill();
            long playedBytes = 0;
            var clock = Stopwatch.StartNew();
            while (playbackState != PlaybackState.Stopped && queue.Count > 0)
            {
                if (playbackState == PlaybackState.Paused)
                {
                    clock.Stop();
                    wake.WaitOne();
                    clock.Start();
                    continue;
                }
                var (data, count) = queue.Peek();
                var finishTicks = (playedBytes + count) * Stopwatch.Frequency / format.AverageBytesPerSecond;
                var remainingTicks = finishTicks - clock.ElapsedTicks;
                if (remainingTicks > 0)
                {
                    wake.WaitOne((int)(remainingTicks * 1000 / Stopwatch.Frequency) + 1);
                    continue;
                }
                queue.Dequeue();
                playedBytes += count;
                ApplyVolume(data, count, format, volume);
                FileAudioEndpoints.Append(devicePath!, format, data, count, ref headerChecked);
                Refill();
            }
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        playbackState = PlaybackState.Stopped;
        FileAudioEndpoints.RaiseStopped(syncContext, PlaybackStopped, this, failure);
    }

    private static void ApplyVolume(byte[] data, int count, WaveFormat format, float gain)
    {
        if (gain >= 1f)
            return;
        switch (format.Encoding, format.BitsPerSample)
        {
            case (WaveFormatEncoding.Pcm, 16):
                for (var i = 0; i + 1 < count; i += 2)
                {
                    var sample = (short)(BitConverter.ToInt16(data, i) * gain);
                    data[i] = (byte)sample;
                    data[i + 1] = (byte)(sample >> 8);
                }
                break;
            case (WaveFormatEncoding.IeeeFloat, 32):
                for (var i = 0; i + 3 < count; i += 4)
                    Buffer.BlockCopy(BitConverter.GetBytes(BitConverter.ToSingle(data, i) * gain), 0, data, i, 4);
                break;
            case (WaveFormatEncoding.Pcm, 24):
                for (var i = 0; i + 2 < count; i += 3)
                {
                    var sample = (int)((data[i] | data[i + 1] << 8 | (sbyte)data[i + 2] << 16) * gain);
                    data[i] = (byte)sample;
                    data[i + 1] = (byte)(sample >> 8);
                    data[i + 2] = (byte)(sample >> 16);
                }
                break;
            case (WaveFormatEncoding.Pcm, 32):
                for (var i = 0; i + 3 < count; i += 4)
                    Buffer.BlockCopy(BitConverter.GetBytes((int)(BitConverter.ToInt32(data, i) * (double)gain)), 0, data, i, 4);
                break;
            case (WaveFormatEncoding.Pcm, 8):
                for (var i = 0; i < count; i++)
                    data[i] = (byte)((data[i] - 128) * gain + 128);
                break;
            default:
                throw new NotSupportedException("Volume is only applied to PCM and 32-bit float.");
        }
    }
}
