// Stands in for the voice service's HTTPS API under https://voice-service.example/api/voice/v1/
// (device enrollment, the sign-in/activation page, signed session requests that issue control
// tickets, the update manifest and installer download) and for the operator's admin console,
// which listens on a separate loopback port.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace VoiceStandIn;

internal sealed record DeviceRecord(string DeviceId, string PublicKey, string CredentialSha256, long ExpiresAtUnix, long EnrolledAtUnix);

internal sealed class Enrollment
{
    public required string Id { get; init; }
    public required byte[] PollSecretHash { get; init; }
    public required string Challenge { get; init; }
    public required string ActivationToken { get; init; }
    public required byte[] PublicKeySpki { get; init; }
    public required long ExpiresAtUnix { get; init; }
    public volatile bool Approved;
}

/// <summary>Everything the HTTP side and the relay share; devices persist in the data folder.</summary>
internal sealed class ServiceState
{
    public static readonly string[] SessionStatuses = ["issued", "waiting_for_spawn", "server_not_ready", "upgrade_required", "sign_in_required"];
    public static readonly string[] UpdateModes = ["newer", "none", "badhash", "required"];
    private readonly object deviceLock = new();
    private readonly string devicesPath;
    private readonly Dictionary<string, DeviceRecord> devices;

    public ServiceState(StandInOptions options, CertificateMaterial certificates)
    {
        Options = options;
        Certificates = certificates;
        devicesPath = Path.Combine(options.DataDirectory, "devices.json");
        devices = File.Exists(devicesPath)
            ? (JsonSerializer.Deserialize<List<DeviceRecord>>(File.ReadAllText(devicesPath)) ?? []).ToDictionary(d => d.DeviceId)
            : [];
        if (options.InstallerPath is { } installer)
        {
            if (File.Exists(installer))
            {
                InstallerBytes = File.ReadAllBytes(installer);
                InstallerSha256 = Convert.ToHexString(SHA256.HashData(InstallerBytes)).ToLowerInvariant();
                Log($"installer={installer} bytes={InstallerBytes.Length} sha256={InstallerSha256}");
            }
            else Log($"installer {installer} does not exist; update-manifest answers 503");
        }
        else Log("no installer configured (--installer / VOICE_STANDIN_INSTALLER); update-manifest answers 503");
    }

    public StandInOptions Options { get; }
    public CertificateMaterial Certificates { get; }
    public VoiceRelay Relay { get; set; } = null!;
    public ConcurrentDictionary<string, Enrollment> Enrollments { get; } = new();
    public ConcurrentDictionary<string, long> SeenNonces { get; } = new();
    public byte[]? InstallerBytes { get; }
    public string? InstallerSha256 { get; }
    public volatile string UpdateMode = "newer";
    public volatile string SessionStatus = "issued";

    public DeviceRecord? FindDevice(string deviceId) { lock (deviceLock) return devices.GetValueOrDefault(deviceId); }
    public DeviceRecord[] AllDevices() { lock (deviceLock) return devices.Values.ToArray(); }
    public void AddDevice(DeviceRecord device) { lock (deviceLock) { devices[device.DeviceId] = device; SaveLocked(); } }
    public bool RemoveDevice(string deviceId) { lock (deviceLock) { var removed = devices.Remove(deviceId); if (removed) SaveLocked(); return removed; } }
    private void SaveLocked()
    {
        var temporary = devicesPath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(devices.Values.ToList(), new JsonSerializerOptions { WriteIndented = true }));
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temporary, devicesPath, true);
    }

    public void Log(string message) => Console.WriteLine($"[{DateTimeOffset.UtcNow:HH:mm:ss}] {message}");
}

internal static class HttpApi
{
    private const string ApiPrefix = "/api/voice/v1";
    private const long EnrollmentLifetimeSeconds = 600;
    private const long CredentialLifetimeSeconds = 30L * 24 * 3600;
    private const long RequestFreshnessMilliseconds = 120_000;
    private const string LatestVersion = "0.20.0-beta.6";
    private const string CurrentVersion = "0.20.0-beta.5";

    public static WebApplication Build(ServiceState state)
    {
        var options = state.Options;
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [], ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Logging.AddFilter("Microsoft.Extensions.Hosting", LogLevel.None);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.AddServerHeader = false;
            kestrel.Listen(options.BindAddress, options.HttpsPort, listen =>
            {
                listen.Protocols = HttpProtocols.Http1AndHttp2;
                // Mono's HttpClient speaks TLS 1.2, curl and .NET 1.3.
                listen.UseHttps(state.Certificates.Leaf, https => https.SslProtocols =
                    System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13);
            });
            kestrel.Listen(options.BindAddress, options.AdminPort);
        });
        var app = builder.Build();
        // The admin verbs answer only on the admin port, the public API only on the HTTPS port.
        app.Use(async (context, next) =>
        {
            var isAdminPort = context.Connection.LocalPort == options.AdminPort;
            if (isAdminPort != context.Request.Path.StartsWithSegments("/admin")) { context.Response.StatusCode = 404; return; }
            if (!isAdminPort) state.Log($"https {context.Request.Method} {context.Request.Path}");
            await next(context);
        });

        app.MapPost(ApiPrefix + "/enrollment/start", context => EnrollmentStart(state, context));
        app.MapPost(ApiPrefix + "/enrollment/poll", context => EnrollmentPoll(state, context));
        app.MapGet("/voice/activate/{token}", (string token) => Activate(state, token));
        app.MapPost(ApiPrefix + "/session", context => Session(state, context));
        app.MapGet(ApiPrefix + "/update-manifest", () => UpdateManifest(state));
        app.MapGet(ApiPrefix + "/update-installer/{filename}", (string filename) => UpdateInstaller(state, filename));
        app.MapGet("/voice/download", () => Results.Content(
            $"<!doctype html><title>DrasaLin download</title><h1>DrasaLin voice client</h1><p><a href=\"https://{StandInOptions.ServiceHost}{ApiPrefix}/update-installer/{InstallerFilename(state)}\">Download {LatestFor(state)}</a></p>",
            "text/html; charset=utf-8"));

        app.MapPost("/admin/{verb}", (string verb, HttpContext context) => Admin(state, verb, context));
        return app;
    }

    // ---- enrollment -------------------------------------------------------------------------

    private static async Task EnrollmentStart(ServiceState state, HttpContext context)
    {
        using var document = await ReadJsonAsync(context);
        var root = document?.RootElement;
        if (root is not { ValueKind: JsonValueKind.Object } ||
            !TryString(root.Value, "devicePublicKey", out var publicKeyText) ||
            !TryString(root.Value, "clientVersion", out var clientVersion) ||
            !Base64Url.TryDecode(publicKeyText, out var spki) ||
            !IsP256PublicKey(spki))
        {
            await WriteJson(context, 400, new JsonObject { ["status"] = "invalid_request" });
            return;
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var stale in state.Enrollments.Where(pair => pair.Value.ExpiresAtUnix < now - 60).ToArray())
            state.Enrollments.TryRemove(stale.Key, out _);
        var pollSecret = Base64Url.Random(32);
        var enrollment = new Enrollment
        {
            Id = "enr_" + Base64Url.Random(16),
            PollSecretHash = SHA256.HashData(Encoding.UTF8.GetBytes(pollSecret)),
            Challenge = Base64Url.Random(32),
            ActivationToken = Base64Url.Random(32),
            PublicKeySpki = spki,
            ExpiresAtUnix = now + EnrollmentLifetimeSeconds,
        };
        state.Enrollments[enrollment.Id] = enrollment;
        state.Log($"enrollment_started id={enrollment.Id} client_version={clientVersion}");
        await WriteJson(context, 200, new JsonObject
        {
            ["schemaVersion"] = 1,
            ["enrollmentId"] = enrollment.Id,
            ["pollSecret"] = pollSecret,
            ["challenge"] = enrollment.Challenge,
            ["activationUrl"] = $"https://{StandInOptions.ServiceHost}/voice/activate/{enrollment.ActivationToken}",
            ["expiresAtUnix"] = enrollment.ExpiresAtUnix,
        });
    }

    /// <summary>The sign-in stand-in: opening the activation URL approves that enrollment.</summary>
    private static IResult Activate(ServiceState state, string token)
    {
        var enrollment = state.Enrollments.Values.FirstOrDefault(candidate =>
            CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(candidate.ActivationToken), Encoding.UTF8.GetBytes(token)));
        if (enrollment is null)
            return Results.Content("<!doctype html><title>DrasaLin sign-in</title><p>This sign-in link is not valid.</p>", "text/html; charset=utf-8", statusCode: 404);
        if (enrollment.ExpiresAtUnix <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            return Results.Content("<!doctype html><title>DrasaLin sign-in</title><p>This sign-in link has expired.</p>", "text/html; charset=utf-8", statusCode: 410);
        enrollment.Approved = true;
        state.Log($"enrollment_approved id={enrollment.Id}");
        return Results.Content("<!doctype html><title>DrasaLin sign-in</title><h1>Device approved</h1><p>You can return to DrasaLin.</p>", "text/html; charset=utf-8");
    }

    private static async Task EnrollmentPoll(ServiceState state, HttpContext context)
    {
        using var document = await ReadJsonAsync(context);
        var root = document?.RootElement;
        if (root is not { ValueKind: JsonValueKind.Object } ||
            !TryString(root.Value, "enrollmentId", out var enrollmentId) ||
            !TryString(root.Value, "pollSecret", out var pollSecret) ||
            !TryString(root.Value, "signature", out var signatureText) ||
            !Base64Url.TryDecode(signatureText, out var signature))
        {
            await WriteJson(context, 400, new JsonObject { ["status"] = "invalid_request" });
            return;
        }
        if (!state.Enrollments.TryGetValue(enrollmentId, out var enrollment))
        {
            await WriteJson(context, 404, new JsonObject { ["status"] = "unknown_enrollment" });
            return;
        }
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(Encoding.UTF8.GetBytes(pollSecret)), enrollment.PollSecretHash))
        {
            await WriteJson(context, 403, new JsonObject { ["status"] = "forbidden" });
            return;
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (enrollment.ExpiresAtUnix <= now)
        {
            state.Enrollments.TryRemove(enrollmentId, out _);
            await WriteJson(context, 410, new JsonObject { ["status"] = "expired" });
            return;
        }
        // The device proves it holds the key it enrolled, on every poll.
        var proof = Encoding.ASCII.GetBytes("DRASALIN-ENROLLMENT-V1\n" + enrollment.Id + "\n" + enrollment.Challenge);
        if (!VerifyDer(enrollment.PublicKeySpki, proof, signature))
        {
            state.Log($"enrollment_proof_rejected id={enrollment.Id}");
            await WriteJson(context, 400, new JsonObject { ["status"] = "invalid_proof" });
            return;
        }
        if (!enrollment.Approved)
        {
            await WriteJson(context, 202, new JsonObject { ["status"] = "pending" });
            return;
        }
        if (!state.Enrollments.TryRemove(enrollmentId, out _))
        {
            await WriteJson(context, 404, new JsonObject { ["status"] = "unknown_enrollment" });
            return;
        }
        var credential = Base64Url.Random(32);
        var device = new DeviceRecord(
            "dev_" + Base64Url.Random(12),
            Base64Url.Encode(enrollment.PublicKeySpki),
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(credential))),
            now + CredentialLifetimeSeconds,
            now);
        state.AddDevice(device);
        state.Log($"device_enrolled device_id={device.DeviceId}");
        await WriteJson(context, 200, new JsonObject
        {
            ["status"] = "approved",
            ["deviceId"] = device.DeviceId,
            ["deviceCredential"] = credential,
            ["expiresAtUnix"] = device.ExpiresAtUnix,
        });
    }

    // ---- session ----------------------------------------------------------------------------

    private static async Task Session(ServiceState state, HttpContext context)
    {
        var body = await ReadBodyAsync(context, 4096);
        var headers = context.Request.Headers;
        var authorization = headers.Authorization.ToString();
        var deviceId = headers["x-boneyard-device-id"].ToString();
        var timestampText = headers["x-boneyard-timestamp"].ToString();
        var nonce = headers["x-boneyard-nonce"].ToString();
        var signatureText = headers["x-boneyard-signature"].ToString();
        var now = DateTimeOffset.UtcNow;
        var device = state.FindDevice(deviceId);
        var credential = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization[7..].Trim() : "";
        // Unknown, revoked or expired devices and wrong credentials all get 401 with no body, which
        // makes the client forget its credential and enroll again.
        if (device is null || credential.Length == 0 || device.ExpiresAtUnix <= now.ToUnixTimeSeconds() ||
            !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(credential)))),
                Encoding.ASCII.GetBytes(device.CredentialSha256)))
        {
            state.Log($"session_unauthorized device_id={Sanitise(deviceId)}");
            context.Response.StatusCode = 401;
            return;
        }
        if (body is null || !long.TryParse(timestampText, NumberStyles.None, CultureInfo.InvariantCulture, out var timestamp) ||
            !Base64Url.TryDecode(nonce, out var nonceBytes) || nonceBytes.Length != 16 ||
            !Base64Url.TryDecode(signatureText, out var signature) || !Base64Url.TryDecode(device.PublicKey, out var spki))
        {
            await WriteJson(context, 400, new JsonObject { ["status"] = "invalid_request" });
            return;
        }
        var signedMessage = Encoding.UTF8.GetBytes(
            "DRASALIN-REQUEST-V1\nPOST\n" + ApiPrefix + "/session\n" + timestampText + "\n" + nonce + "\n" +
            Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant());
        if (!VerifyDer(spki, signedMessage, signature))
        {
            state.Log($"session_signature_rejected device_id={device.DeviceId}");
            await WriteJson(context, 401, new JsonObject { ["status"] = "sign_in_required" });
            return;
        }
        var nowMilliseconds = now.ToUnixTimeMilliseconds();
        if (Math.Abs(nowMilliseconds - timestamp) > RequestFreshnessMilliseconds)
        {
            state.Log($"session_stale_timestamp device_id={device.DeviceId} skew_ms={nowMilliseconds - timestamp}");
            await WriteJson(context, 400, new JsonObject { ["status"] = "stale_request" });
            return;
        }
        foreach (var old in state.SeenNonces.Where(pair => pair.Value < nowMilliseconds - 2 * RequestFreshnessMilliseconds).ToArray())
            state.SeenNonces.TryRemove(old.Key, out _);
        if (!state.SeenNonces.TryAdd(device.DeviceId + "\n" + nonce, nowMilliseconds))
        {
            state.Log($"session_nonce_replayed device_id={device.DeviceId}");
            await WriteJson(context, 400, new JsonObject { ["status"] = "replayed_request" });
            return;
        }
        string? clientVersion = null;
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object && TryString(document.RootElement, "clientVersion", out var version))
                clientVersion = version;
        }
        catch (JsonException) { }
        if (clientVersion is null)
        {
            await WriteJson(context, 400, new JsonObject { ["status"] = "invalid_request" });
            return;
        }
        // Clients below the 0.17.0 control protocol cannot speak to this relay.
        var status = !ProtocolVersionAtLeast(clientVersion, 0, 17, 0) ? "upgrade_required" : state.SessionStatus;
        if (status != "issued")
        {
            state.Log($"session_status device_id={device.DeviceId} status={status}");
            await WriteJson(context, 200, new JsonObject { ["status"] = status });
            return;
        }
        var envelope = state.Relay.IssueTicket(device.DeviceId, legacyStream: false);
        state.Log($"session_issued device_id={device.DeviceId} slot={envelope["slot"]}");
        await WriteJson(context, 200, new JsonObject
        {
            ["status"] = "issued",
            ["host"] = state.Options.Host,
            ["port"] = state.Options.ControlPort,
            ["ticketEnvelope"] = envelope,
        });
    }

    private static bool ProtocolVersionAtLeast(string version, int major, int minor, int patch)
    {
        var core = version.Split('-', 2)[0].Split('.');
        if (core.Length != 3 || !int.TryParse(core[0], out var a) || !int.TryParse(core[1], out var b) || !int.TryParse(core[2], out var c)) return false;
        return (a, b, c).CompareTo((major, minor, patch)) >= 0;
    }

    // ---- updates ----------------------------------------------------------------------------

    private static string LatestFor(ServiceState state) => state.UpdateMode == "none" ? CurrentVersion : LatestVersion;
    private static string InstallerFilename(ServiceState state) => "DrasaLinUpdate-" + LatestFor(state) + "-Setup.exe";

    private static IResult UpdateManifest(ServiceState state)
    {
        if (state.InstallerSha256 is null)
            return Results.Json(new JsonObject { ["error"] = "no installer configured" }, statusCode: 503);
        var filename = InstallerFilename(state);
        var manifest = new JsonObject
        {
            ["schema_version"] = 2,
            ["channel"] = "closed-beta",
            ["latest_version"] = LatestFor(state),
            ["minimum_version"] = CurrentVersion,
            ["mandatory"] = state.UpdateMode == "required",
            ["installer_filename"] = filename,
            ["installer_sha256"] = state.InstallerSha256,
            ["installer_url"] = $"https://{StandInOptions.ServiceHost}{ApiPrefix}/update-installer/{filename}",
            ["download_page"] = $"https://{StandInOptions.ServiceHost}/voice/download",
            ["published_utc"] = File.GetLastWriteTimeUtc(state.Options.InstallerPath!).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
        };
        return Results.Json(manifest);
    }

    private static IResult UpdateInstaller(ServiceState state, string filename)
    {
        if (state.InstallerBytes is null || filename != InstallerFilename(state)) return Results.NotFound();
        var bytes = state.InstallerBytes;
        if (state.UpdateMode == "badhash")
        {
            // Same length, one byte changed: only the SHA-256 check can catch it.
            bytes = (byte[])bytes.Clone();
            bytes[^1] ^= 0x5A;
            state.Log("update_installer_served mode=badhash");
        }
        return Results.Bytes(bytes, "application/vnd.microsoft.portable-executable", filename);
    }

    // ---- operator ---------------------------------------------------------------------------

    private static async Task Admin(ServiceState state, string verb, HttpContext context)
    {
        using var document = await ReadJsonAsync(context);
        var root = document?.RootElement is { ValueKind: JsonValueKind.Object } element ? element : default;
        string? Text(string name) => root.ValueKind == JsonValueKind.Object && TryString(root, name, out var value) ? value : null;
        long? Number(string name) => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.TryGetInt64(out var number) ? number : null;
        switch (verb)
        {
            case "status":
                await WriteJson(context, 200, new JsonObject
                {
                    ["session_status"] = state.SessionStatus,
                    ["update_mode"] = state.UpdateMode,
                    ["installer_sha256"] = state.InstallerSha256,
                    ["certificate_sha256"] = state.Certificates.LeafSha256Hex,
                    ["pending_enrollments"] = state.Enrollments.Count,
                    ["devices"] = new JsonArray(state.AllDevices().Select(d => (JsonNode)new JsonObject
                    {
                        ["deviceId"] = d.DeviceId,
                        ["expiresAtUnix"] = d.ExpiresAtUnix,
                        ["voice_mute"] = state.Relay.MuteStateJson(d.DeviceId),
                    }).ToArray()),
                    ["sessions"] = state.Relay.Describe(),
                });
                return;
            case "mute":
            case "unmute":
            {
                var target = Text("target");
                if (string.IsNullOrWhiteSpace(target)) { await WriteJson(context, 400, new JsonObject { ["error"] = "target required" }); return; }
                var seconds = Number("seconds");
                long? expires = verb == "mute" && seconds is > 0 ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() + seconds : null;
                var pushed = await state.Relay.SetMuteAsync(target, verb == "mute", expires);
                state.Log($"operator_{verb} target={Sanitise(target)} expires_unix={expires?.ToString(CultureInfo.InvariantCulture) ?? "none"} pushed={pushed}");
                await WriteJson(context, 200, new JsonObject { ["target"] = target, ["muted"] = verb == "mute", ["expires_unix"] = expires, ["control_messages_sent"] = pushed });
                return;
            }
            case "update-mode":
            case "session-status":
            {
                var value = Text("value");
                var allowed = verb == "update-mode" ? ServiceState.UpdateModes : ServiceState.SessionStatuses;
                if (value is null || !allowed.Contains(value))
                {
                    await WriteJson(context, 400, new JsonObject { ["error"] = verb + " must be one of " + string.Join(", ", allowed) });
                    return;
                }
                if (verb == "update-mode") state.UpdateMode = value; else state.SessionStatus = value;
                state.Log($"operator_{verb} value={value}");
                await WriteJson(context, 200, new JsonObject { [verb.Replace('-', '_')] = value });
                return;
            }
            case "revoke":
            {
                var target = Text("target") ?? "";
                if (!state.RemoveDevice(target)) { await WriteJson(context, 404, new JsonObject { ["error"] = "unknown device" }); return; }
                var closed = state.Relay.CloseDevice(target);
                state.Log($"operator_revoke device_id={Sanitise(target)} sessions_closed={closed}");
                await WriteJson(context, 200, new JsonObject { ["revoked"] = target, ["sessions_closed"] = closed });
                return;
            }
            case "ticket-job":
            {
                var kind = Text("kind");
                int? defaultCount = kind switch { "session" => 1, "live-media" or "real-audio" or "tray-qualification" => 2, _ => null };
                if (defaultCount is null)
                {
                    await WriteJson(context, 400, new JsonObject { ["error"] = "kind must be session, live-media, real-audio or tray-qualification" });
                    return;
                }
                var count = (int)Math.Clamp(Number("count") ?? defaultCount.Value, 1, 16);
                var envelopes = Enumerable.Range(0, count).Select(_ => (JsonNode)state.Relay.IssueTicket(null, legacyStream: true)).ToArray();
                var job = new JsonObject { ["host"] = state.Options.Host, ["port"] = state.Options.ControlPort };
                // --session-self-test reads one envelope; the others read an array.
                if (kind == "session" && count == 1) job["ticket_envelope"] = envelopes[0];
                else job["ticket_envelopes"] = new JsonArray(envelopes);
                state.Log($"operator_ticket_job kind={kind} tickets={count}");
                await WriteJson(context, 200, job);
                return;
            }
            default:
                await WriteJson(context, 404, new JsonObject { ["error"] = "unknown verb" });
                return;
        }
    }

    // ---- helpers ----------------------------------------------------------------------------

    private static bool IsP256PublicKey(byte[] spki)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(spki, out var read);
            return read == spki.Length && key.KeySize == 256 &&
                   key.ExportParameters(false).Curve.Oid.Value == "1.2.840.10045.3.1.7";
        }
        catch (CryptographicException) { return false; }
    }

    private static bool VerifyDer(byte[] spki, byte[] message, byte[] signature)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(spki, out _);
            return key.VerifyData(message, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException) { return false; }
    }

    private static async Task<byte[]?> ReadBodyAsync(HttpContext context, int limit)
    {
        if (context.Request.ContentLength > limit) return null;
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        int read;
        while ((read = await context.Request.Body.ReadAsync(chunk, context.RequestAborted)) > 0)
        {
            if (buffer.Length + read > limit) return null;
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    private static async Task<JsonDocument?> ReadJsonAsync(HttpContext context)
    {
        var body = await ReadBodyAsync(context, 16384);
        if (body is null || body.Length == 0) return null;
        try { return JsonDocument.Parse(body); } catch (JsonException) { return null; }
    }

    private static bool TryString(JsonElement root, string name, out string value)
    {
        value = root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() ?? "" : "";
        return !string.IsNullOrWhiteSpace(value);
    }

    private static Task WriteJson(HttpContext context, int status, JsonNode body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        return context.Response.WriteAsync(body.ToJsonString());
    }

    internal static string Sanitise(string value) =>
        new(value.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.').Take(64).ToArray());
}

/// <summary>Unpadded base64url ('-' and '_'), strict on input.</summary>
internal static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static string Random(int bytes) => Encode(RandomNumberGenerator.GetBytes(bytes));
    public static bool TryDecode(string value, out byte[] bytes)
    {
        bytes = [];
        if (value.Length == 0 || value.Length % 4 == 1 || !value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) return false;
        var padded = value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4);
        try { bytes = Convert.FromBase64String(padded); return true; }
        catch (FormatException) { return false; }
    }
}
