extern alias Setup;

using System.Diagnostics;
using System.Security.Cryptography;
using Setup::DrasaLin.Setup;

namespace DrasaLin.Tests;

using Process = System.Diagnostics.Process;

/// <summary>
/// The setup as the client's updater runs it, and an install whose payload fails its hash. The
/// setup's types come in under the "Setup" alias, because it compiles client files of its own.
/// </summary>
public class SetupTests
{
    private static string SetupDirectory => Path.Combine(ClientProcess.RepositoryRoot, "DrasaLinSetup", "bin", "Debug", "net48");

    /// <summary>
    /// The in-process install writes the setup log; this keeps it out of the user's data folder.
    /// </summary>
    static SetupTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "drasalin-setup-log-" + Guid.NewGuid().ToString("N")));
    }

    [Fact]
    public void QuietInstallActivatesVerifiedReleaseAndStartsClient()
    {
        // ClientProcess gives the setup, and the client it starts, a home folder of their own.
        ClientProcess home = new();
        ProcessStartInfo start = new("mono", "DrasaLinSetup.exe /quiet") { WorkingDirectory = SetupDirectory, UseShellExecute = false };
        foreach (KeyValuePair<string, string> variable in home.Environment)
            start.EnvironmentVariables[variable.Key] = variable.Value;
        try
        {
            using Process setup = Process.Start(start)!;
            Assert.True(setup.WaitForExit(120_000));
            Assert.Equal(0, setup.ExitCode);

            string root = Path.Combine(home.Environment["XDG_DATA_HOME"], "Programs", "DrasaLin");
            string release = File.ReadAllText(Path.Combine(root, "active-release"));
            // Every file the setup carries is installed with the SHA-256 its build recorded.
            IReadOnlyList<PayloadFile> payload = PayloadFile.LoadEmbedded();
            Assert.Contains(payload, file => file.RelativePath == "DrasaLin.exe");
            foreach (PayloadFile file in payload)
                Assert.Equal(file.Sha256, Sha256(Path.Combine(root, "releases", release, file.RelativePath)));
            Assert.Contains("/releases/" + release + "/DrasaLin.exe", File.ReadAllText(Path.Combine(home.Home, "Desktop", "The DrasaLin.url")));

            Stopwatch waited = Stopwatch.StartNew();
            while (!home.Log.Contains("client_started") && waited.Elapsed < TimeSpan.FromSeconds(60))
                Thread.Sleep(250);
            Assert.Contains("client_started", home.Log);
        }
        finally
        {
            StopProcessesUnder(home.Home);
        }
    }

    [Fact]
    public void PayloadFileFailingItsHashStopsAtValidationAndKeepsActiveRelease()
    {
        string root = Path.Combine(Path.GetTempPath(), "drasalin-setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "releases", "previous"));
        File.WriteAllText(Path.Combine(root, "active-release"), "previous");
        List<PayloadFile> payload = PayloadFile.LoadEmbedded().ToList();
        int exe = payload.FindIndex(file => file.RelativePath == "DrasaLin.exe");
        payload[exe] = payload[exe] with { Content = [.. payload[exe].Content, 0] };
        Stages stages = new();

        Assert.Throws<InvalidDataException>(() => Setup::DrasaLin.Setup.Program.PerformInstall(payload, new InstallerOptions(false, false), stages, root));

        Assert.Equal("Validating installed files", stages.Last());
        Assert.Equal(3, InstallerWizardForm.DetermineFailureExitCode(stages.Last()));
        Assert.Equal("previous", File.ReadAllText(Path.Combine(root, "active-release")));
        Assert.Equal(["previous"], Directory.GetDirectories(Path.Combine(root, "releases")).Select(Path.GetFileName));
    }

    private static string Sha256(string path)
    {
        using SHA256 sha256 = SHA256.Create();
        return BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(path))).Replace("-", string.Empty);
    }

    /// <summary>
    /// The client the setup started runs on; it is found by its home folder in its command line.
    /// </summary>
    private static void StopProcessesUnder(string home)
    {
        foreach (string process in Directory.GetDirectories("/proc"))
        {
            try
            {
                if (int.TryParse(Path.GetFileName(process), out int id) && File.ReadAllText(Path.Combine(process, "cmdline")).Contains(home))
                    Process.GetProcessById(id).Kill();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
            }
        }
    }

    private sealed class Stages : List<string>, IProgress<InstallerProgress>
    {
        public void Report(InstallerProgress value) => Add(value.Stage);
    }
}
