/*
 * Holds immutable update-check states: an availability value, the status text to show, and
 * optional release and installer details, which the preset NotChecked and Checking snapshots leave
 * null.
 */
namespace DrasaLin;

internal enum VoiceUpdateAvailability
{
    NotChecked,
    Checking,
    UpToDate,
    Available,
    Required,
    Unavailable,
    Downloading
}

internal sealed record VoiceUpdateSnapshot(VoiceUpdateAvailability Availability, string DisplayText, string? LatestVersion, string? InstallerFilename, string? InstallerSha256, Uri? InstallerUri, Uri? DownloadPage)
{
    public static VoiceUpdateSnapshot NotChecked { get; } = new(VoiceUpdateAvailability.NotChecked, "UPDATE STATUS: NOT CHECKED", null, null, null, null, null);
    public static VoiceUpdateSnapshot Checking { get; } = new(VoiceUpdateAvailability.Checking, "CHECKING FOR UPDATES...", null, null, null, null, null);
    /// <summary>
    /// The with-copy keeps the version and installer fields, so a percent of 42 gives "DOWNLOADING
    /// UPDATE: 42%", while null gives the text without a percentage.
    /// </summary>
    public VoiceUpdateSnapshot AsDownloading(int? percent) { return this with { Availability = VoiceUpdateAvailability.Downloading, DisplayText = percent is int completed ? "DOWNLOADING UPDATE: " + completed + "%" : "DOWNLOADING UPDATE..." }; }
}
