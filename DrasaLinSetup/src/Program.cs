using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;

namespace DrasaLin.Setup;

/// <summary>
/// The setup's entry point and its install. Each release is unpacked into a folder of its own and
/// checked file by file before the active-release marker names it, so a failed install never
/// changes which release the user runs.
/// </summary>
internal static class Program
{
    internal sealed record InstallResult(string ReleaseName, string ApplicationPath);

    private const string ActiveReleaseMarker = "active-release";
    private const string ApplicationFileName = "DrasaLin.exe";
    private const string ShortcutFileName = "The DrasaLin.url";

    /// <summary>
    /// Per user, so installs and upgrades never need elevation. The wizard shows this folder and
    /// it cannot be changed.
    /// </summary>
    internal static string DefaultInstallRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "Programs", "DrasaLin");

    /// <summary>
    /// The wizard by default, its exit code the form's; "/quiet" is what the client's updater
    /// runs.
    /// </summary>
    [STAThread]
    private static int Main(string[] arguments)
    {
        try
        {
            if (arguments.Contains("/quiet", StringComparer.OrdinalIgnoreCase))
            {
                return InstallQuietly();
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using InstallerWizardForm wizard = new(ReleaseIdentity.ProductVersion, DefaultInstallRoot, ReadActiveRelease(DefaultInstallRoot));
            Application.Run(wizard);
            return wizard.ExitCode;
        }
        catch (Exception exception)
        {
            InstallerLog.Write("fatal_error", exception.GetType().Name + ": " + exception.Message);
            return 1;
        }
    }

    /// <summary>
    /// No window and the wizard's default options, then the installed client is started, as the
    /// update prompt promises. A failure gives the exit code the wizard would give.
    /// </summary>
    private static int InstallQuietly()
    {
        string? previous = ReadActiveRelease(DefaultInstallRoot);
        InstallerLog.Write("setup_started", $"version={ReleaseIdentity.ProductVersion} previous={previous ?? "none"} mode=quiet");
        LastStage progress = new();
        InstallerOptions options = new(CreateDesktopShortcut: true, LaunchAfterInstall: true);
        InstallResult result;
        try
        {
            result = PerformInstall(null, options, progress);
        }
        catch (Exception exception)
        {
            int exitCode = InstallerWizardForm.DetermineFailureExitCode(progress.Stage);
            InstallerLog.Write("setup_failed", "type=" + exception.GetType().Name + " exit_code=" + exitCode);
            return exitCode;
        }
        InstallerLog.Write("setup_completed", "release=" + result.ReleaseName + " exit_code=0");
        // As in the wizard, a launch failure is logged but the install still succeeded.
        try
        {
            StartInstalledApplication(result.ApplicationPath);
        }
        catch (Exception exception)
        {
            InstallerLog.Write("launch_failed", exception.GetType().Name);
        }
        return 0;
    }

    internal static InstallResult PerformInstall(IReadOnlyList<PayloadFile>? payload, InstallerOptions options, IProgress<InstallerProgress> progress)
        => PerformInstall(payload, options, progress, DefaultInstallRoot);

    /// <summary>
    /// A null payload means the embedded one. Each stage is reported before its work starts,
    /// because a failure's exit code is read from the last stage reported. Until the marker is
    /// written the new folder is removed on failure; after it, the new release stays active.
    /// </summary>
    internal static InstallResult PerformInstall(IReadOnlyList<PayloadFile>? payload, InstallerOptions options, IProgress<InstallerProgress> progress, string installRoot)
    {
        string stage = string.Empty;
        void Report(int percent, string nextStage, string detail)
        {
            if (nextStage != stage)
            {
                InstallerLog.Write("install_stage", nextStage);
                stage = nextStage;
            }
            progress.Report(new InstallerProgress(percent, nextStage, detail));
        }

        string releases = Path.Combine(installRoot, "releases");
        string? previous = ReadActiveRelease(installRoot);
        string releaseName = NewReleaseName(releases);
        string releaseFolder = Path.Combine(releases, releaseName);
        string applicationPath = Path.Combine(releaseFolder, ApplicationFileName);
        bool activated = false;
        try
        {
            Report(0, "Extracting payload", "Reading the release.");
            payload ??= PayloadFile.LoadEmbedded();
            Directory.CreateDirectory(releaseFolder);
            for (int index = 0; index < payload.Count; index++)
            {
                string target = Path.Combine(releaseFolder, payload[index].RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllBytes(target, payload[index].Content);
                Report(5 + 35 * (index + 1) / payload.Count, "Extracting payload", payload[index].RelativePath);
            }

            // The files are read back from disk, so what is checked is what will run.
            for (int index = 0; index < payload.Count; index++)
            {
                Report(40 + 20 * index / payload.Count, "Validating installed files", payload[index].RelativePath);
                string actual = Sha256Of(Path.Combine(releaseFolder, payload[index].RelativePath));
                if (!string.Equals(actual, payload[index].Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(payload[index].RelativePath + " failed its SHA-256 check.");
                }
            }
            if (!File.Exists(applicationPath))
            {
                Report(60, "Validating installed files", ApplicationFileName);
                throw new InvalidDataException("The payload has no " + ApplicationFileName + ".");
            }

            Report(60, "Migrating settings", "Bringing your settings to this release.");
            MigrateSettings(applicationPath);

            Report(70, "Activating release", releaseName);
            WriteActiveRelease(installRoot, releaseName);
            activated = true;
            InstallerLog.Write("release_activated", "release=" + releaseName + " previous=" + (previous ?? "none"));

            Report(80, "Windows integration", options.CreateDesktopShortcut ? "Creating the desktop shortcut." : "No desktop shortcut.");
            if (options.CreateDesktopShortcut)
            {
                CreateDesktopShortcut(applicationPath);
            }

            Report(90, "Finalising", "Removing releases older than the previous one.");
            RemoveOlderReleases(releases, releaseName, previous);
            Report(100, "Finalising", "Release " + releaseName + " is active.");
            return new InstallResult(releaseName, applicationPath);
        }
        catch (Exception exception)
        {
            InstallerLog.Write("install_failed", "stage=" + stage + " " + exception.GetType().Name + ": " + exception.Message);
            if (!activated && Directory.Exists(releaseFolder))
            {
                TryDeleteFolder(releaseFolder);
            }
            throw;
        }
    }

    /// <summary>
    /// Mono runs a managed .exe given to Process.Start with mono, as Windows runs it directly.
    /// </summary>
    internal static void StartInstalledApplication(string path)
    {
        using Process? process = Process.Start(new ProcessStartInfo(path)
        {
            WorkingDirectory = Path.GetDirectoryName(path),
            UseShellExecute = false
        });
        InstallerLog.Write("application_started", path);
    }

    /// <summary>
    /// The release the marker names, or null when there is none or its folder is gone.
    /// </summary>
    internal static string? ReadActiveRelease(string installRoot)
    {
        try
        {
            string name = File.ReadAllText(Path.Combine(installRoot, ActiveReleaseMarker)).Trim();
            return name.Length > 0 && Directory.Exists(Path.Combine(installRoot, "releases", name)) ? name : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The product version plus the UTC time, so reinstalling the same version still gets a new
    /// folder and the previous one stays for rollback.
    /// </summary>
    private static string NewReleaseName(string releases)
    {
        string baseName = ReleaseIdentity.ProductVersion + "+" + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        string name = baseName;
        for (int attempt = 2; Directory.Exists(Path.Combine(releases, name)); attempt++)
        {
            name = baseName + "." + attempt;
        }
        return name;
    }

    private static string Sha256Of(string path)
    {
        using FileStream stream = File.OpenRead(path);
        using SHA256 sha256 = SHA256.Create();
        return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
    }

    /// <summary>
    /// The new release's own SettingsStore, loaded from its folder, migrates and saves the
    /// settings, so the schema steps are always the release's. ClientSettings.cs is not compiled
    /// in: it needs client types from Program.2.cs, and System.Text.Json beside the setup, which
    /// the updater runs as a single file.
    /// </summary>
    private static void MigrateSettings(string applicationPath)
    {
        MethodInfo load = Assembly.LoadFrom(applicationPath).GetType("SettingsStore", throwOnError: true)!
            .GetMethod("Load", BindingFlags.Public | BindingFlags.Static)
            ?? throw new MissingMethodException("SettingsStore", "Load");
        try
        {
            load.Invoke(null, null);
        }
        catch (TargetInvocationException exception) when (exception.InnerException is not null)
        {
            ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
        }
    }

    /// <summary>
    /// Written beside the marker and moved over it, so the marker always names a whole release.
    /// </summary>
    private static void WriteActiveRelease(string installRoot, string releaseName)
    {
        string marker = Path.Combine(installRoot, ActiveReleaseMarker);
        string temporary = marker + ".tmp";
        using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            byte[] bytes = Encoding.UTF8.GetBytes(releaseName);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, marker, overwrite: true);
    }

    /// <summary>
    /// An Internet Shortcut file, which needs no COM to write and opens the executable it points
    /// at.
    /// </summary>
    private static void CreateDesktopShortcut(string applicationPath)
    {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify);
        Directory.CreateDirectory(desktop);
        File.WriteAllText(Path.Combine(desktop, ShortcutFileName), "[InternetShortcut]\r\nURL=" + new Uri(applicationPath).AbsoluteUri + "\r\n");
    }

    /// <summary>
    /// Keeps the new release and the one it replaced. A folder still in use stays until the next
    /// install, so this never fails the install.
    /// </summary>
    private static void RemoveOlderReleases(string releases, string current, string? previous)
    {
        foreach (string folder in Directory.GetDirectories(releases))
        {
            string name = Path.GetFileName(folder);
            if (name != current && name != previous && TryDeleteFolder(folder))
            {
                InstallerLog.Write("release_removed", name);
            }
        }
    }

    private static bool TryDeleteFolder(string folder)
    {
        try
        {
            Directory.Delete(folder, recursive: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            InstallerLog.Write("folder_not_removed", folder + " " + exception.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// The silent install has no window to show progress in; it keeps only the last stage, which
    /// a failure's exit code is read from.
    /// </summary>
    private sealed class LastStage : IProgress<InstallerProgress>
    {
        public string Stage { get; private set; } = string.Empty;

        public void Report(InstallerProgress value) => Stage = value.Stage;
    }
}
