namespace DrasaLin.Tests;

/// <summary>
/// The only tests that use ClientPaths in the test process; the static constructor points the
/// user's data folder at a fresh temporary folder before ClientPaths is first read.
/// </summary>
[Collection("voice service")]
public class SettingsAndLogTests
{
    static SettingsAndLogTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "drasalin-settings-" + Guid.NewGuid().ToString("N")));
    }

    [Fact]
    public void OlderOrUnreadableSettingsFilesLoadAsSchemaNine()
    {
        Directory.CreateDirectory(ClientPaths.Root);
        // Schema 5: the release tail of 0 ms becomes the 1000 ms default and the file is saved.
        File.WriteAllText(ClientPaths.Settings, "{\"schemaVersion\":5,\"pushToTalkReleaseTailMilliseconds\":0,\"openMicrophoneThresholdDbfs\":-30,\"appearanceMode\":\"light\",\"preferredMicrophone\":\"Desk\"}");
        ClientSettings fromFive = SettingsStore.Load();
        Assert.Equal((9, 1000, -42, "dark", "Desk"), (fromFive.SchemaVersion, fromFive.PushToTalkReleaseTailMilliseconds, fromFive.OpenMicrophoneThresholdDbfs, fromFive.AppearanceMode, fromFive.PreferredMicrophone));
        Assert.Contains("\"schemaVersion\": 9", File.ReadAllText(ClientPaths.Settings));

        // Schema 8: only minimize-to-tray is new, and it starts off; everything else is kept.
        File.WriteAllText(ClientPaths.Settings, "{\"schemaVersion\":8,\"minimizeToSystemTray\":true,\"pushToTalkReleaseTailMilliseconds\":500,\"openMicrophoneThresholdDbfs\":-30,\"appearanceMode\":\"light\"}");
        ClientSettings fromEight = SettingsStore.Load();
        Assert.Equal((9, false, 500, -30, "light"), (fromEight.SchemaVersion, fromEight.MinimizeToSystemTray, fromEight.PushToTalkReleaseTailMilliseconds, fromEight.OpenMicrophoneThresholdDbfs, fromEight.AppearanceMode));

        File.WriteAllText(ClientPaths.Settings, "{not json");
        ClientSettings defaults = SettingsStore.Load();
        Assert.Equal((9, "dark", 100, 1000, -42), (defaults.SchemaVersion, defaults.AppearanceMode, defaults.PlaybackVolumePercent, defaults.PushToTalkReleaseTailMilliseconds, defaults.OpenMicrophoneThresholdDbfs));
    }

    [Fact]
    public void LogRollsOverAndStaysBounded()
    {
        string detail = new('x', 1000);
        for (int line = 0; line < 2500; line++)
            ClientLog.Write("bound_test", detail);
        Assert.True(new FileInfo(ClientPaths.Log).Length <= ClientLog.MaximumBytes);
        Assert.True(new FileInfo(ClientPaths.Log + ".1").Length <= ClientLog.MaximumBytes);
        Assert.EndsWith("bound_test " + detail, File.ReadAllLines(ClientPaths.Log).Last());
    }
}
