/*
 * Runs a one-shot check of the voice media path with no network traffic and no audio capture. It
 * synthesizes one frame of tone and Opus-encodes it. It seals that into an uplink packet under a
 * fresh random key, opens it again, then decodes it and measures its loudness. Finally it flips
 * one bit to confirm that opening fails. Each check throws InvalidOperationException on a
 * mismatch, so reaching the PASS lines means every check held. Keys, nonces and buffers are wiped
 * in the finally block whether or not a check failed.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

internal static class PrivateVoiceCoreSelfTest
{
    private const int SampleRate = 48000;
    private const int FrameSamples = 960;

    /// <summary>
    /// Stops before any work if the platform lacks ChaCha20-Poly1305, so the seal and open calls
    /// below can rely on it.
    /// </summary>
    public static void Run(string preferredMicrophone)
    {
        if (!ChaCha20Poly1305.IsSupported)
        {
            throw new PlatformNotSupportedException("ChaCha20-Poly1305 was unavailable.");
        }

        // Fails the whole test unless exactly one active capture endpoint matches the name; the
        // device is never opened, and its name is only printed.
        var resolvedMicrophone = PrivateVoiceMicrophones.Resolve(preferredMicrophone);
        var codec = new PrivateVoiceOpusCodec(1);
        var input = GenerateTone();
        var encoded = codec.Encode(input);
        var key = RandomNumberGenerator.GetBytes(32);
        var noncePrefix = RandomNumberGenerator.GetBytes(4);
        var sessionHandle = RandomNumberGenerator.GetBytes(16);
        // These are declared outside the try so the finally block can wipe whichever of them were
        // assigned before a failure.
        byte[]? packet = null;
        byte[]? encodedPayload = null;
        byte[]? tamperedPacket = null;

        try
        {
            packet = PrivateVoicePacketCodec.Seal(
                key,
                noncePrefix,
                sessionHandle,
                PrivateVoicePacketCodec.UplinkPacket,
                1,
                encoded);
            if (packet.Length != PrivateVoicePacketCodec.PacketBytes)
            {
                throw new InvalidOperationException("Packet was not 600 bytes.");
            }

            var (openedSequence, openedPayload) = PrivateVoicePacketCodec.Open(
                key,
                noncePrefix,
                sessionHandle,
                PrivateVoicePacketCodec.UplinkPacket,
                packet);
            encodedPayload = openedPayload;
            // Seal was given sequence 1, so Open must hand the same value back.
            if (openedSequence != 1)
            {
                throw new InvalidOperationException("Opened sequence was not one.");
            }
            if (!encodedPayload.SequenceEqual(encoded))
            {
                throw new InvalidOperationException("Opened audio differed from encoded audio.");
            }

            var decoded = codec.Decode(encodedPayload);
            var decodedRms = CalculateRms(decoded);
            // The samples are cleared as soon as the RMS is taken, since only that number is used
            // afterwards.
            Array.Clear(decoded);
            // A sine of peak 9000 has an RMS near 9000/√2 ≈ 6364, so a decoded value at or below
            // 500 means the codec produced near silence.
            if (decodedRms <= 500d)
            {
                throw new InvalidOperationException("Decoded test signal was silent.");
            }

            tamperedPacket = packet.ToArray();
            // Flipping the low bit of the final byte must make Open throw CryptographicException;
            // any other exception type escapes the test instead of counting as a rejection.
            tamperedPacket[^1] ^= 0x01;
            var tamperRejected = false;
            try
            {
                PrivateVoicePacketCodec.Open(
                    key,
                    noncePrefix,
                    sessionHandle,
                    PrivateVoicePacketCodec.UplinkPacket,
                    tamperedPacket);
            }
            catch (CryptographicException)
            {
                tamperRejected = true;
            }
            if (!tamperRejected)
            {
                throw new InvalidOperationException("Tampered packet was accepted.");
            }

            Console.WriteLine($"resolved_microphone={resolvedMicrophone}");
            Console.WriteLine($"opus_encoded_bytes={encoded.Length}");
            Console.WriteLine($"decoded_test_rms={decodedRms.ToString("F3", CultureInfo.InvariantCulture)}");
            Console.WriteLine("fixed_600_byte_packet=PASS");
            Console.WriteLine("chacha20_poly1305_roundtrip=PASS");
            Console.WriteLine("packet_tamper_rejection=PASS");
            Console.WriteLine("opus_encode_decode=PASS");
            Console.WriteLine("media_core_network_attempted=NO");
            Console.WriteLine("media_core_microphone_captured=NO");
            Console.WriteLine("PRIVATE_VOICE_MEDIA_CORE_SELF_TEST=PASS");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(noncePrefix);
            CryptographicOperations.ZeroMemory(sessionHandle);
            CryptographicOperations.ZeroMemory(encoded);
            if (packet is not null)
            {
                CryptographicOperations.ZeroMemory(packet);
            }
            if (encodedPayload is not null)
            {
                CryptographicOperations.ZeroMemory(encodedPayload);
            }
            if (tamperedPacket is not null)
            {
                CryptographicOperations.ZeroMemory(tamperedPacket);
            }
            Array.Clear(input);
        }
    }

    private static short[] GenerateTone()
    {
        var samples = new short[FrameSamples];
        for (var index = 0; index < samples.Length; index++)
        {
            // The phase grows linearly with the sample index, and 960 samples at 48000 per second
            // make one 20 ms frame.
            var phase = 2764.601535159018 * index / SampleRate;
            // A peak of 9000 stays well inside the short range, so the checked cast cannot
            // overflow.
            samples[index] = checked((short)Math.Round(Math.Sin(phase) * 9000));
        }
        return samples;
    }

    private static double CalculateRms(short[] samples)
    {
        var sum = 0.0;
        foreach (var sample in samples)
        {
            sum += sample * (double)sample;
        }
        // Root mean square over the frame; an empty array would give 0/0, which is NaN.
        return Math.Sqrt(sum / samples.Length);
    }
}
