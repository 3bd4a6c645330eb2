/*
 * Enrolls this device with a voice API and then requests signed voice sessions from it. Enrollment
 * sends the public key of a local device identity, opens an activation page, and polls with a
 * signature over the server's challenge until approval. It then stores the device credential,
 * device id and expiry as three named entries in a credential store. Session requests read those
 * entries back, sign a message built from a timestamp, a nonce and the body hash with the same
 * identity, and send it with the credential and headers. Byte buffers holding secrets are zeroed
 * in finally blocks, and a 401 clears all three entries so enrollment must run again.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrasaLin;

/// <summary>
/// Fields are nullable because only an approved poll carries the device id, credential and expiry;
/// the other statuses leave them out.
/// </summary>
sealed record EnrollmentPollResponse([property: JsonPropertyName("status")] string Status, [property: JsonPropertyName("deviceId")] string? DeviceId, [property: JsonPropertyName("deviceCredential")] string? DeviceCredential, [property: JsonPropertyName("expiresAtUnix")] long? ExpiresAtUnix);
sealed record SessionRequest([property: JsonPropertyName("clientVersion")] string ClientVersion);
sealed record SessionResponse([property: JsonPropertyName("status")] string Status, [property: JsonPropertyName("host")] string? Host, [property: JsonPropertyName("port")] int? Port, [property: JsonPropertyName("ticketEnvelope")] JsonElement TicketEnvelope);
sealed class VoiceApiClient : IDisposable
{
    /// <summary>
    /// The three store entry names are shared by enrollment, the validity check, session requests
    /// and clearing, so they must stay in step.
    /// </summary>
    private const string CredentialName = "device-credential";
    private const string DeviceIdName = "device-id";
    private const string ExpiryName = "device-credential-expires-unix";
    private readonly HttpClient http;
    private readonly CredentialManagerStore store = new();
    public VoiceApiClient()
    {
        // Cookies are off, so no server state rides along between calls; responses in any
        // supported compression are decoded.
        var handler = new HttpClientHandler { UseCookies = false, AutomaticDecompression = DecompressionMethods.All };
        // Relative paths such as "enrollment/start" and "session" resolve against this base
        // address, and each request has 15 seconds.
        http = new HttpClient(handler) { BaseAddress = VoiceProductConfiguration.VoiceApiBase, Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DrasaLin/" + VoiceProductConfiguration.ClientVersion);
    }
    public bool HasValidCredential()
    {
        var credential = store.Read(CredentialName); var deviceId = store.Read(DeviceIdName); var expiry = store.Read(ExpiryName);
        // Valid only with more than 60 seconds left: at now = 1000, an expiry of 1060 fails and
        // 1061 passes. NumberStyles.None rejects signs and whitespace, so "-5" or " 1061" fail.
        try { return credential != null && deviceId != null && expiry != null && long.TryParse(Encoding.ASCII.GetString(expiry), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60L; }
        finally { Zero(credential); Zero(deviceId); Zero(expiry); }
    }
    public async Task EnrollAsync(CancellationToken cancellationToken)
    {
        using var identity = DeviceIdentity.OpenOrCreate();
        var publicSpki = identity.ExportPublicSpki();
        EnrollmentStartResponse? start;
        try
        {
            using var response = await http.PostAsJsonAsync("enrollment/start", new EnrollmentStartRequest(VoiceBase64Url.Encode(publicSpki), VoiceProductConfiguration.ClientVersion), JsonConfiguration.Options, cancellationToken);
            response.EnsureSuccessStatusCode();
            start = await response.Content.ReadFromJsonAsync<EnrollmentStartResponse>(JsonConfiguration.Options, cancellationToken);
        }
        finally { CryptographicOperations.ZeroMemory(publicSpki); }
        // The start reply must be schema 1, have non-blank ids, secret and challenge, an absolute
        // https activation link, and an expiry still in the future.
        if (start is null || start.SchemaVersion != 1 || string.IsNullOrWhiteSpace(start.EnrollmentId) || string.IsNullOrWhiteSpace(start.PollSecret) ||
            string.IsNullOrWhiteSpace(start.Challenge) || !Uri.TryCreate(start.ActivationUrl, UriKind.Absolute, out var activation) ||
            activation.Scheme != Uri.UriSchemeHttps || start.ExpiresAtUnix <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            throw new InvalidDataException("Enrollment response was invalid.");
        // Signed once here and reused on every poll; the server's enrollment id and challenge bind
        // the signature to this enrollment.
        var proofMessage = Encoding.ASCII.GetBytes("DRASALIN-ENROLLMENT-V1\n" + start.EnrollmentId + "\n" + start.Challenge);
        var signature = identity.Sign(proofMessage);
        try
        {
            // Shell execution hands the https link to the system's default handler, normally the
            // browser.
            Process.Start(new ProcessStartInfo { FileName = activation.ToString(), UseShellExecute = true });
            // Polling stops at the server-given expiry; cancelling the token ends it early by
            // throwing from Task.Delay or the request.
            while (DateTimeOffset.UtcNow.ToUnixTimeSeconds() < start.ExpiresAtUnix)
            {
                await Task.Delay(VoiceProductConfiguration.EnrollmentPollInterval, cancellationToken);
                using var response = await http.PostAsJsonAsync("enrollment/poll", new EnrollmentPollRequest(start.EnrollmentId, start.PollSecret, VoiceBase64Url.Encode(signature)), JsonConfiguration.Options, cancellationToken);
                var poll = await response.Content.ReadFromJsonAsync<EnrollmentPollResponse>(JsonConfiguration.Options, cancellationToken);
                // HTTP 202 with status "pending" means not yet approved, so the loop waits and
                // polls again.
                if (response.StatusCode == HttpStatusCode.Accepted && poll?.Status == "pending") continue;
                if (response.StatusCode == HttpStatusCode.Gone || poll?.Status == "expired") throw new TimeoutException("Steam device approval expired.");
                // An approval must carry a device id, a credential and an expiry more than 60
                // seconds ahead, the same margin HasValidCredential applies.
                if (!response.IsSuccessStatusCode || poll?.Status is not "approved" || string.IsNullOrWhiteSpace(poll.DeviceId) || string.IsNullOrWhiteSpace(poll.DeviceCredential) || poll.ExpiresAtUnix is null || poll.ExpiresAtUnix <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60L)
                    throw new InvalidDataException("Enrollment approval was invalid.");
                // The expiry is stored as plain ASCII digits so HasValidCredential can parse it
                // back with NumberStyles.None.
                var credential = Encoding.UTF8.GetBytes(poll.DeviceCredential); var deviceId = Encoding.UTF8.GetBytes(poll.DeviceId); var expiry = Encoding.ASCII.GetBytes(poll.ExpiresAtUnix.Value.ToString(CultureInfo.InvariantCulture));
                try { store.Write(CredentialName, credential); store.Write(DeviceIdName, deviceId); store.Write(ExpiryName, expiry); return; }
                finally { Zero(credential); Zero(deviceId); Zero(expiry); }
            }
            throw new TimeoutException("Steam device approval timed out.");
        }
        finally { CryptographicOperations.ZeroMemory(proofMessage); CryptographicOperations.ZeroMemory(signature); }
    }
    public async Task<(string Status, AlphaSessionInput? Input)> RequestSessionAsync(CancellationToken cancellationToken)
    {
        var credential = store.Read(CredentialName); var deviceIdBytes = store.Read(DeviceIdName);
        // Either entry missing returns sign_in_required without any network call; the stored
        // expiry is not checked here.
        if (credential is null || deviceIdBytes is null) { Zero(credential); Zero(deviceIdBytes); return ("sign_in_required", null); }
        using var identity = DeviceIdentity.OpenOrCreate();
        try
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(new SessionRequest(VoiceProductConfiguration.ClientVersion), JsonConfiguration.Options);
            // Milliseconds here, while the stored expiry is in seconds.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
            var nonce = RandomNumberGenerator.GetBytes(16); var nonceValue = VoiceBase64Url.Encode(nonce);
            var deviceId = Encoding.UTF8.GetString(deviceIdBytes); var credentialText = Encoding.UTF8.GetString(credential);
            // The hash covers the exact bytes sent, as lowercase hex.
            var bodyHash = SHA256.HashData(body); var bodyHex = Convert.ToHexString(bodyHash).ToLowerInvariant();
            // Prefix, method, path, timestamp, nonce and body hash are joined by newlines; any
            // change to these parts or their order breaks verification on the server side.
            var signedMessage = Encoding.UTF8.GetBytes("DRASALIN-REQUEST-V1\nPOST\n/api/voice/v1/session\n" + timestamp + "\n" + nonceValue + "\n" + bodyHex);
            var signature = identity.Sign(signedMessage);
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, "session");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentialText);
                request.Headers.Add("x-boneyard-device-id", deviceId);
                request.Headers.Add("x-boneyard-timestamp", timestamp);
                request.Headers.Add("x-boneyard-nonce", nonceValue);
                request.Headers.Add("x-boneyard-signature", VoiceBase64Url.Encode(signature));
                // The serialized bytes are sent as they are, so the body matches the hash inside
                // the signature.
                request.Content = new ByteArrayContent(body);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                // Reading only headers first lets the status be checked before the body is
                // touched.
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                // A 401 wipes every stored entry, so HasValidCredential then returns false and the
                // next call needs a fresh enrollment. It is checked before the body is read, which
                // a 401 may leave empty.
                if (response.StatusCode == HttpStatusCode.Unauthorized) { ClearLocalCredential(); return ("sign_in_required", null); }
                var session = await response.Content.ReadFromJsonAsync<SessionResponse>(JsonConfiguration.Options, cancellationToken);
                // A missing or blank status is reported as temporarily_unavailable rather than
                // thrown.
                if (session is null || string.IsNullOrWhiteSpace(session.Status)) return ("temporarily_unavailable", null);
                // Any status other than "issued" is passed back as is, whatever the HTTP code.
                if (session.Status is not "issued") return (session.Status, null);
                // An issued session needs a success code, a host, a port from 1 to 65535 and an
                // object ticket envelope.
                if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(session.Host) || session.Port is null or < 1 or > 65535 || session.TicketEnvelope.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("Voice session response was invalid.");
                // Clone gives an element that stays usable after the response's JSON document is
                // gone.
                return ("issued", new AlphaSessionInput(session.Host, session.Port.Value, session.TicketEnvelope.Clone()));
            }
            finally { CryptographicOperations.ZeroMemory(body); CryptographicOperations.ZeroMemory(nonce); CryptographicOperations.ZeroMemory(bodyHash); CryptographicOperations.ZeroMemory(signedMessage); CryptographicOperations.ZeroMemory(signature); }
        }
        finally { Zero(credential); Zero(deviceIdBytes); }
    }
    /// <summary>
    /// Removes all three entries, so HasValidCredential returns false and RequestSessionAsync
    /// returns sign_in_required until the next enrollment.
    /// </summary>
    public void ClearLocalCredential() { store.Delete(CredentialName); store.Delete(DeviceIdName); store.Delete(ExpiryName); }
    public void Dispose() => http.Dispose();
    /// <summary>
    /// Accepts null because store reads return null for absent entries.
    /// </summary>
    private static void Zero(byte[]? value) { if (value is not null) CryptographicOperations.ZeroMemory(value); }
}
