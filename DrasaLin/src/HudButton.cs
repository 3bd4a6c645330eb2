/// <summary>
/// A flat WinForms button that takes its colours from a VoiceThemePalette according to its
/// HudButtonTone. ApplyPalette stores the palette and picks the colours for the enabled or disabled
/// state. OnEnabledChanged calls it again with the stored palette, so toggling Enabled recolours
/// the button without the caller passing the palette again.
/// </summary>
internal sealed class HudButton : System.Windows.Forms.Button
{
    public VoiceThemePalette Palette { get; set; } = VoiceTheme.Dark;
    public HudButtonTone Tone { get; set; }
    public bool PreserveToneWhenDisabled { get; set; }

    public HudButton()
    {
        FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        FlatAppearance.BorderSize = 1;
        UseVisualStyleBackColor = false;
        Cursor = System.Windows.Forms.Cursors.Hand;
        Height = 34;
        Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
    }

    public void ApplyPalette(VoiceThemePalette palette)
    {
        Palette = palette;
        if (!Enabled)
        {
            // With PreserveToneWhenDisabled, a coloured tone stays recognisable but 12% darker;
            // Secondary, and any button without that flag, falls back to the muted input colours.
            if (PreserveToneWhenDisabled && Tone != HudButtonTone.Secondary)
            {
                BackColor = System.Windows.Forms.ControlPaint.Dark(ResolveToneColor(palette), 0.12F);
                ForeColor = palette.PrimaryText;
                // Border, hover and pressed colours all equal the background, so a disabled button
                // shows no hover or press feedback.
                FlatAppearance.BorderColor = BackColor;
                FlatAppearance.MouseOverBackColor = BackColor;
                FlatAppearance.MouseDownBackColor = BackColor;
            }
            else
            {
                BackColor = palette.Input;
                ForeColor = palette.SecondaryText;
                FlatAppearance.BorderColor = palette.Border;
                FlatAppearance.MouseOverBackColor = palette.Input;
                FlatAppearance.MouseDownBackColor = palette.Input;
            }
            Cursor = System.Windows.Forms.Cursors.Default;
            Invalidate();
            return;
        }

        Cursor = System.Windows.Forms.Cursors.Hand;
        BackColor = ResolveToneColor(palette);
        // Only Secondary uses the normal text and border colours; every other tone, Neutral
        // included, draws window-coloured text on the tone colour with a border that matches the
        // fill.
        ForeColor = Tone == HudButtonTone.Secondary ? palette.PrimaryText : palette.Window;
        FlatAppearance.BorderColor = Tone == HudButtonTone.Secondary ? palette.Border : BackColor;
        FlatAppearance.MouseOverBackColor = Tone switch
        {
            HudButtonTone.Accent => palette.AccentHover,
            HudButtonTone.Success => System.Windows.Forms.ControlPaint.Light(palette.Success, 0.08F),
            HudButtonTone.Warning => System.Windows.Forms.ControlPaint.Light(palette.Warning, 0.08F),
            HudButtonTone.Danger => System.Windows.Forms.ControlPaint.Light(palette.Error, 0.08F),
            _ => palette.Hover
        };
        // The pressed colour is the resolved background darkened by 8%, so it follows whichever
        // tone was chosen.
        FlatAppearance.MouseDownBackColor = System.Windows.Forms.ControlPaint.Dark(BackColor, 0.08F);
        Invalidate();
    }

    private System.Drawing.Color ResolveToneColor(VoiceThemePalette palette)
    {
        // Neutral and Secondary both reach the default arm and use the input colour.
        return Tone switch
        {
            HudButtonTone.Accent => palette.Accent,
            HudButtonTone.Success => palette.Success,
            HudButtonTone.Warning => palette.Warning,
            HudButtonTone.Danger => palette.Error,
            _ => palette.Input
        };
    }

    protected override void OnEnabledChanged(EventArgs eventArgs)
    {
        base.OnEnabledChanged(eventArgs);
        ApplyPalette(Palette);
    }
}

internal enum HudButtonTone
{
    Neutral = 0,
    Accent = 1,
    Success = 2,
    Warning = 3,
    Danger = 4,
    Secondary = 5,
}
