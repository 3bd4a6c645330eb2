/*
 * Packs Opus voice into fixed 600-byte packets encrypted and authenticated with ChaCha20-Poly1305,
 * and converts between 20 ms PCM frames and Opus. PrivateVoiceOpusCodec limits each encoded frame
 * to 553 bytes, which is exactly the audio room a packet's plaintext leaves. Seal pads that audio
 * with random bytes and encrypts it under a nonce built from the caller's prefix and the packet
 * sequence. Open checks the clear header and then decrypts. The header is associated data, so a
 * changed magic, type, handle or sequence makes decryption fail.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

/// <summary>
/// Holds one Concentus encoder and decoder for a fixed channel count. Opus carries state from frame
/// to frame, so the frames of one stream go through the same instance, in order.
/// </summary>
internal sealed class PrivateVoiceOpusCodec
{
    /// <summary>
    /// 960 samples per channel is 20 ms at the 48 kHz rate used below.
    /// </summary>
    private const int FrameSamples = 960;
    /// <summary>
    /// Tied to the packet's audio capacity, so every frame returned by Encode fits into Seal.
    /// </summary>
    private const int MaximumEncodedBytes = PrivateVoicePacketCodec.MaximumEncodedBytes;
    private readonly int channels;
    private readonly Concentus.Structs.OpusEncoder encoder;
    private readonly Concentus.Structs.OpusDecoder decoder;

    public PrivateVoiceOpusCodec(int channels = 1)
    {
        if (channels < 1 || channels > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }
        this.channels = channels;
        encoder = new Concentus.Structs.OpusEncoder(
            48000, channels, Concentus.Enums.OpusApplication.OPUS_APPLICATION_VOIP);
        decoder = new Concentus.Structs.OpusDecoder(48000, channels);
        // 32 kbit/s for mono and 64 kbit/s for stereo. Constrained VBR lets the size vary per
        // frame, and the 553-byte buffer in Encode still caps each frame.
        encoder.Bitrate = channels == 1 ? 32000 : 64000;
        encoder.UseVBR = true;
        encoder.UseConstrainedVBR = true;
        encoder.Complexity = 10;
    }

    /// <summary>
    /// Takes one interleaved 20 ms frame: 960 shorts for mono or 1920 for stereo. Returns a trimmed
    /// copy holding only the encoded bytes.
    /// </summary>
    public byte[] Encode(short[] pcm)
    {
        if (pcm.Length != FrameSamples * channels)
        {
            throw new ArgumentException(
                "PCM frame length did not match the channel count.",
                nameof(pcm));
        }
        byte[] buffer = new byte[MaximumEncodedBytes];
        int encoded = encoder.Encode(
            pcm, 0, FrameSamples, buffer, 0, buffer.Length);
        // A zero or negative result is treated as failure. The range slice below needs a length
        // inside the buffer.
        if (encoded <= 0 || encoded > buffer.Length)
        {
            throw new InvalidOperationException("Opus encoded length was invalid.");
        }
        return buffer[..encoded];
    }

    /// <summary>
    /// Accepts 1 to 553 bytes, the range Open returns for a non-empty frame, and yields one
    /// interleaved frame of 960 × channels shorts.
    /// </summary>
    public short[] Decode(byte[] encoded)
    {
        if (encoded.Length == 0 ||
            encoded.Length > MaximumEncodedBytes)
        {
            throw new ArgumentException(
                "Encoded Opus frame length was invalid.",
                nameof(encoded));
        }
        short[] pcm = new short[FrameSamples * channels];
        int decodedSamples = decoder.Decode(
            encoded, 0, encoded.Length, pcm, 0,
            FrameSamples, false);
        // The decoder counts samples per channel, so stereo output is also compared with 960.
        if (decodedSamples != FrameSamples)
        {
            throw new InvalidOperationException(
                "Decoded Opus frame was not 960 samples.");
        }
        return pcm;
    }
}

internal static class PrivateVoicePacketCodec
{
    /// <summary>
    /// Layout: a 29-byte clear header (4 magic, 1 type, 16 session handle, 8 big-endian sequence),
    /// then 555 bytes of ciphertext and a 16-byte tag, for 600 in all. The plaintext is a 2-byte
    /// big-endian length followed by up to 553 audio bytes.
    /// </summary>
    public const int PacketBytes = 600;
    public const int HeaderBytes = 29;
    public const int TagBytes = 16;
    public const int PlaintextBytes = 555;
    public const int MaximumEncodedBytes = 553;
    public const byte UplinkPacket = 1;
    public const byte DownlinkPacket = 2;
    private static readonly byte[] Magic =
        System.Text.Encoding.ASCII.GetBytes("BYM1");

    public static byte[] Seal(
        byte[] key,
        byte[] noncePrefix,
        byte[] sessionHandle,
        byte packetType,
        ulong sequence,
        byte[] encodedAudio)
    {
        ValidateKeyMaterial(key, noncePrefix, sessionHandle);
        if (packetType != UplinkPacket && packetType != DownlinkPacket)
        {
            throw new ArgumentOutOfRangeException(nameof(packetType));
        }
        // && binds tighter than ||. An empty payload is refused unless the packet is uplink, and a
        // payload over 553 bytes is always refused.
        if (encodedAudio.Length == 0 && packetType != UplinkPacket
            || encodedAudio.Length > MaximumEncodedBytes)
        {
            throw new ArgumentException(
                "Encoded audio length was invalid.",
                nameof(encodedAudio));
        }

        byte[] header = new byte[HeaderBytes];
        Magic.CopyTo(header, 0);
        header[4] = packetType;
        sessionHandle.CopyTo(header, 5);
        // The sequence sits at offset 21, just after the 16-byte handle that starts at 5.
        BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(21, 8), sequence);

        byte[] plaintext = new byte[PlaintextBytes];
        BinaryPrimitives.WriteUInt16BigEndian(
            plaintext.AsSpan(0, 2),
            checked((ushort)encodedAudio.Length));
        encodedAudio.CopyTo(plaintext, 2);
        // Random filler after the audio gives every packet the same size. A 553-byte payload
        // leaves nothing to fill.
        RandomNumberGenerator.Fill(plaintext.AsSpan(2 + encodedAudio.Length));

        // The nonce is prefix plus sequence, so each sequence value must be sealed only once per
        // key and prefix.
        byte[] nonce = BuildNonce(noncePrefix, sequence);
        byte[] ciphertext = new byte[PlaintextBytes];
        byte[] tag = new byte[TagBytes];
        using (var aead = new ChaCha20Poly1305(key))
        {
            // The header goes out in clear but is covered by the tag as associated data.
            aead.Encrypt(nonce, plaintext, ciphertext, tag, header);
        }
        byte[] packet = new byte[PacketBytes];
        header.CopyTo(packet, 0);
        ciphertext.CopyTo(packet, HeaderBytes);
        tag.CopyTo(packet, HeaderBytes + PlaintextBytes);
        // Clears the plaintext and nonce buffers once the packet is assembled.
        CryptographicOperations.ZeroMemory(plaintext);
        CryptographicOperations.ZeroMemory(nonce);
        return packet;
    }

    /// <summary>
    /// The clear-text fields are checked before decrypting. Every mismatch throws, and a header
    /// mismatch raises a CryptographicException, the same type as a failed tag.
    /// </summary>
    public static (ulong Sequence, byte[] EncodedAudio) Open(
        byte[] key,
        byte[] noncePrefix,
        byte[] expectedSessionHandle,
        byte expectedPacketType,
        byte[] packet)
    {
        ValidateKeyMaterial(key, noncePrefix, expectedSessionHandle);
        if (packet.Length != PacketBytes)
        {
            throw new ArgumentException(
                "Media packet length was invalid.",
                nameof(packet));
        }
        if (!packet.AsSpan(0, 4).SequenceEqual(Magic))
        {
            throw new CryptographicException(
                "Media packet magic was invalid.");
        }
        if (packet[4] != expectedPacketType)
        {
            throw new CryptographicException(
                "Media packet type was invalid.");
        }
        // FixedTimeEquals takes the same time wherever the bytes differ.
        if (!CryptographicOperations.FixedTimeEquals(
            packet.AsSpan(5, TagBytes),
            expectedSessionHandle))
        {
            throw new CryptographicException(
                "Media session handle was invalid.");
        }
        ulong sequence = BinaryPrimitives.ReadUInt64BigEndian(
            packet.AsSpan(21, 8));
        byte[] nonce = BuildNonce(noncePrefix, sequence);
        byte[] plaintext = new byte[PlaintextBytes];
        using (var aead = new ChaCha20Poly1305(key))
        {
            aead.Decrypt(
                nonce,
                packet.AsSpan(HeaderBytes, PlaintextBytes),
                packet.AsSpan(HeaderBytes + PlaintextBytes, TagBytes),
                plaintext,
                packet.AsSpan(0, HeaderBytes));
        }
        // The 16-bit length could name up to 65535 bytes, so it is bounded before slicing. Uplink
        // may carry length 0, which yields an empty array.
        int audioLength = BinaryPrimitives.ReadUInt16BigEndian(
            plaintext.AsSpan(0, 2));
        if (audioLength <= 0 && expectedPacketType != UplinkPacket
            || audioLength > MaximumEncodedBytes)
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(nonce);
            throw new CryptographicException(
                "Encoded audio length was invalid.");
        }
        byte[] audio = plaintext.AsSpan(2, audioLength).ToArray();
        CryptographicOperations.ZeroMemory(plaintext);
        CryptographicOperations.ZeroMemory(nonce);
        return (sequence, audio);
    }

    /// <summary>
    /// 32 bytes is the ChaCha20-Poly1305 key size. The 4-byte prefix plus the 8-byte sequence makes
    /// the 12-byte nonce, and the 16-byte handle fills header bytes 5 to 20.
    /// </summary>
    private static void ValidateKeyMaterial(
        byte[] key, byte[] noncePrefix, byte[] sessionHandle)
    {
        if (key.Length != 32)
        {
            throw new ArgumentException(
                "Media key must contain 32 bytes.",
                nameof(key));
        }
        if (noncePrefix.Length != 4)
        {
            throw new ArgumentException(
                "Nonce prefix must contain four bytes.",
                nameof(noncePrefix));
        }
        if (sessionHandle.Length != TagBytes)
        {
            throw new ArgumentException(
                "Session handle must contain 16 bytes.",
                nameof(sessionHandle));
        }
    }

    /// <summary>
    /// Example: prefix P with sequence 1 gives P followed by 00 00 00 00 00 00 00 01.
    /// </summary>
    private static byte[] BuildNonce(
        byte[] noncePrefix, ulong sequence)
    {
        byte[] nonce = new byte[12];
        noncePrefix.CopyTo(nonce, 0);
        BinaryPrimitives.WriteUInt64BigEndian(
            nonce.AsSpan(4, 8), sequence);
        return nonce;
    }
}
