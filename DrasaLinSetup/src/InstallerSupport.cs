using System.IO;

namespace DrasaLin.Setup;

/// <summary>
/// One step of the install as the wizard shows it. Stage is also what a failure's exit code is
/// read from, see InstallerWizardForm.DetermineFailureExitCode.
/// </summary>
internal sealed record InstallerProgress(int Percent, string Stage, string Detail);

internal sealed record InstallerOptions(bool CreateDesktopShortcut, bool LaunchAfterInstall);

/// <summary>
/// One file of a release: where it goes in the release folder, its bytes, and the SHA-256 (hex)
/// the installed copy must have.
/// </summary>
internal sealed record PayloadFile(string RelativePath, byte[] Content, string Sha256)
{
    private const string ManifestName = "payload.manifest";
    private const string Prefix = "payload/";

    /// <summary>
    /// The client build embedded by DrasaLinSetup.csproj. The hashes come from the build's
    /// manifest, not from the bytes read here, so a damaged resource fails validation.
    /// </summary>
    public static IReadOnlyList<PayloadFile> LoadEmbedded()
    {
        System.Reflection.Assembly setup = typeof(PayloadFile).Assembly;
        using Stream manifest = setup.GetManifestResourceStream(ManifestName)
            ?? throw new InvalidDataException("The setup has no embedded payload manifest.");
        using StreamReader reader = new(manifest);
        List<PayloadFile> files = [];
        while (reader.ReadLine() is { } line)
        {
            // "<hash> <relative path>": the path may contain spaces, the hash never does.
            int space = line.IndexOf(' ');
            if (space <= 0)
            {
                continue;
            }
            string relativePath = line.Substring(space + 1);
            using Stream content = setup.GetManifestResourceStream(Prefix + relativePath)
                ?? throw new InvalidDataException("The payload file " + relativePath + " is missing from the setup.");
            using MemoryStream bytes = new();
            content.CopyTo(bytes);
            files.Add(new PayloadFile(relativePath, bytes.ToArray(), line.Substring(0, space)));
        }
        return files;
    }
}

/// <summary>
/// The setup's own log, beside the client's in its data folder, so "Open installer log" and a
/// failed silent update leave something to read. It never throws, because catch blocks call it.
/// </summary>
internal static class InstallerLog
{
    public static string PathForDisplay { get; } = Path.Combine(ClientPaths.Root, "setup.log");

    public static void Write(string eventName, string detail) => ClientLog.Append(PathForDisplay, eventName, detail, long.MaxValue);
}
