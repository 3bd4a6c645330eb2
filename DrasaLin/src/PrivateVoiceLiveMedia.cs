/*
 * Streams Opus voice over a session's stream as fixed-size sealed packets and reads such packets
 * back. SendAsync encodes each supplied frame and seals it with the uplink nonce prefix and a
 * sequence starting at 1. It writes the packets on a 20 ms schedule. ReceiveAsync reads whole
 * packets and opens them with the downlink prefix. It requires contiguous sequences starting at 1
 * and decodes each packet to measure its loudness. Both methods use the session's media key and
 * handle and return summary records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

internal static class PrivateVoiceLiveMedia
{
    private const int FrameSamples = 960;
    private const int FrameIntervalMilliseconds = 20;

    public static async Task<PrivateVoiceSendResult> SendAsync(
        PrivateVoiceSession session,
        PrivateVoiceOpusCodec codec,
        short[][] frames,
        CancellationToken cancellationToken)
    {
        var sendTimes = new List<double>(frames.Length);
        var maximumEncodedBytes = 0;
        var clock = Stopwatch.StartNew();

        for (var index = 0; index < frames.Length; index++)
        {
            // Deadlines are measured from the start of the loop, not from the previous send, so a
            // late frame does not push later ones back; frame 3 is due at 60 ms, and if that time
            // has already passed it goes out at once.
            var expectedSend = TimeSpan.FromMilliseconds(index * FrameIntervalMilliseconds);
            var remaining = expectedSend - clock.Elapsed;
            if (remaining > TimeSpan.Zero)
            {
                await Task.Delay(remaining, cancellationToken);
            }

            var encoded = codec.Encode(frames[index]);
            maximumEncodedBytes = Math.Max(maximumEncodedBytes, encoded.Length);
            // The sequence is index + 1, so the first packet carries 1, which is the numbering
            // ReceiveAsync checks for; the checked conversion throws rather than wrapping.
            var packet = PrivateVoicePacketCodec.Seal(
                session.MediaKey,
                session.UplinkNoncePrefix,
                session.SessionHandle,
                PrivateVoicePacketCodec.UplinkPacket,
                checked((ulong)index + 1),
                encoded);

            // The timestamp is taken before the write, so the intervals reflect pacing rather than
            // write latency.
            sendTimes.Add(clock.Elapsed.TotalMilliseconds);
            await session.Stream.WriteAsync(packet.AsMemory(), cancellationToken);
            // Each packet is flushed on its own so buffered frames do not leave in bursts.
            await session.Stream.FlushAsync(cancellationToken);
        }

        // This is the mean gap between consecutive send times: for 0, 20.1 and 40.0 ms the gaps
        // sum to 40.0 over 2, giving 20.0; with zero or one frame it stays 0.
        var meanInterval = 0.0;
        if (sendTimes.Count > 1)
        {
            for (var index = 1; index < sendTimes.Count; index++)
            {
                meanInterval += sendTimes[index] - sendTimes[index - 1];
            }
            meanInterval /= sendTimes.Count - 1;
        }

        return new PrivateVoiceSendResult(frames.Length, maximumEncodedBytes, meanInterval);
    }

    public static async Task<PrivateVoiceReceiveResult> ReceiveAsync(
        PrivateVoiceSession session,
        PrivateVoiceOpusCodec codec,
        int expectedFrames,
        CancellationToken cancellationToken)
    {
        var frames = 0;
        ulong firstSequence = 0;
        ulong lastSequence = 0;
        var maximumRms = 0.0;
        var totalRms = 0.0;

        // Loops until expectedFrames packets have opened; a zero or negative count returns at once
        // with zero frames.
        while (frames < expectedFrames)
        {
            var packet = await ReadExactAsync(
                session.Stream,
                PrivateVoicePacketCodec.PacketBytes,
                cancellationToken);
            var (sequence, encoded) = PrivateVoicePacketCodec.Open(
                session.MediaKey,
                session.DownlinkNoncePrefix,
                session.SessionHandle,
                PrivateVoicePacketCodec.DownlinkPacket,
                packet);

            // The first packet must carry 1 and each later one the previous value plus one, so a
            // gap, repeat or reorder throws, and firstSequence is 1 whenever any frame arrives.
            var expected = frames == 0 ? 1uL : lastSequence + 1;
            if (sequence != expected)
            {
                throw new InvalidOperationException("Downlink sequence was not contiguous.");
            }

            if (frames == 0)
            {
                firstSequence = sequence;
            }
            lastSequence = sequence;

            var samples = codec.Decode(encoded);
            var rms = CalculateRms(samples);
            maximumRms = Math.Max(maximumRms, rms);
            totalRms += rms;
            frames++;

            // The decoded samples and the opened payload are wiped after each frame, because only
            // the RMS figures are kept.
            Array.Clear(samples);
            CryptographicOperations.ZeroMemory(encoded);
        }

        // The mean divides by frames only when at least one arrived, which avoids 0/0.
        return new PrivateVoiceReceiveResult(
            frames,
            firstSequence,
            lastSequence,
            maximumRms,
            frames == 0 ? 0 : totalRms / frames);
    }

    public static short[][] CreateToneFrames(int frameCount)
    {
        var frames = new short[frameCount][];
        for (var frame = 0; frame < frameCount; frame++)
        {
            var samples = new short[FrameSamples];
            for (var index = 0; index < samples.Length; index++)
            {
                // The sample index runs across frames, so the sine stays continuous at frame
                // boundaries instead of restarting its phase every 960 samples.
                var absoluteIndex = (long)frame * FrameSamples + index;
                var phase = 2764.601535159018 * absoluteIndex / 48000d;
                samples[index] = checked((short)Math.Round(Math.Sin(phase) * 9000));
            }
            frames[frame] = samples;
        }

        return frames;
    }

    public static short[][] CreateSilenceFrames(int frameCount)
    {
        var frames = new short[frameCount][];
        for (var frame = 0; frame < frameCount; frame++)
        {
            // New short arrays are zero-filled, which is digital silence.
            frames[frame] = new short[FrameSamples];
        }

        return frames;
    }

    private static async Task<byte[]> ReadExactAsync(
        System.IO.Stream stream,
        int size,
        CancellationToken cancellationToken)
    {
        var output = new byte[size];
        var offset = 0;
        // ReadAsync may return fewer bytes than asked, so the loop keeps filling from the current
        // offset; a zero-byte read means the stream ended mid-packet and throws.
        while (offset < size)
        {
            var read = await stream.ReadAsync(output.AsMemory(offset, size - offset), cancellationToken);
            if (read == 0)
            {
                throw new System.IO.EndOfStreamException("TLS media session closed.");
            }
            offset += read;
        }

        return output;
    }

    private static double CalculateRms(short[] samples)
    {
        var sum = 0.0;
        foreach (var sample in samples)
        {
            sum += sample * (double)sample;
        }

        return Math.Sqrt(sum / samples.Length);
    }
}

internal sealed record PrivateVoiceSendResult(
    int Frames,
    int MaximumEncodedBytes,
    double MeanIntervalMilliseconds);

internal sealed record PrivateVoiceReceiveResult(
    int Frames,
    ulong FirstSequence,
    ulong LastSequence,
    double MaximumRms,
    double MeanRms);
