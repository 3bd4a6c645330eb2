using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Everything the user can change. A new settings object is already at schema 9 with the
/// defaults; session and identity material never belongs here.
/// </summary>
internal sealed class ClientSettings
{
    public int SchemaVersion { get; set; } = SettingsStore.CurrentSchemaVersion;
    public string AppearanceMode { get; set; } = "dark";
    public string PreferredMicrophone { get; set; } = string.Empty;
    /// <summary>
    /// Empty means the Windows default playback device.
    /// </summary>
    public string PreferredPlaybackDevice { get; set; } = string.Empty;
    public bool Muted { get; set; }
    public bool Deafened { get; set; }
    public int PlaybackVolumePercent { get; set; } = 100;
    public bool PushToTalkEnabled { get; set; }
    public Keys PushToTalkKey { get; set; }
    public HotkeyModifiers PushToTalkHotkeyModifiers { get; set; }
    public int PushToTalkReleaseTailMilliseconds { get; set; } = PttReleaseTailGate.DefaultMilliseconds;
    public int OpenMicrophoneThresholdDbfs { get; set; } = OpenMicrophoneGate.DefaultThresholdDbfs;
    public Keys MuteHotkeyKey { get; set; }
    public HotkeyModifiers MuteHotkeyModifiers { get; set; }
    public Keys DeafenHotkeyKey { get; set; }
    public HotkeyModifiers DeafenHotkeyModifiers { get; set; }
    public bool AutoConnect { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool MinimizeToSystemTray { get; set; }

    public ClientSettings Clone() => (ClientSettings)MemberwiseClone();
}

internal static class SettingsStore
{
    public const int CurrentSchemaVersion = 9;

    /// <summary>
    /// A missing or unreadable file gives the defaults; an older schema is migrated and saved at
    /// once.
    /// </summary>
    public static ClientSettings Load()
    {
        ClientSettings? settings = null;
        try
        {
            if (File.Exists(ClientPaths.Settings))
            {
                settings = JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(ClientPaths.Settings), JsonConfiguration.Options);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            ClientLog.Write("settings_load_failed", exception.GetType().Name);
        }
        if (settings is null)
        {
            return new ClientSettings();
        }
        if (settings.SchemaVersion < CurrentSchemaVersion)
        {
            Migrate(settings);
            Save(settings);
        }
        return settings;
    }

    /// <summary>
    /// The whole file is written beside the old one and then moved over it, so a crash never
    /// leaves half a settings file.
    /// </summary>
    public static void Save(ClientSettings settings)
    {
        Directory.CreateDirectory(ClientPaths.Root);
        string temporaryPath = ClientPaths.Settings + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(settings, JsonConfiguration.Options));
        File.Move(temporaryPath, ClientPaths.Settings, overwrite: true);
    }

    /// <summary>
    /// Steps one schema at a time; each step sets only what that schema introduced.
    /// </summary>
    public static void Migrate(ClientSettings settings)
    {
        if (settings.SchemaVersion < 6)
        {
            settings.PushToTalkReleaseTailMilliseconds = PttReleaseTailGate.DefaultMilliseconds;
            settings.SchemaVersion = 6;
        }
        if (settings.SchemaVersion < 7)
        {
            settings.OpenMicrophoneThresholdDbfs = OpenMicrophoneGate.DefaultThresholdDbfs;
            settings.SchemaVersion = 7;
        }
        if (settings.SchemaVersion < 8)
        {
            settings.AppearanceMode = "dark";
            settings.SchemaVersion = 8;
        }
        if (settings.SchemaVersion < 9)
        {
            settings.MinimizeToSystemTray = false;
            settings.SchemaVersion = 9;
        }
    }
}

internal static class JsonConfiguration
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = true
    };
}
