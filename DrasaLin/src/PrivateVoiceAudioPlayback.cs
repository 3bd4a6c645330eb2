/*
 * Receives a fixed number of encrypted Opus frames over a session stream and queues the decoded
 * PCM into a playback buffer. ReceiveAndQueueAsync reads one fixed-size record at a time with
 * ReadExactAsync and opens it with the session's downlink key material. It requires sequence
 * numbers that start at 1 with no gaps, then decodes each frame and appends 1920 bytes of it to
 * the buffer. Per-frame RMS feeds the maximum and mean in the result, and each frame's working
 * arrays are zeroed once queued.
 */
#pragma warning disable CA1416

using NAudio.Wave;

internal static class PrivateVoiceAudioPlayback
{
    /// <summary>
    /// This is 960 16-bit samples, one 20 ms mono frame at 48 kHz.
    /// </summary>
    private const int FrameBytes = 1920;

    public static async Task<PrivateVoicePlaybackResult> ReceiveAndQueueAsync(
        PrivateVoiceSession session, PrivateVoiceOpusCodec codec,
        int expectedFrames, BufferedWaveProvider playbackBuffer,
        CancellationToken cancellationToken)
    {
        int frames = 0;
        ulong firstSequence = 0;
        ulong lastSequence = 0;
        double maximumRms = 0;
        double totalRms = 0;
        int playbackBytesQueued = 0;
        while (frames < expectedFrames)
        {
            byte[] record = await ReadExactAsync(session.Stream, PrivateVoicePacketCodec.PacketBytes, cancellationToken);
            (ulong sequence, byte[] encoded) =
                PrivateVoicePacketCodec.Open(session.MediaKey,
                                             session.DownlinkNoncePrefix,
                                             session.SessionHandle, PrivateVoicePacketCodec.DownlinkPacket, record);
            // The first record must carry sequence 1 and each later one the previous plus one; any
            // replayed, reordered or missing packet aborts playback.
            ulong expected = frames == 0 ? 1 : lastSequence + 1;
            if (sequence != expected)
            {
                throw new InvalidOperationException(
                    "Playback downlink sequence was not contiguous.");
            }
            if (frames == 0)
            {
                firstSequence = sequence;
            }
            lastSequence = sequence;
            short[] decoded = codec.Decode(encoded);
            double rms = CalculateRms(decoded);
            maximumRms = Math.Max(maximumRms, rms);
            totalRms += rms;
            byte[] converted = new byte[FrameBytes];
            // Only the first 1920 bytes are copied, so BlockCopy throws if the decoder returns
            // fewer than 960 samples.
            Buffer.BlockCopy(decoded, 0, converted, 0, converted.Length);
            playbackBuffer.AddSamples(converted, 0, converted.Length);
            playbackBytesQueued += converted.Length;
            frames++;
            Array.Clear(decoded, 0, decoded.Length);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(encoded);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(record);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(converted);
        }
        return new PrivateVoicePlaybackResult(frames, firstSequence, lastSequence,
                                              maximumRms,
                                              frames > 0 ? totalRms / frames : 0,
                                              playbackBytesQueued);
    }

    private static async Task<byte[]> ReadExactAsync(Stream stream, int size,
                                                     CancellationToken cancellationToken)
    {
        byte[] output = new byte[size];
        int offset = 0;
        // A stream read may return fewer bytes than asked for, so reads repeat until the whole
        // record is filled.
        while (offset < size)
        {
            int read = await stream.ReadAsync(output.AsMemory(offset, size - offset),
                                              cancellationToken);
            // A zero-byte read means the peer closed the stream, which is turned into an exception
            // so a partial record is never returned.
            if (read == 0)
            {
                throw new EndOfStreamException("TLS playback session closed.");
            }
            offset += read;
        }
        return output;
    }

    private static double CalculateRms(short[] samples)
    {
        double sumSquares = 0;
        foreach (short sample in samples)
        {
            sumSquares += (double)sample * sample;
        }
        return Math.Sqrt(sumSquares / samples.Length);
    }
}
