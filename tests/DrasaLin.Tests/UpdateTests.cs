using System.Security.Cryptography;

namespace DrasaLin.Tests;

/// <summary>
/// The client's update check and verified download, in the test process, against the stand-in's
/// manifest and installer (the setup built here).
/// </summary>
[Collection("voice service")]
public class UpdateTests(VoiceServiceFixture voice)
{
    [Fact]
    public async Task NewerReleaseDownloadsAndVerifies()
    {
        voice.UseInThisProcess();
        voice.Operator("update-mode newer");
        using VoiceUpdateChecker checker = new();
        VoiceUpdateSnapshot snapshot = await checker.CheckAsync(CancellationToken.None);
        Assert.Equal((VoiceUpdateAvailability.Available, "UPDATE AVAILABLE: v0.20.0-beta.6"), (snapshot.Availability, snapshot.DisplayText));

        using VoiceUpdateDownloader downloader = new();
        string installer = await downloader.DownloadAndVerifyAsync(snapshot, null, CancellationToken.None);
        // The verified installer is kept in the updates folder under the manifest's filename.
        Assert.Equal(Path.Combine(ClientPaths.Updates, snapshot.InstallerFilename!), installer);
        Assert.Equal(snapshot.InstallerSha256, VoiceUpdateDownloader.CalculateSha256(installer), StringComparer.OrdinalIgnoreCase);

        voice.Operator("update-mode none");
        Assert.Equal(VoiceUpdateAvailability.UpToDate, (await checker.CheckAsync(CancellationToken.None)).Availability);
    }

    [Fact]
    public async Task InstallerWhoseHashDiffersIsRefusedAndRemoved()
    {
        voice.UseInThisProcess();
        voice.Operator("update-mode badhash");
        try
        {
            using VoiceUpdateChecker checker = new();
            VoiceUpdateSnapshot snapshot = await checker.CheckAsync(CancellationToken.None);
            string installer = Path.Combine(ClientPaths.Updates, snapshot.InstallerFilename!);
            // Removes any installer left by the other test, so the check below reflects only this
            // refused download.
            if (File.Exists(installer))
                File.Delete(installer);
            using VoiceUpdateDownloader downloader = new();
            await Assert.ThrowsAsync<CryptographicException>(() => downloader.DownloadAndVerifyAsync(snapshot, null, CancellationToken.None));
            // Neither the installer nor its partial .download file may be left behind.
            Assert.False(File.Exists(installer) || File.Exists(installer + ".download"));
        }
        finally
        {
            voice.Operator("update-mode newer");
        }
    }
}
