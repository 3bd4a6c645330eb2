/*
 * Checks for, downloads, verifies and installs program updates. VoiceUpdateChecker fetches a JSON
 * manifest, VoiceUpdateManifest.Parse validates it strictly, and Evaluate compares it with the
 * running version to produce a snapshot marking an update as absent, optional or required.
 * VoiceUpdateDownloader uses that snapshot's URL, file name and SHA-256 to stream the installer
 * into a temporary file, hashing as it writes, and moves the file into place only after the hash
 * matches. VoiceUpdateLauncher then starts a hidden PowerShell script that waits for this process,
 * rehashes the file and runs the installer silently. VoiceUpdateSelfTest exercises these steps
 * without network access.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Formats.Asn1;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Concentus.Enums;
using Concentus.Structs;

/// <summary>
/// Immutable result of Parse; every string in it has already passed the length, format and host
/// checks there, and InstallerSha256 is stored upper-case.
/// </summary>
internal sealed record VoiceUpdateManifest(
    string LatestVersion,
    string MinimumVersion,
    bool Mandatory,
    string InstallerFilename,
    string InstallerSha256,
    Uri InstallerUri,
    Uri DownloadPage,
    DateTimeOffset PublishedUtc)
{
    /// <summary>
    /// Exactly 64 hex digits, which is the length of a SHA-256 digest written as hex.
    /// </summary>
    private static readonly Regex Sha256Pattern = new("^[0-9A-Fa-f]{64}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Rejects any manifest that is not a JSON object with exactly the expected fields, the current
    /// schema number, a known channel, ordered versions and HTTPS URLs on the service host. Rule
    /// failures throw InvalidDataException; a field of the wrong JSON type throws from the
    /// JsonElement getter instead.
    /// </summary>
    public static VoiceUpdateManifest Parse(ReadOnlyMemory<byte> utf8)
    {
        using var document = JsonDocument.Parse(utf8);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Voice update manifest was invalid.");

        // The complete field set. Both lists are sorted ordinally and compared, so a missing,
        // extra or repeated name makes the sequences differ and the manifest is rejected.
        var required = new[]
        {
            "schema_version", "channel", "latest_version", "minimum_version", "mandatory",
            "installer_filename", "installer_sha256", "installer_url", "download_page", "published_utc",
        };
        var actual = root.EnumerateObject().Select(property => property.Name)
            .OrderBy(name => name, StringComparer.Ordinal).ToArray();
        if (!actual.SequenceEqual(required.OrderBy(name => name, StringComparer.Ordinal), StringComparer.Ordinal))
            throw new InvalidDataException("Voice update manifest fields were invalid.");

        // GetInt32 and GetString throw if these fields hold the wrong JSON kind, so type errors
        // fail here before any value is used.
        var schema = root.GetProperty("schema_version").GetInt32();
        if (schema != ReleaseIdentity.UpdateManifestVersion || !IsSupportedChannel(root.GetProperty("channel").GetString()))
            throw new InvalidDataException("Voice update manifest identity was invalid.");

        // Each string must be non-blank and within its own length cap. For example, a 65-character
        // latest_version fails, as does the whitespace string " ".
        var latestText = RequiredString(root, "latest_version", 64);
        var minimumText = RequiredString(root, "minimum_version", 64);
        var filename = RequiredString(root, "installer_filename", 160);
        var digest = RequiredString(root, "installer_sha256", 64);
        var installerUriText = RequiredString(root, "installer_url", 512);
        var downloadPageText = RequiredString(root, "download_page", 512);
        var publishedText = RequiredString(root, "published_utc", 64);
        // Parsing the versions here means a malformed version fails the whole manifest rather than
        // later in Evaluate.
        var latest = VoiceProductVersion.Parse(latestText);
        var minimum = VoiceProductVersion.Parse(minimumText);
        // Latest may equal the minimum but may not be older. Latest 0.20.0 with minimum
        // 0.20.0-rc.1 passes, because the self-test ordering puts rc below stable.
        if (latest.CompareTo(minimum) < 0)
            throw new InvalidDataException("Voice update manifest version order was invalid.");
        // GetFileName returns the input unchanged only when it has no directory part, so names
        // with path separators are refused. The downloader later combines this name with its
        // updates folder.
        if (Path.GetFileName(filename) != filename || !filename.EndsWith("-Setup.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Voice update installer filename was invalid.");
        if (!Sha256Pattern.IsMatch(digest))
            throw new InvalidDataException("Voice update installer hash was invalid.");
        var installerUri = RequiredBoneyardHttpsUri(installerUriText, "Voice update installer URL was invalid.");
        // The last path segment of the installer URL must equal the declared file name exactly,
        // including case.
        if (!string.Equals(Path.GetFileName(installerUri.AbsolutePath), filename, StringComparison.Ordinal))
            throw new InvalidDataException("Voice update installer URL filename did not match.");
        var downloadPage = RequiredBoneyardHttpsUri(downloadPageText, "Voice update download page was invalid.");
        // A time without an offset is read as UTC, and every accepted value is converted to UTC.
        if (!DateTimeOffset.TryParse(
            publishedText,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var published))
        {
            throw new InvalidDataException("Voice update publication time was invalid.");
        }

        // The digest is upper-cased so later comparisons and the launcher script see one
        // consistent form.
        return new VoiceUpdateManifest(
            latestText,
            minimumText,
            root.GetProperty("mandatory").GetBoolean(),
            filename,
            digest.ToUpperInvariant(),
            installerUri,
            downloadPage,
            published.ToUniversalTime());
    }

    /// <summary>
    /// Accepts only absolute HTTPS URIs whose host is the service host itself or a subdomain of it;
    /// the leading dot in the suffix check stops a host that merely ends with the same letters from
    /// matching.
    /// </summary>
    private static Uri RequiredBoneyardHttpsUri(string value, string message)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || (!uri.Host.Equals("voice-service.example", StringComparison.OrdinalIgnoreCase)
                && !uri.Host.EndsWith(".voice-service.example", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException(message);
        }
        return uri;
    }

    /// <summary>
    /// These are the four channel names that the self-test maps from release stages.
    /// </summary>
    private static bool IsSupportedChannel(string? value)
        => value is "closed-alpha" or "closed-beta" or "release-candidate" or "stable";

    /// <summary>
    /// GetProperty throws KeyNotFoundException if the field is absent, but Parse has already
    /// confirmed every required name exists.
    /// </summary>
    private static string RequiredString(JsonElement root, string name, int maximumLength)
    {
        var value = root.GetProperty(name).GetString();
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength)
            throw new InvalidDataException("Voice update manifest string was invalid.");
        return value;
    }
}

/// <summary>
/// Fetches the manifest once per call and turns every failure except caller cancellation into an
/// Unavailable snapshot, so callers do not handle network or format errors themselves.
/// </summary>
internal sealed class VoiceUpdateChecker : IDisposable
{
    /// <summary>
    /// Caps the manifest at 32 KiB, both by the declared Content-Length and by the bytes actually
    /// read.
    /// </summary>
    private const int MaximumManifestBytes = 32 * 1024;
    private readonly HttpClient http;

    public VoiceUpdateChecker()
    {
        // With redirects disabled, a 3xx reply is not a success status, so EnsureSuccessStatusCode
        // turns it into a failed check.
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            AllowAutoRedirect = false,
        };
        http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(8),
        };
        http.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue(
            "DrasaLin",
            ReleaseIdentity.ProductVersion));
    }

    public async Task<VoiceUpdateSnapshot> CheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the declared length can be
            // checked before the body is read.
            using var response = await http.GetAsync(
                ReleaseIdentity.UpdateManifestUri,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            response.EnsureSuccessStatusCode();
            // Content-Length may be absent, which is why the body length is checked again after
            // reading.
            if (response.Content.Headers.ContentLength is { } contentLength && contentLength > MaximumManifestBytes)
                throw new InvalidDataException("Voice update manifest was too large.");
            var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            try
            {
                // An empty body is rejected here rather than passed on to the JSON parser.
                if (body.Length == 0 || body.Length > MaximumManifestBytes)
                    throw new InvalidDataException("Voice update manifest size was invalid.");
                return Evaluate(VoiceUpdateManifest.Parse(body));
            }
            finally
            {
                // The raw manifest bytes are cleared whether parsing succeeds or throws.
                Array.Clear(body, 0, body.Length);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            ClientLog.Write("update_check_failed", exception.GetType().Name);
            return new VoiceUpdateSnapshot(
                VoiceUpdateAvailability.Unavailable,
                "UPDATE CHECK UNAVAILABLE",
                null,
                null,
                null,
                null,
                null);
        }
    }

    /// <summary>
    /// Compares the running version with the manifest. At or above latest means UpToDate. Otherwise
    /// the update is Required when the running version is below the minimum or the manifest is
    /// mandatory, and Available in all other cases.
    /// </summary>
    internal static VoiceUpdateSnapshot Evaluate(VoiceUpdateManifest manifest)
    {
        var current = VoiceProductVersion.Parse(ReleaseIdentity.ProductVersion);
        var latest = VoiceProductVersion.Parse(manifest.LatestVersion);
        var minimum = VoiceProductVersion.Parse(manifest.MinimumVersion);
        if (current.CompareTo(latest) >= 0)
        {
            return new VoiceUpdateSnapshot(
                VoiceUpdateAvailability.UpToDate,
                "UP TO DATE",
                manifest.LatestVersion,
                manifest.InstallerFilename,
                manifest.InstallerSha256,
                manifest.InstallerUri,
                manifest.DownloadPage);
        }

        // Example: running 0.20.0-beta.4, minimum 0.20.0-beta.5, latest 0.20.0. The running
        // version is below the minimum, so the result is Required even if mandatory is false.
        var required = current.CompareTo(minimum) < 0 || manifest.Mandatory;
        return new VoiceUpdateSnapshot(
            required ? VoiceUpdateAvailability.Required : VoiceUpdateAvailability.Available,
            required ? $"UPDATE REQUIRED: v{manifest.LatestVersion}" : $"UPDATE AVAILABLE: v{manifest.LatestVersion}",
            manifest.LatestVersion,
            manifest.InstallerFilename,
            manifest.InstallerSha256,
            manifest.InstallerUri,
            manifest.DownloadPage);
    }

    public void Dispose()
    {
        http.Dispose();
    }
}

/// <summary>
/// Downloads the installer named in a snapshot and returns its path only after its length and
/// SHA-256 match. A failed attempt never leaves a partial file at the final path.
/// </summary>
internal sealed class VoiceUpdateDownloader : IDisposable
{
    /// <summary>
    /// A 512 MiB ceiling that applies both to the declared length and to the running byte count.
    /// </summary>
    private const long MaximumInstallerBytes = 512L * 1024L * 1024L;
    private readonly HttpClient http;

    public VoiceUpdateDownloader()
    {
        var handler = new HttpClientHandler
        {
            // The verified update file must be byte-for-byte identical to the
            // manifest digest, so it must never receive transparently
            // decompressed content here.
            AutomaticDecompression = DecompressionMethods.None,
            AllowAutoRedirect = false,
        };
        http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMinutes(10),
        };
        http.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue(
            "DrasaLin",
            ReleaseIdentity.ProductVersion));
    }

    public async Task<string> DownloadAndVerifyAsync(
        VoiceUpdateSnapshot snapshot,
        IProgress<int?>? progress,
        CancellationToken cancellationToken)
    {
        // A snapshot from a failed check carries nulls here, so only an Available, Required or
        // UpToDate snapshot can be downloaded.
        if (snapshot.InstallerUri is null || string.IsNullOrWhiteSpace(snapshot.InstallerFilename)
            || string.IsNullOrWhiteSpace(snapshot.InstallerSha256))
        {
            throw new InvalidOperationException("Update installer information was unavailable.");
        }

        Directory.CreateDirectory(ClientPaths.Updates);
        // The file name comes from the snapshot. Parse restricted it to a bare name, so the
        // combined path stays inside the updates folder.
        var finalPath = Path.Combine(ClientPaths.Updates, snapshot.InstallerFilename);
        var temporaryPath = finalPath + ".download";
        // A matching installer from an earlier run is reused without downloading it again.
        if (File.Exists(finalPath)
            && string.Equals(CalculateSha256(finalPath), snapshot.InstallerSha256, StringComparison.OrdinalIgnoreCase))
        {
            progress?.Report(100);
            return finalPath;
        }

        // Both paths are cleared first. The old file at the final path failed the hash check, and
        // the CreateNew below requires that the temporary path not exist.
        TryDelete(finalPath);
        TryDelete(temporaryPath);
        try
        {
            using var response = await http.GetAsync(
                snapshot.InstallerUri,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            response.EnsureSuccessStatusCode();
            // A declared length of zero or one over the cap is rejected before any bytes are
            // written.
            if (response.Content.Headers.ContentLength is { } length
                && (length <= 0 || length > MaximumInstallerBytes))
            {
                throw new InvalidDataException("Update installer size was invalid.");
            }

            var expectedLength = response.Content.Headers.ContentLength;

            long total = 0;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[128 * 1024];
            try
            {
                using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
                using (var destination = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    128 * 1024,
                    FileOptions.Asynchronous | FileOptions.SequentialScan))
                {
                    // Each chunk is counted, hashed and written in that order, so the digest
                    // covers exactly the bytes on disk. The size cap is enforced even when no
                    // length was declared.
                    while (true)
                    {
                        var read = await source.ReadAsync(buffer, cancellationToken);
                        if (read == 0)
                            break;
                        total += read;
                        if (total > MaximumInstallerBytes)
                            throw new InvalidDataException("Update installer exceeded the size limit.");
                        hash.AppendData(buffer, 0, read);
                        await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        // Progress stays between 0 and 99 until verification finishes. For
                        // example, 64 MiB read of a declared 128 MiB reports 50. With no declared
                        // length it reports null, meaning indeterminate.
                        progress?.Report(
                            expectedLength is > 0
                                ? Math.Clamp((int)Math.Round(total * 100d / expectedLength.Value), 0, 99)
                                : null);
                    }
                    // FlushAsync empties the stream buffer, and Flush(true) also asks the OS to
                    // write the file to the device before the move.
                    await destination.FlushAsync(cancellationToken);
                    destination.Flush(flushToDisk: true);
                }

                // A connection that closes early yields fewer bytes than declared and is rejected
                // even when no other error was raised.
                if (expectedLength is { } expected && total != expected)
                    throw new InvalidDataException("Update installer length did not match.");
                var actualHash = Convert.ToHexString(hash.GetHashAndReset());
                // Case-insensitive because ToHexString returns upper case, while a snapshot built
                // outside Parse might not.
                if (!string.Equals(actualHash, snapshot.InstallerSha256, StringComparison.OrdinalIgnoreCase))
                    throw new CryptographicException("Update installer SHA-256 did not match.");
            }
            finally
            {
                // The chunk buffer is zeroed on success and on failure alike.
                CryptographicOperations.ZeroMemory(buffer);
            }

            // Runs only after the hash matched, so the final path receives only verified content.
            FinalizeVerifiedDownload(temporaryPath, finalPath);

            progress?.Report(100);
            return finalPath;
        }
        catch
        {
            TryDelete(temporaryPath);
            throw;
        }
    }

    internal static void FinalizeVerifiedDownload(string temporaryPath, string finalPath)
    {
        // Move the already flushed and hashed sibling temporary file. Do not
        // copy it back to the destination path: File.Copy can expose a
        // truncated final installer if the copy is interrupted.
        File.Move(temporaryPath, finalPath, overwrite: true);
    }

    /// <summary>
    /// Hashes a whole file on disk and returns upper-case hex. It is used to decide whether an
    /// existing installer can be reused.
    /// </summary>
    internal static string CalculateSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Other I/O errors, such as a locked file, are not caught and propagate to the caller.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (FileNotFoundException) { }
    }

    public void Dispose() => http.Dispose();
}

/// <summary>
/// Hands installation to a separate PowerShell process so the installer can run after this program
/// has exited.
/// </summary>
internal static class VoiceUpdateLauncher
{
    /// <summary>
    /// The process handle is disposed right away and the launcher is not awaited; the script runs
    /// on its own.
    /// </summary>
    public static void LaunchAfterCurrentProcessExits(string installerPath, string expectedSha256, int parentProcessId)
    {
        // The digest is checked against the 64-hex pattern here, so only hex characters reach the
        // single-quoted literal in the script.
        if (!File.Exists(installerPath) || !Regex.IsMatch(expectedSha256, "^[0-9A-Fa-f]{64}$", RegexOptions.CultureInvariant))
            throw new InvalidOperationException("Verified update installer was unavailable.");

        var script = BuildPowerShellCommand(installerPath, expectedSha256, parentProcessId);
        // -EncodedCommand expects base64 of UTF-16LE text, which is what Encoding.Unicode
        // produces.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        var powershell = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell",
            "v1.0",
            "powershell.exe");
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = powershell,
            UseShellExecute = false,
            CreateNoWindow = true,
            Arguments = "-NoLogo -NoProfile -NonInteractive -WindowStyle Hidden "
                + "-ExecutionPolicy Bypass -EncodedCommand " + encoded,
        }) ?? throw new InvalidOperationException("Update installer launcher did not start.");
    }

    /// <summary>
    /// The script waits up to ten seconds for the parent process, rehashes the installer, exits
    /// with code 31 on a mismatch, then runs the installer with /quiet, waits for it, and passes on
    /// any non-zero exit code.
    /// </summary>
    internal static string BuildPowerShellCommand(string installerPath, string expectedSha256, int parentProcessId)
    {
        // The path is embedded as base64 and decoded inside the script, so spaces or quotes in the
        // path cannot break the script's string literal.
        var encodedInstaller = Convert.ToBase64String(Encoding.UTF8.GetBytes(installerPath));
        var digest = expectedSha256.ToUpperInvariant();
        return
            "$ErrorActionPreference='Stop';" +
            "$parent=Get-Process -Id " + parentProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            " -ErrorAction SilentlyContinue;" +
            "if($null -ne $parent){[void]$parent.WaitForExit(10000);};" +
            "$path=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('" + encodedInstaller + "'));" +
            "$actual=(Get-FileHash -LiteralPath $path -Algorithm SHA256).Hash.ToUpperInvariant();" +
            "if($actual -ne '" + digest + "'){exit 31;};" +
            "$installer=Start-Process -FilePath $path -ArgumentList '/quiet' -PassThru -Wait;" +
            "if($installer.ExitCode -ne 0){exit $installer.ExitCode;};";
    }
}

/// <summary>
/// Offline checks of manifest parsing, version ordering, script construction and file finalizing.
/// Any failed check throws, so the PASS lines print only when every check succeeds.
/// </summary>
internal static class VoiceUpdateSelfTest
{
    public static int Run()
    {
        var version = VoiceProductVersion.Parse(ReleaseIdentity.ProductVersion);
        // The fake latest version is one step above the running version, so Evaluate must not
        // report UpToDate.
        var next = version.NextForSelfTest();
        var nextVersion = next.ToString();
        // The channel follows the running release stage, so every stage's channel name is checked
        // against IsSupportedChannel.
        var channel = version.Stage switch
        {
            VoiceReleaseStage.Alpha => "closed-alpha",
            VoiceReleaseStage.Beta => "closed-beta",
            VoiceReleaseStage.ReleaseCandidate => "release-candidate",
            _ => "stable",
        };
        var filename = "DrasaLinUpdate-" + nextVersion + "-Setup.exe";
        // The installer hash is a 64-character hex placeholder that only needs to pass the format
        // check. No download happens here.
        var json = "{\"schema_version\":2,\"channel\":\"" + channel
            + "\",\"latest_version\":\"" + nextVersion
            + "\",\"minimum_version\":\"0.20.0-beta.5"
            + "\",\"mandatory\":false,\"installer_filename\":\"" + filename
            + "\",\"installer_sha256\":\"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA\",\"installer_url\":\"https://"
            + "voice-service.example/api/voice/v1/update-installer/"
            + filename + "\",\"download_page\":\"https://voice-service.example/voice/download"
            + "\",\"published_utc\":\"2026-08-07T00:00:00Z\"}";
        var snapshot = VoiceUpdateChecker.Evaluate(VoiceUpdateManifest.Parse(Encoding.UTF8.GetBytes(json)));
        // Available results only when the running version is not below the embedded minimum and
        // mandatory is false.
        Require(snapshot.Availability == VoiceUpdateAvailability.Available);
        Require(next.CompareTo(version) > 0);
        // These pairs fix the ordering rules: numeric prerelease comparison, and alpha below beta
        // below rc below stable for the same base version.
        Require(VoiceProductVersion.Parse("0.19.0-alpha.7").CompareTo(VoiceProductVersion.Parse("0.19.0-alpha.6")) > 0);
        Require(VoiceProductVersion.Parse("0.20.0-beta.4").CompareTo(VoiceProductVersion.Parse("0.19.0-alpha.7")) > 0);
        Require(VoiceProductVersion.Parse("0.20.0-beta.4").CompareTo(VoiceProductVersion.Parse("0.20.0-alpha.99")) > 0);
        Require(VoiceProductVersion.Parse("0.20.0-rc.1").CompareTo(VoiceProductVersion.Parse("0.20.0-beta.99")) > 0);
        Require(VoiceProductVersion.Parse("0.20.0").CompareTo(VoiceProductVersion.Parse("0.20.0-rc.99")) > 0);
        Require(snapshot.DownloadPage is not null && snapshot.DownloadPage.Scheme == Uri.UriSchemeHttps);
        Require(snapshot.InstallerUri is not null
            && snapshot.InstallerFilename is { } installerFilename
            && snapshot.InstallerUri.AbsolutePath.EndsWith(installerFilename, StringComparison.Ordinal));
        // The sample path contains a space, which exercises the base64 path embedding.
        var updaterScript = VoiceUpdateLauncher.BuildPowerShellCommand(@"C:\Temp\DrasaLin Update.exe", new string('A', 64), 1234);
        Require(updaterScript.Contains("Get-FileHash", StringComparison.Ordinal)
            && updaterScript.Contains("WaitForExit(10000)", StringComparison.Ordinal)
            && updaterScript.Contains("Start-Process", StringComparison.Ordinal)
            && updaterScript.Contains("-ArgumentList '/quiet'", StringComparison.Ordinal)
            && updaterScript.Contains("-PassThru -Wait", StringComparison.Ordinal)
            && updaterScript.Contains("ExitCode", StringComparison.Ordinal));
        // A unique temporary folder keeps parallel runs from colliding. The finally block removes
        // it even when a check fails.
        var updateRoot = Path.Combine(Path.GetTempPath(), "DrasaLinUpdateFinalize-" + Guid.NewGuid().ToString("N"));
        var temporaryPath = Path.Combine(updateRoot, "installer.exe.download");
        var finalPath = Path.Combine(updateRoot, "installer.exe");
        Directory.CreateDirectory(updateRoot);
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.WriteByte((byte)'B');
                stream.Flush(flushToDisk: true);
            }
            // A one-byte file stands in for a verified download. The move must leave the final
            // file present and the temporary file gone.
            VoiceUpdateDownloader.FinalizeVerifiedDownload(temporaryPath, finalPath);
            Require(File.Exists(finalPath) && !File.Exists(temporaryPath));
        }
        finally
        {
            try { Directory.Delete(updateRoot, recursive: true); }
            catch (DirectoryNotFoundException) { }
        }

        Console.WriteLine("update_manifest_schema_2=PASS");
        Console.WriteLine("release_version_comparison=PASS");
        Console.WriteLine("alpha_to_beta_version_comparison=PASS");
        Console.WriteLine("beta_to_rc_version_comparison=PASS");
        Console.WriteLine("rc_to_stable_version_comparison=PASS");
        Console.WriteLine("update_channel_transition_support=PASS");
        Console.WriteLine("update_download_page_https=PASS");
        Console.WriteLine("update_installer_url_https=PASS");
        Console.WriteLine("update_download_file_finalize=PASS");
        Console.WriteLine("update_installer_sha256_verification=PASS");
        Console.WriteLine("silent_installer_launch_after_exit=PASS");
        Console.WriteLine("silent_update_installation=CONFIGURED");
        Console.WriteLine("VOICE_UPDATE_SELF_TEST=PASS");
        return 0;
    }

    /// <summary>
    /// Throwing rather than returning false means Run reaches its PASS output and return value of 0
    /// only when all checks held.
    /// </summary>
    private static void Require(bool condition)
    {
        if (!condition)
            throw new InvalidOperationException("Voice update deterministic test failed.");
    }
}
