/// <summary>
/// The colours every Hud control and the Voice Controls window draw with.
/// </summary>
internal sealed record VoiceThemePalette(
    Color Window,
    Color Input,
    Color Hover,
    Color Border,
    Color PrimaryText,
    Color SecondaryText,
    Color Accent,
    Color AccentHover,
    Color Success,
    Color Warning,
    Color Error);

internal static class VoiceTheme
{
    /// <summary>
    /// Amber on charcoal, the same colours as the installer.
    /// </summary>
    public static VoiceThemePalette Dark { get; } = new(
        Color.FromArgb(30, 33, 36),
        Color.FromArgb(43, 48, 54),
        Color.FromArgb(52, 58, 65),
        Color.FromArgb(58, 64, 72),
        Color.FromArgb(242, 243, 245),
        Color.FromArgb(181, 186, 193),
        Color.FromArgb(213, 164, 106),
        Color.FromArgb(232, 188, 134),
        Color.FromArgb(114, 201, 75),
        Color.FromArgb(226, 154, 58),
        Color.FromArgb(201, 79, 79));

    public static VoiceThemePalette Light { get; } = new(
        Color.FromArgb(245, 246, 248),
        Color.FromArgb(255, 255, 255),
        Color.FromArgb(232, 235, 239),
        Color.FromArgb(206, 210, 216),
        Color.FromArgb(28, 30, 33),
        Color.FromArgb(92, 99, 108),
        Color.FromArgb(176, 118, 52),
        Color.FromArgb(150, 98, 40),
        Color.FromArgb(62, 140, 40),
        Color.FromArgb(191, 120, 20),
        Color.FromArgb(180, 50, 50));

    /// <summary>
    /// Anything other than "light" is the dark theme.
    /// </summary>
    public static VoiceThemePalette For(string appearanceMode) =>
        string.Equals(appearanceMode, "light", StringComparison.OrdinalIgnoreCase) ? Light : Dark;
}
