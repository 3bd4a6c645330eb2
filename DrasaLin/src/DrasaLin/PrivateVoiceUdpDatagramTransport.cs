using System.Net.Sockets;
using System.Security.Cryptography;

namespace DrasaLin;

internal sealed record PrivateVoiceUdpSessionParameters(
    string Transport,
    string MediaTransport,
    string MediaHost,
    int MediaPort,
    int PublicMediaPort,
    int JitterBufferFrames,
    int PacketBytes,
    int PacketIntervalMilliseconds,
    int UplinkChannels,
    int DownlinkChannels,
    string SpatialModel,
    ServerVoiceMuteState VoiceMute,
    bool IdleMediaSuppressionEnabled,
    int IdleKeepaliveIntervalMilliseconds);

internal sealed record PrivateVoiceUdpDatagramResult(ulong Sequence, byte[] EncodedAudio);

/// <summary>
/// One UDP socket to the media endpoint. Uplink audio goes out sealed as 600-byte packets; a
/// downlink datagram that does not open, or that the replay window refuses, is dropped and the
/// next one awaited. The key arrays belong to the session, which zeroes them.
/// </summary>
internal sealed class PrivateVoiceUdpDatagramTransport : IAsyncDisposable
{
    private const byte UplinkPacketType = PrivateVoicePacketCodec.UplinkPacket;
    private const byte DownlinkPacketType = PrivateVoicePacketCodec.DownlinkPacket;
    private readonly byte[] mediaKey;
    private readonly byte[] uplinkNoncePrefix;
    private readonly byte[] downlinkNoncePrefix;
    private readonly byte[] sessionHandle;
    /// <summary>
    /// The socket is IPv4 only, so the host must resolve to an IPv4 address. Connecting also fixes
    /// the peer, so datagrams from other endpoints are not delivered.
    /// </summary>
    private readonly UdpClient socket = new(AddressFamily.InterNetwork);
    private readonly PrivateVoiceUdpReplayWindow replayWindow = new();
    /// <summary>
    /// A receive left pending by a cancelled wait is kept, so its datagram is not lost.
    /// </summary>
    private Task<UdpReceiveResult>? pendingReceive;

    public PrivateVoiceUdpDatagramTransport(byte[] mediaKey, byte[] uplinkNoncePrefix, byte[] downlinkNoncePrefix,
        byte[] sessionHandle, string host, int port)
    {
        this.mediaKey = mediaKey;
        this.uplinkNoncePrefix = uplinkNoncePrefix;
        this.downlinkNoncePrefix = downlinkNoncePrefix;
        this.sessionHandle = sessionHandle;
        socket.Connect(host, port);
    }

    public async Task SendUplinkAsync(ulong sequence, byte[] encodedAudio, CancellationToken cancellationToken)
    {
        // This SendAsync overload takes no token, so cancellation is checked once, before sealing.
        cancellationToken.ThrowIfCancellationRequested();
        byte[] packet = PrivateVoicePacketCodec.Seal(mediaKey, uplinkNoncePrefix, sessionHandle, UplinkPacketType, sequence, encodedAudio);
        try
        {
            if (await socket.SendAsync(packet, packet.Length).ConfigureAwait(false) != packet.Length)
                throw new InvalidOperationException("UDP uplink datagram was truncated.");
        }
        finally { CryptographicOperations.ZeroMemory(packet); }
    }

    public async Task<PrivateVoiceUdpDatagramResult> ReceiveDownlinkAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            // A receive left by a cancelled wait is resumed rather than a second one started.
            pendingReceive ??= socket.ReceiveAsync();
            // WaitAsync cancels only the wait, and the receive stays in pendingReceive.
            UdpReceiveResult received = await pendingReceive.WaitAsync(cancellationToken).ConfigureAwait(false);
            pendingReceive = null;
            ulong sequence;
            byte[] encodedAudio;
            try
            {
                (sequence, encodedAudio) = PrivateVoicePacketCodec.Open(mediaKey, downlinkNoncePrefix, sessionHandle, DownlinkPacketType, received.Buffer);
            }
            catch (Exception exception) when (exception is CryptographicException or ArgumentException)
            {
                // A datagram that fails to open never reaches the replay window, so it cannot move
                // the window.
                continue;
            }
            finally { CryptographicOperations.ZeroMemory(received.Buffer); }
            // Accepted audio goes to the caller, who must zero it; refused audio is zeroed below.
            if (replayWindow.TryAccept(sequence))
            {
                return new PrivateVoiceUdpDatagramResult(sequence, encodedAudio);
            }
            CryptographicOperations.ZeroMemory(encodedAudio);
        }
    }

    public ValueTask DisposeAsync()
    {
        // Disposal only closes the socket; the key arrays are left for the session to zero.
        socket.Dispose();
        return ValueTask.CompletedTask;
    }
}
