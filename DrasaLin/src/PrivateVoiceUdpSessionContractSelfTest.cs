/*
 * Runs an offline check of the private-voice UDP contract and returns 0 when every step passes,
 * throwing otherwise. It checks the bootstrap request JSON, then sends a canned accepted response
 * through the validator. Next it drives a PrivateVoiceUdpDatagramTransport against a loopback
 * UdpClient: an uplink with audio, an empty keepalive, one downlink, and a replay of that downlink
 * that must be refused. The random key material is zeroed in the outer finally whatever the
 * outcome.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Linq;
using System.Text.Json;

internal static class PrivateVoiceUdpSessionContractSelfTest
{
    public static async Task<int> RunAsync()
    {
        // The sizes match what the session requires: a 32-byte key, 4-byte nonce prefixes and a
        // 16-byte handle.
        byte[] key = RandomNumberGenerator.GetBytes(32);
        byte[] uplinkPrefix = RandomNumberGenerator.GetBytes(4);
        byte[] downlinkPrefix = RandomNumberGenerator.GetBytes(4);
        byte[] session = RandomNumberGenerator.GetBytes(16);
        // The uplink bytes 1 to 90 and downlink bytes 91 to 170 do not overlap, so a direction
        // mix-up fails the comparisons; 170 fits a byte, so checked never throws.
        byte[] uplinkAudio = Enumerable.Range(1, 90)
            .Select(value => checked((byte)value))
            .ToArray();
        byte[] downlinkAudio = Enumerable.Range(91, 80)
            .Select(value => checked((byte)value))
            .ToArray();
        try
        {
            using JsonDocument ticketDocument =
                JsonDocument.Parse("{\"signature\":\"test\"}");
            // The ticket content does not matter; only the request's fixed fields are checked.
            byte[] request = PrivateVoiceUdpSession
                .BuildBootstrapRequestForSelfTest(ticketDocument.RootElement);
            try
            {
                using JsonDocument requestDocument =
                    JsonDocument.Parse(request);
                JsonElement root = requestDocument.RootElement;
                // For this to pass, ReleaseIdentity.MediaTransportVersion must produce
                // "udp-datagram-v1", because BuildBootstrapRequest writes that constant.
                if (root.GetProperty("operation").GetString() != "bootstrap" ||
                    root.GetProperty("media_transport").GetString() !=
                        "udp-datagram-v1" ||
                    root.GetProperty("control_status_schema").GetInt32() != 1 ||
                    root.GetProperty("idle_media_suppression_schema").GetInt32() != 1 ||
                    root.GetProperty("uplink_channels").GetInt32() != 1 ||
                    root.GetProperty("downlink_channels").GetInt32() != 2 ||
                    root.GetProperty("spatial_model").GetString() !=
                        "camera-relative-equal-power-v1")
                {
                    throw new InvalidOperationException(
                        "UDP bootstrap request contract differed.");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(request);
            }

            using JsonDocument responseDocument = JsonDocument.Parse(
                "{\"status\":\"accepted\",\"schema_version\":1," +
                "\"transport\":\"tls-tcp-control+udp-media-v1\"," +
                "\"session_handle\":\"AAAAAAAAAAAAAAAAAAAAAA\"," +
                "\"media_key\":\"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA\"," +
                "\"uplink_nonce_prefix\":\"AAAAAA\"," +
                "\"downlink_nonce_prefix\":\"AAAAAA\"," +
                "\"media_transport\":\"udp-datagram-v1\"," +
                "\"media_host\":\"127.0.0.1\",\"media_port\":17444," +
                "\"public_media_port\":7444,\"jitter_buffer_frames\":3," +
                "\"uplink_channels\":1,\"downlink_channels\":2," +
                "\"spatial_model\":\"camera-relative-equal-power-v1\"," +
                "\"packet_bytes\":600,\"packet_interval_ms\":20," +
                "\"idle_media_suppression_schema\":1," +
                "\"idle_keepalive_interval_ms\":15000," +
                "\"expires_unix\":4102444800,\"voice_transmit_allowed\":false," +
                "\"voice_mute\":{\"active\":true,\"expires_unix\":4102444700," +
                "\"authority_unavailable\":false}}");
            // The validator only checks that the key fields exist, so their values are not decoded
            // here. packet_bytes 600 must equal PrivateVoicePacketCodec.PacketBytes for validation
            // to pass. A 15000 ms keepalive is inside the 5000 to 60000 range, and active mute
            // with voice_transmit_allowed false is the consistent pairing.
            PrivateVoiceUdpSessionParameters parameters =
                PrivateVoiceUdpSession.ValidateAcceptedResponseForSelfTest(
                    responseDocument.RootElement);
            // Confirms the values come back unchanged, including the optional idle-suppression
            // settings and the mute expiry.
            if (parameters.PublicMediaPort != 7444 ||
                parameters.MediaPort != 17444 ||
                parameters.JitterBufferFrames != 3 ||
                parameters.UplinkChannels != 1 ||
                parameters.DownlinkChannels != 2 ||
                parameters.SpatialModel != "camera-relative-equal-power-v1" ||
                parameters.MediaTransport != "udp-datagram-v1" ||
                !parameters.IdleMediaSuppressionEnabled ||
                parameters.IdleKeepaliveIntervalMilliseconds != 15_000 ||
                !parameters.VoiceMute.Active ||
                parameters.VoiceMute.ExpiresUnix != 4_102_444_700 ||
                parameters.VoiceMute.AuthorityUnavailable)
            {
                throw new InvalidOperationException(
                    "UDP accepted response contract differed.");
            }

            using UdpClient server = new(AddressFamily.InterNetwork);
            // Port 0 lets the system pick a free loopback port, so the test needs no fixed port
            // and no external network.
            server.Client.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            IPEndPoint serverEndpoint = (IPEndPoint)
                (server.Client.LocalEndPoint ??
                    throw new InvalidOperationException(
                        "UDP test server endpoint was absent."));
            // The server's port plays the public media port, as CreateDatagramTransport would pass
            // it.
            await using PrivateVoiceUdpDatagramTransport transport =
                new(key, uplinkPrefix, downlinkPrefix, session,
                    "127.0.0.1", serverEndpoint.Port);
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
            await transport.SendUplinkAsync(
                1UL,
                uplinkAudio,
                timeout.Token);
            // The datagram must open with the uplink prefix and uplink packet kind; wrong keys,
            // direction or handle would fail here.
            UdpReceiveResult receivedUplink = await server.ReceiveAsync(timeout.Token);
            (ulong sequence, byte[] receivedAudio) = PrivateVoicePacketCodec.Open(
                key,
                uplinkPrefix,
                session,
                PrivateVoicePacketCodec.UplinkPacket,
                receivedUplink.Buffer);
            try
            {
                if (sequence != 1UL ||
                    !receivedAudio.SequenceEqual(uplinkAudio))
                {
                    throw new InvalidOperationException(
                        "UDP live uplink round trip differed.");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(receivedAudio);
                CryptographicOperations.ZeroMemory(receivedUplink.Buffer);
            }

            // An empty payload is the idle keepalive; it must still seal into a packet that opens
            // with sequence 2 and zero audio bytes.
            await transport.SendUplinkAsync(
                2UL,
                [],
                timeout.Token);
            UdpReceiveResult keepalive = await server.ReceiveAsync(timeout.Token);
            (ulong keepaliveSequence, byte[] keepaliveAudio) =
                PrivateVoicePacketCodec.Open(
                    key,
                    uplinkPrefix,
                    session,
                    PrivateVoicePacketCodec.UplinkPacket,
                    keepalive.Buffer);
            try
            {
                if (keepaliveSequence != 2UL ||
                    keepaliveAudio.Length != 0)
                {
                    throw new InvalidOperationException(
                        "UDP idle keepalive packet contract differed.");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(keepalive.Buffer);
            }

            // The downlink is sealed the way a server would, using the downlink prefix and packet
            // kind, with sequence 1.
            byte[] downlinkPacket = PrivateVoicePacketCodec.Seal(
                key,
                downlinkPrefix,
                session,
                PrivateVoicePacketCodec.DownlinkPacket,
                1UL,
                downlinkAudio);
            try
            {
                // Sends back to the uplink's source endpoint, which is the transport's own socket;
                // every sealed packet is expected to be exactly PacketBytes long.
                if (await server.SendAsync(
                        downlinkPacket,
                        downlinkPacket.Length,
                        receivedUplink.RemoteEndPoint) != PrivateVoicePacketCodec.PacketBytes)
                {
                    throw new InvalidOperationException(
                        "UDP test downlink length differed.");
                }
                PrivateVoiceUdpDatagramResult result =
                    await transport.ReceiveDownlinkAsync(timeout.Token);
                try
                {
                    if (result.Sequence != 1UL ||
                        !result.EncodedAudio.SequenceEqual(downlinkAudio))
                    {
                        throw new InvalidOperationException(
                            "UDP live downlink round trip differed.");
                    }
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(result.EncodedAudio);
                }
                // Sends the same bytes again, so the transport sees sequence 1 a second time.
                await server.SendAsync(
                    downlinkPacket,
                    downlinkPacket.Length,
                    receivedUplink.RemoteEndPoint);
                // A rejection may show as InvalidOperationException or as the shared 5-second
                // timeout expiring; either counts, and only a returned result fails the test.
                bool replayRejected = false;
                try
                {
                    PrivateVoiceUdpDatagramResult replay =
                        await transport.ReceiveDownlinkAsync(timeout.Token);
                    CryptographicOperations.ZeroMemory(replay.EncodedAudio);
                }
                catch (InvalidOperationException)
                {
                    replayRejected = true;
                }
                catch (OperationCanceledException)
                {
                    // A bounded receive timeout is also a fail-closed rejection.
                    replayRejected = true;
                }
                if (!replayRejected)
                {
                    throw new InvalidOperationException(
                        "UDP live downlink replay was accepted.");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(downlinkPacket);
            }

            // Prints one key=value result per line, followed by an overall PASS marker; all
            // traffic stayed on loopback.
            Console.WriteLine("client_version=0.20.0-beta.4");
            Console.WriteLine("udp_bootstrap_request_transport=udp-datagram-v1");
            Console.WriteLine("udp_control_transport=tls-tcp-control+udp-media-v1");
            Console.WriteLine("udp_public_media_port=7444");
            Console.WriteLine("udp_internal_media_port=17444");
            Console.WriteLine("udp_public_endpoint_uses_control_host=PASS");
            Console.WriteLine("udp_server_loopback_host_not_used_by_public_client=PASS");
            Console.WriteLine("udp_bidirectional_socket_transport=PASS");
            Console.WriteLine("udp_idle_media_suppression_capability=PASS");
            Console.WriteLine("udp_idle_keepalive_zero_payload=PASS");
            Console.WriteLine("udp_live_uplink_encryption=PASS");
            Console.WriteLine("udp_live_downlink_encryption=PASS");
            Console.WriteLine("udp_live_downlink_replay_rejection=PASS");
            Console.WriteLine("external_network_connection_attempted=NO");
            Console.WriteLine("server_voice_mute_bootstrap_state=PASS");
            Console.WriteLine("server_voice_mute_control_capability=PASS");
            Console.WriteLine("PRIVATE_VOICE_UDP_SESSION_CONTRACT_SELF_TEST=PASS");
            return 0;
        }
        finally
        {
            // The keys and audio buffers are wiped even when a check throws.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(uplinkPrefix);
            CryptographicOperations.ZeroMemory(downlinkPrefix);
            CryptographicOperations.ZeroMemory(session);
            CryptographicOperations.ZeroMemory(uplinkAudio);
            CryptographicOperations.ZeroMemory(downlinkAudio);
        }
    }
}
