// Stands in for the DrasaLin voice service at https://voice-service.example/api/voice/v1/ and for
// the network path to it: an HTTP CONNECT proxy that tunnels voice-service.example:443 to the
// stand-in's own HTTPS listener, the stand-in's CA and server certificate, and the operator verbs
// that drive the running service through a loopback admin port. The HTTP API is in HttpApi.cs and
// the TLS 1.3 control port plus UDP media relay are in VoiceRelay.cs.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VoiceStandIn;

/// <summary>
/// Runs a local imitation of a voice service for testing. Main merges VOICE_STANDIN_* environment
/// variables with command-line flags and then does one of three things: serves, creates
/// certificates (init), or sends an operator verb to the running server. Serving makes sure a CA
/// and server certificate exist in the data directory, starts the HTTP app, and then starts the
/// CONNECT proxy and the relay. It then waits until a stop is requested or either listener task
/// ends. Each operator verb is one JSON POST to /admin/&lt;verb&gt; on AdminPort.
/// </summary>
internal sealed class StandInOptions
{
    /// <summary>
    /// The only host name the proxy tunnels (compared ignoring case), and the DNS name put on the
    /// leaf certificate.
    /// </summary>
    public const string ServiceHost = "voice-service.example";
    /// <summary>
    /// With XDG_DATA_HOME unset or empty, the base is ~/.local/share, and the fixed subfolder is
    /// added under it. The "data" option replaces the whole path with an absolute one.
    /// </summary>
    public string DataDirectory { get; set; } = Path.Combine(
        Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg
            ? xdg
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share"),
        "drasalin-voice-standin");
    /// <summary>Address every listener binds to, and the host handed to clients for control and media.</summary>
    public string Host { get; set; } = "127.0.0.1";
    /// <summary>
    /// The defaults for all five ports can be replaced by an environment variable or a flag. Port
    /// accepts only 1..65535.
    /// </summary>
    public int ProxyPort { get; set; } = 18080;
    public int HttpsPort { get; set; } = 18443;
    public int AdminPort { get; set; } = 18081;
    public int ControlPort { get; set; } = 17443;
    public int MediaPort { get; set; } = 17444;
    public string? InstallerPath { get; set; }

    /// <summary>
    /// Environment variables VOICE_STANDIN_* give the defaults; --options override them. The
    /// remaining arguments (the verb's own) are returned in order.
    /// </summary>
    public static (StandInOptions Options, List<string> Arguments) Parse(string[] args)
    {
        // Both sources go through Apply, so a bad environment value fails with the same
        // ArgumentException as a bad flag. Main turns that exception into the usage text and exit
        // code 2.
        var options = new StandInOptions();
        void Apply(string name, string value)
        {
            switch (name)
            {
                case "data": options.DataDirectory = Path.GetFullPath(value); break;
                case "host": options.Host = value; break;
                case "proxy-port": options.ProxyPort = Port(value, name); break;
                case "https-port": options.HttpsPort = Port(value, name); break;
                case "admin-port": options.AdminPort = Port(value, name); break;
                case "control-port": options.ControlPort = Port(value, name); break;
                case "media-port": options.MediaPort = Port(value, name); break;
                case "installer": options.InstallerPath = Path.GetFullPath(value); break;
                default: throw new ArgumentException("Unknown option --" + name);
            }
        }
        // Environment variables are read before the flags, so a flag always wins. Names are
        // upper-cased with '-' turned into '_', so "proxy-port" is read from
        // VOICE_STANDIN_PROXY_PORT. Whitespace-only values are skipped.
        foreach (var name in new[] { "data", "host", "proxy-port", "https-port", "admin-port", "control-port", "media-port", "installer" })
        {
            var value = Environment.GetEnvironmentVariable("VOICE_STANDIN_" + name.Replace('-', '_').ToUpperInvariant());
            if (!string.IsNullOrWhiteSpace(value)) Apply(name, value);
        }
        var rest = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            // A bare "--" is kept as a positional argument. "--admin-port=19000" splits at the
            // first '=', so a value may itself contain '='. "--host ::1" takes the next argument
            // as the value, even if that argument starts with "--".
            if (args[i].StartsWith("--", StringComparison.Ordinal) && args[i].Length > 2)
            {
                var name = args[i][2..];
                var eq = name.IndexOf('=');
                if (eq >= 0) Apply(name[..eq], name[(eq + 1)..]);
                else if (i + 1 < args.Length) Apply(name, args[++i]);
                else throw new ArgumentException("Option --" + name + " needs a value");
            }
            else rest.Add(args[i]);
        }
        // The stand-in serves only this machine: every listener is on a loopback address.
        if (!IPAddress.TryParse(options.Host, out var host) || !IPAddress.IsLoopback(host))
            throw new ArgumentException("--host must be a loopback IP address (127.0.0.0/8 or ::1)");
        // The loopback check runs after every source has been applied, so a value from either the
        // environment or a flag is checked.
        return (options, rest);
    }

    /// <summary>
    /// Rejects text that is not a number, 0, and anything above 65535. The message names the option
    /// that failed.
    /// </summary>
    private static int Port(string value, string name) =>
        int.TryParse(value, out var port) && port is > 0 and < 65536 ? port : throw new ArgumentException("--" + name + " must be a port number");

    /// <summary>
    /// Parse has already required Host to parse as a loopback IP, so for options from Parse this
    /// call does not throw.
    /// </summary>
    public IPAddress BindAddress => IPAddress.Parse(Host);
}

internal static class Program
{
    private const string Usage =
        "usage: VoiceService [serve|init] [--data DIR] [--host IP] [--proxy-port N] [--https-port N] [--admin-port N]\n" +
        "                    [--control-port N] [--media-port N] [--installer FILE]\n" +
        "       VoiceService status\n" +
        "       VoiceService mute <deviceId|all> [seconds]\n" +
        "       VoiceService unmute <deviceId|all>\n" +
        "       VoiceService update-mode newer|none|badhash|required\n" +
        "       VoiceService session-status issued|waiting_for_spawn|server_not_ready|upgrade_required|sign_in_required\n" +
        "       VoiceService revoke <deviceId>\n" +
        "       VoiceService ticket-job session|live-media|real-audio|tray-qualification [count] [--out FILE]";

    /// <summary>
    /// Exit codes: 2 for usage errors, 1 for start, network or admin failures, 0 otherwise.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        StandInOptions options;
        List<string> rest;
        string? outFile = null;
        try
        {
            // --out belongs to ticket-job only, so it is taken out before the shared options.
            var list = args.ToList();
            // Only the first separate "--out FILE" pair is removed. "--out=FILE" reaches Parse and
            // fails as an unknown option. A trailing "--out" with no value also stays in the list
            // and fails there as "needs a value".
            var outIndex = list.IndexOf("--out");
            if (outIndex >= 0 && outIndex + 1 < list.Count) { outFile = list[outIndex + 1]; list.RemoveRange(outIndex, 2); }
            (options, rest) = StandInOptions.Parse(list.ToArray());
        }
        catch (ArgumentException exception)
        {
            Console.Error.WriteLine(exception.Message);
            Console.Error.WriteLine(Usage);
            return 2;
        }
        // No verb at all means serve. Positional arguments after serve or init are ignored.
        var verb = rest.Count == 0 ? "serve" : rest[0];
        var verbArgs = rest.Skip(1).ToList();
        switch (verb)
        {
            case "serve":
                return await ServeAsync(options);
            case "init":
                // Creates or reuses the certificate files and prints where the CA is and the
                // leaf's fingerprint, without opening any listener.
                var material = CertificateStore.Ensure(options);
                Console.WriteLine("ca_pem=" + material.CaPemPath);
                Console.WriteLine("server_certificate_sha256=" + material.LeafSha256Hex);
                return 0;
            // outFile is passed for every admin verb, so any admin reply, not only a ticket-job
            // reply, can be written to a file.
            case "status" or "mute" or "unmute" or "update-mode" or "session-status" or "revoke" or "ticket-job":
                return await AdminClient.RunAsync(options, verb, verbArgs, outFile);
            case "help" or "-h" or "--help":
                Console.WriteLine(Usage);
                return 0;
            default:
                Console.Error.WriteLine("Unknown verb " + verb);
                Console.Error.WriteLine(Usage);
                return 2;
        }
    }

    private static async Task<int> ServeAsync(StandInOptions options)
    {
        // The certificates are made first because the state is built with them.
        var certificates = CertificateStore.Ensure(options);
        var state = new ServiceState(options, certificates);
        state.Log($"data={options.DataDirectory} ca={certificates.CaPemPath}");
        using var stop = new CancellationTokenSource();

        var relay = new VoiceRelay(state);
        // state.Relay is assigned before the app is built from the same state.
        state.Relay = relay;
        var app = HttpApi.Build(state);
        // The host's console lifetime turns SIGTERM and Ctrl+C into ApplicationStopping.
        app.Lifetime.ApplicationStopping.Register(stop.Cancel);
        // Failing here (for example, the HTTPS port is in use) exits with 1 before the proxy and
        // relay start.
        try { await app.StartAsync(stop.Token); }
        catch (IOException exception)
        {
            Console.Error.WriteLine("voice stand-in could not start: " + exception.Message);
            return 1;
        }
        var proxy = new ConnectProxy(options);
        var tasks = new List<Task>
        {
            proxy.RunAsync(stop.Token),
            relay.RunAsync(stop.Token),
        };
        // Both bind before their first await, so a port in use shows here as a faulted task.
        if (tasks.FirstOrDefault(task => task.IsFaulted) is { } failed)
        {
            Console.Error.WriteLine("voice stand-in could not start: " + failed.Exception!.InnerException!.Message);
            stop.Cancel();
            await app.StopAsync(CancellationToken.None);
            return 1;
        }
        state.Log($"listening proxy={options.Host}:{options.ProxyPort} https={options.Host}:{options.HttpsPort} " +
                  $"admin={options.Host}:{options.AdminPort} control(tls1.3)={options.Host}:{options.ControlPort} " +
                  $"media(udp)={options.Host}:{options.MediaPort}");
        Console.WriteLine("VOICE_STANDIN_READY=YES");
        // The delay ends only when stop is cancelled, which ApplicationStopping does. So this
        // wakes on a shutdown signal or as soon as the proxy or the relay task finishes for any
        // reason.
        await Task.WhenAny(tasks.Append(Task.Delay(Timeout.Infinite, stop.Token).ContinueWith(_ => { })));
        // Cancelling here stops whichever listener is still running, so WhenAll below can
        // complete.
        stop.Cancel();
        var exitCode = 0;
        // When a task was only cancelled, the await throws OperationCanceledException, which
        // counts as a normal stop. Any faulted task makes the exit code 1.
        try { await Task.WhenAll(tasks); }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            Console.Error.WriteLine("voice stand-in stopped: " + exception.GetType().Name + ": " + exception.Message);
            exitCode = 1;
        }
        // The app is stopped last, after both listeners have ended.
        await app.StopAsync(CancellationToken.None);
        return exitCode;
    }
}

/// <summary>
/// The stand-in's own CA and the server certificate it issues for voice-service.example (also
/// valid for localhost and the bind address). Made once into the data folder; the CA's PEM is what
/// `cert-sync --user` imports. The CA key is not kept: a new pair is made when the leaf expires.
/// </summary>
internal sealed record CertificateMaterial(X509Certificate2 Leaf, string CaPemPath, string LeafSha256Hex);

internal static class CertificateStore
{
    /// <summary>
    /// Reuses the three PEM files when all exist and the leaf is still acceptable. Otherwise it
    /// makes a new CA and leaf and overwrites all three files. A new CA has to be imported again by
    /// clients.
    /// </summary>
    public static CertificateMaterial Ensure(StandInOptions options)
    {
        Directory.CreateDirectory(options.DataDirectory);
        var caPath = Path.Combine(options.DataDirectory, "ca.pem");
        var leafPath = Path.Combine(options.DataDirectory, "server.pem");
        var keyPath = Path.Combine(options.DataDirectory, "server-key.pem");
        X509Certificate2? leaf = null;
        if (File.Exists(caPath) && File.Exists(leafPath) && File.Exists(keyPath))
        {
            leaf = X509Certificate2.CreateFromPemFile(leafPath, keyPath);
            // A leaf near expiry, or one not covering the configured host, is replaced.
            var san = leaf.Extensions.OfType<X509SubjectAlternativeNameExtension>().FirstOrDefault();
            if (leaf.NotAfter < DateTime.UtcNow.AddDays(2) || san is null ||
                !san.EnumerateIPAddresses().Contains(IPAddress.Parse(options.Host)))
            {
                leaf.Dispose();
                leaf = null;
            }
        }
        if (leaf is null)
        {
            var now = DateTimeOffset.UtcNow;
            // The CA is CA:true with path length 0, so it can sign only end-entity certificates.
            // Its key usage is limited to signing certificates and CRLs.
            using var caKey = RSA.Create(3072);
            var caRequest = new CertificateRequest("CN=DrasaLin Voice Stand-in CA, O=DrasaLin test stand-in", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
            caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
            // The start is backdated one day, so a clock running slightly behind still sees the
            // certificate as valid.
            using var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddYears(5));

            using var leafKey = RSA.Create(2048);
            var leafRequest = new CertificateRequest("CN=" + StandInOptions.ServiceHost, leafKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            leafRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            leafRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            // 1.3.6.1.5.5.7.3.1 is the TLS server-authentication extended key usage.
            leafRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(StandInOptions.ServiceHost);
            names.AddDnsName("localhost");
            // This IP entry is what the reuse check above compares against Host.
            names.AddIpAddress(IPAddress.Parse(options.Host));
            leafRequest.CertificateExtensions.Add(names.Build());
            leafRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(leafRequest.PublicKey, false));
            // Links the leaf to the CA through the CA's subject key identifier.
            leafRequest.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
            var serial = RandomNumberGenerator.GetBytes(16);
            // 16 random bytes with the top bit cleared, so the serial encodes as a positive DER
            // integer.
            serial[0] &= 0x7F;
            using var issued = leafRequest.Create(ca, now.AddDays(-1), now.AddDays(397), serial);

            File.WriteAllText(caPath, ca.ExportCertificatePem() + "\n");
            File.WriteAllText(leafPath, issued.ExportCertificatePem() + "\n");
            File.WriteAllText(keyPath, leafKey.ExportPkcs8PrivateKeyPem() + "\n");
            // On non-Windows systems, the private key file is made readable and writable by the
            // owner only.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            // The certificate from Create(ca, ...) has no private key attached. Loading it back
            // together with the key file gives the server a certificate it can present, the same
            // way as the reuse path.
            leaf = X509Certificate2.CreateFromPemFile(leafPath, keyPath);
        }
        // The fingerprint is the lowercase hex SHA-256 of the leaf's DER bytes.
        return new CertificateMaterial(leaf, caPath, Convert.ToHexString(SHA256.HashData(leaf.RawData)).ToLowerInvariant());
    }
}

/// <summary>
/// Stands in for the network between the client and voice-service.example: a CONNECT-only HTTP
/// proxy that tunnels voice-service.example:443 to the stand-in's HTTPS listener and refuses
/// everything else.
/// </summary>
internal sealed class ConnectProxy(StandInOptions options)
{
    /// <summary>
    /// The listener starts before the first await. Cancellation ends the accept loop with
    /// OperationCanceledException, and the finally block then closes the port.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var listener = new TcpListener(options.BindAddress, options.ProxyPort);
        listener.Start();
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(cancellationToken);
                // Connections are handled without waiting, so one slow client does not block
                // accepting others. HandleAsync catches its own network errors.
                _ = HandleAsync(client, cancellationToken);
            }
        }
        finally { listener.Stop(); }
    }

    private async Task HandleAsync(TcpClient client, CancellationToken cancellationToken)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            // The 10-second limit covers reading the request header and connecting upstream. The
            // tunnel itself runs under the outer token only.
            using var headerTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            headerTimeout.CancelAfter(TimeSpan.FromSeconds(10));
            var buffer = new byte[8192];
            var length = 0;
            var headerEnd = -1;
            while (headerEnd < 0)
            {
                // The header, plus any bytes sent early, must fit in 8192 bytes. A full buffer
                // without a blank line gets 431.
                if (length == buffer.Length) { await ReplyAsync(stream, "431 Request Header Fields Too Large"); return; }
                var read = await stream.ReadAsync(buffer.AsMemory(length), headerTimeout.Token);
                // Zero bytes means the client closed before finishing its header.
                if (read == 0) return;
                length += read;
                headerEnd = buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8);
            }
            // Finding the blank line guarantees at least one CRLF, so the request line is the text
            // before the first one.
            var requestLine = Encoding.ASCII.GetString(buffer, 0, buffer.AsSpan(0, length).IndexOf("\r\n"u8));
            var parts = requestLine.Split(' ');
            // Only "CONNECT host:port HTTP/1.1" (exactly three parts) is accepted. Any other
            // method, including a proxied GET, gets 405.
            if (parts.Length != 3 || parts[0] != "CONNECT")
            {
                await ReplyAsync(stream, "405 Method Not Allowed");
                return;
            }
            var authority = parts[1];
            var colon = authority.LastIndexOf(':');
            // "SERVICEHOST.:443" passes, because the trailing dot is trimmed and case is ignored.
            // An authority with no colon gets port -1 and is refused, as is any bracketed IPv6
            // form.
            var host = colon > 0 ? authority[..colon].TrimEnd('.') : authority;
            var port = colon > 0 && int.TryParse(authority[(colon + 1)..], out var p) ? p : -1;
            if (!host.Equals(StandInOptions.ServiceHost, StringComparison.OrdinalIgnoreCase) || port != 443)
            {
                Console.WriteLine($"[proxy] refused CONNECT {authority}");
                await ReplyAsync(stream, "403 Forbidden");
                return;
            }
            using var upstream = new TcpClient { NoDelay = true };
            // The tunnel always goes to the local HTTPS listener, whatever name resolution would
            // give for the requested host.
            await upstream.ConnectAsync(options.BindAddress, options.HttpsPort, headerTimeout.Token);
            var upstreamStream = upstream.GetStream();
            // The 200 is sent only after the upstream connect succeeded. If the connect fails, the
            // client is closed with no reply.
            await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray(), cancellationToken);
            // Bytes the client sent after the header (the start of its TLS handshake) go first.
            if (length > headerEnd + 4)
                await upstreamStream.WriteAsync(buffer.AsMemory(headerEnd + 4, length - headerEnd - 4), cancellationToken);
            // When either direction ends, the method returns, and the using declarations close
            // both sockets, which ends the other copy.
            var up = stream.CopyToAsync(upstreamStream, cancellationToken);
            var down = upstreamStream.CopyToAsync(stream, cancellationToken);
            await Task.WhenAny(up, down);
        }
        catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    private static async Task ReplyAsync(NetworkStream stream, string status)
    {
        // Every refusal closes the connection. The caller's using disposes the client after this
        // write.
        var reply = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(reply);
    }
}

/// <summary>The operator verbs: each is one request to the running service's loopback admin port.</summary>
internal static class AdminClient
{
    /// <summary>
    /// Checks the verb's arguments, builds its JSON body, and prints or saves the reply.
    /// </summary>
    public static async Task<int> RunAsync(StandInOptions options, string verb, List<string> args, string? outFile)
    {
        var body = new JsonObject();
        switch (verb)
        {
            case "status":
                break;
            case "mute":
                // "mute all 30" sends {"target":"all","seconds":30}. Without seconds, only the
                // target is sent.
                if (args.Count is < 1 or > 2) return Fail("mute <deviceId|all> [seconds]");
                body["target"] = args[0];
                if (args.Count == 2)
                {
                    if (!long.TryParse(args[1], out var seconds) || seconds <= 0) return Fail("seconds must be a positive number");
                    body["seconds"] = seconds;
                }
                break;
            case "unmute":
            case "revoke":
                if (args.Count != 1) return Fail(verb + (verb == "revoke" ? " <deviceId>" : " <deviceId|all>"));
                body["target"] = args[0];
                break;
            case "update-mode":
            case "session-status":
                if (args.Count != 1) return Fail(verb + " <value>");
                body["value"] = args[0];
                break;
            case "ticket-job":
                if (args.Count is < 1 or > 2) return Fail("ticket-job <kind> [count] [--out FILE]");
                body["kind"] = args[0];
                if (args.Count == 2)
                {
                    // The count must be 1..16. Without a count, only the kind is sent.
                    if (!int.TryParse(args[1], out var count) || count is < 1 or > 16) return Fail("count must be 1..16");
                    body["count"] = count;
                }
                break;
        }
        // Each admin call is a single request with a 10-second timeout.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        HttpResponseMessage response;
        try
        {
            response = await http.PostAsync(
                $"http://{(options.BindAddress.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + options.Host + "]" : options.Host)}:{options.AdminPort}/admin/{verb}",
                new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
        }
        catch (HttpRequestException exception)
        {
            Console.Error.WriteLine($"voice stand-in admin port {options.Host}:{options.AdminPort} not reachable: {exception.Message}");
            return 1;
        }
        var text = await response.Content.ReadAsStringAsync();
        // An error status prints the reply body on stderr and exits with 1.
        if (!response.IsSuccessStatusCode)
        {
            Console.Error.WriteLine(text);
            return 1;
        }
        // With --out, the reply body goes to the file and only the file's full path is printed.
        if (outFile is not null)
        {
            await File.WriteAllTextAsync(outFile, text);
            Console.WriteLine("wrote " + Path.GetFullPath(outFile));
        }
        else Console.WriteLine(text);
        return 0;
    }

    /// <summary>
    /// Uses exit code 2, the same as Main's usage errors.
    /// </summary>
    private static int Fail(string message)
    {
        Console.Error.WriteLine("usage: VoiceService " + message);
        return 2;
    }
}
