/*
 * Keeps a 64-entry sliding window of UDP sequence numbers so each number is accepted once. A
 * loopback-only self-test seals three packets under fresh random keys and sends them out of order
 * over IPv4. It then opens and checks each packet and probes the window and the tamper check.
 * Keys, packets and decoded buffers are zeroed in finally blocks. Two records carry send and
 * playback metrics.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace DrasaLin;

/// <summary>
/// Bit i of seenBitmap marks highestSequence - i as seen, and a highestSequence of zero means
/// nothing has been accepted yet.
/// </summary>
internal sealed class PrivateVoiceUdpReplayWindow
{
    private const int WindowBits = sizeof(ulong) * 8;
    private ulong highestSequence;
    private ulong seenBitmap;
    public ulong HighestSequence => highestSequence;
    public bool TryAccept(ulong sequence)
    {
        // Zero doubles as the empty-window marker, so it can never be a real sequence.
        if (sequence == 0) return false;
        if (highestSequence == 0)
        {
            highestSequence = sequence;
            seenBitmap = 1;
            return true;
        }
        if (sequence > highestSequence)
        {
            ulong advance = sequence - highestSequence;
            // Shifting moves older marks to higher offsets. An advance of 64 or more would push
            // them all out, and C# masks a ulong shift count to 0–63, so the bitmap is reset to
            // just the new bit instead. Example: highest 1 with bitmap 1, then 3 arrives; the
            // advance is 2 and the bitmap becomes 0b101.
            seenBitmap = advance >= WindowBits ? 1UL : (seenBitmap << checked((int)advance)) | 1UL;
            highestSequence = sequence;
            return true;
        }
        ulong offset = highestSequence - sequence;
        // A sequence 64 or more behind the highest is refused even if it was never seen.
        if (offset >= WindowBits) return false;
        ulong mask = 1UL << checked((int)offset);
        // Continuing the example, 2 has offset 1 and mask 0b10, which is not yet set, so it is
        // accepted and the bitmap becomes 0b111. A second 2 is refused at this check.
        if ((seenBitmap & mask) != 0) return false;
        seenBitmap |= mask;
        return true;
    }
}

internal static class PrivateVoiceUdpSelfTest
{
    public static async Task<int> RunAsync()
    {
        byte[] key = RandomNumberGenerator.GetBytes(32);
        byte[] noncePrefix = RandomNumberGenerator.GetBytes(4);
        byte[] sessionHandle = RandomNumberGenerator.GetBytes(16);
        // Bytes 1 to 96 give a known payload to compare after decryption.
        byte[] encodedAudio = Enumerable.Range(1, 96).Select(static value => checked((byte)value)).ToArray();
        Dictionary<ulong, byte[]> packets = new();
        try
        {
            // Sending 3 before 2 makes the window take its backward path for 2.
            ulong[] sendOrder = [1, 3, 2];
            foreach (ulong sequence in sendOrder)
                packets[sequence] = PrivateVoicePacketCodec.Seal(key, noncePrefix, sessionHandle, PrivateVoicePacketCodec.UplinkPacket, sequence, encodedAudio);
            using UdpClient receiver = new(AddressFamily.InterNetwork);
            // Port 0 lets the OS pick a free port, and both sockets stay on the loopback address.
            receiver.Client.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            IPEndPoint receiverEndpoint = (IPEndPoint)(receiver.Client.LocalEndPoint ?? throw new InvalidOperationException("UDP receiver endpoint was absent."));
            using UdpClient sender = new(AddressFamily.InterNetwork);
            sender.Client.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            // Connecting fixes the remote endpoint, so SendAsync needs no address.
            sender.Connect(receiverEndpoint);
            foreach (ulong sequence in sendOrder)
                if (await sender.SendAsync(packets[sequence], packets[sequence].Length) != PrivateVoicePacketCodec.PacketBytes) throw new InvalidOperationException("UDP datagram send length differed.");
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
            PrivateVoiceUdpReplayWindow replayWindow = new();
            HashSet<ulong> receivedSequences = [];
            for (int received = 0; received < sendOrder.Length; received++)
            {
                // All three receives share one 5-second timeout; if it expires, WaitAsync throws
                // and the test fails.
                UdpReceiveResult result = await receiver.ReceiveAsync().WaitAsync(timeout.Token);
                if (result.Buffer.Length != PrivateVoicePacketCodec.PacketBytes) throw new InvalidOperationException("UDP datagram boundary was not preserved.");
                (ulong sequence, byte[] encoded) = PrivateVoicePacketCodec.Open(key, noncePrefix, sessionHandle, PrivateVoicePacketCodec.UplinkPacket, result.Buffer);
                try
                {
                    if (!replayWindow.TryAccept(sequence)) throw new InvalidOperationException("A new UDP sequence was rejected.");
                    if (!encoded.SequenceEqual(encodedAudio)) throw new InvalidOperationException("UDP payload differed.");
                    // The set catches duplicates independently of the window and is compared with
                    // {1, 2, 3} afterwards.
                    if (!receivedSequences.Add(sequence)) throw new InvalidOperationException("A UDP sequence was duplicated.");
                }
                finally { CryptographicOperations.ZeroMemory(encoded); CryptographicOperations.ZeroMemory(result.Buffer); }
            }
            if (!receivedSequences.SetEquals(new ulong[] { 1, 2, 3 })) throw new InvalidOperationException("UDP sequence set differed.");
            // 2 was already accepted, so it is refused. 70 is 67 ahead of 3, which resets the
            // bitmap. 1 is then 69 behind, outside the window, and refused.
            if (replayWindow.TryAccept(2)) throw new InvalidOperationException("A replayed UDP sequence was accepted.");
            if (!replayWindow.TryAccept(70)) throw new InvalidOperationException("A forward UDP sequence was rejected.");
            if (replayWindow.TryAccept(1)) throw new InvalidOperationException("An expired UDP sequence was accepted.");
            byte[] tampered = packets[1].ToArray();
            // Flipping one bit in a copy of packet 1 must make Open throw CryptographicException;
            // any other exception type propagates and fails the test.
            tampered[100] ^= 0x01;
            bool tamperRejected = false;
            try
            {
                byte[] rejected = PrivateVoicePacketCodec.Open(key, noncePrefix, sessionHandle, PrivateVoicePacketCodec.UplinkPacket, tampered).Item2;
                CryptographicOperations.ZeroMemory(rejected);
            }
            catch (CryptographicException) { tamperRejected = true; }
            finally { CryptographicOperations.ZeroMemory(tampered); }
            if (!tamperRejected) throw new InvalidOperationException("A tampered UDP packet was accepted.");
            Console.WriteLine("client_version=0.16.0");
            Console.WriteLine("udp_socket_family=IPv4");
            Console.WriteLine("udp_network_scope=LOOPBACK_ONLY");
            Console.WriteLine("udp_datagram_bytes=600");
            Console.WriteLine("udp_datagram_boundary=PASS");
            Console.WriteLine("udp_chacha20_poly1305=PASS");
            Console.WriteLine("udp_header_authentication=PASS");
            Console.WriteLine("udp_out_of_order_sequence_window=PASS");
            Console.WriteLine("udp_replay_rejection=PASS");
            Console.WriteLine("udp_old_sequence_rejection=PASS");
            Console.WriteLine("udp_tamper_rejection=PASS");
            Console.WriteLine("external_udp_connection_attempted=NO");
            Console.WriteLine("audio_capture_attempted=NO");
            Console.WriteLine("PRIVATE_VOICE_UDP_FOUNDATION_SELF_TEST=PASS");
            return 0;
        }
        finally
        {
            // Runs whether the test passes or throws, so no key or packet bytes stay in memory.
            foreach (byte[] packet in packets.Values) CryptographicOperations.ZeroMemory(packet);
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(noncePrefix);
            CryptographicOperations.ZeroMemory(sessionHandle);
            CryptographicOperations.ZeroMemory(encodedAudio);
        }
    }
}

internal sealed record PrivateVoiceUdpAudioSendMetrics(
    int Frames,
    int MicrophoneFrames,
    int SilenceFallbackFrames,
    int MaximumEncodedBytes,
    double MeanIntervalMilliseconds,
    double MaximumSourceRms,
    double MeanSourceRms);

internal sealed record PrivateVoiceUdpAudioPlaybackMetrics(
    int Frames,
    int NetworkDatagrams,
    int ConcealedFrames,
    int MaximumBufferedFrames,
    double MaximumRms,
    double MeanRms,
    int PlaybackBytesQueued);
