/// <summary>
/// A read-only drop-down list whose items OnDrawItem paints in VoiceThemePalette colours, with the
/// highlighted item on the hover background in accent-hover text. ApplyPalette stores the palette
/// for later drawing and sets the box's own colours.
/// </summary>
internal sealed class HudComboBox : System.Windows.Forms.ComboBox
{
    public VoiceThemePalette Palette { get; set; } = VoiceTheme.Dark;

    public HudComboBox()
    {
        DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
        DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        IntegralHeight = false;
        DropDownHeight = 220;
        ItemHeight = 24;
        Height = 30;
    }

    public void ApplyPalette(VoiceThemePalette palette)
    {
        Palette = palette;
        BackColor = palette.Input;
        ForeColor = palette.PrimaryText;
        Invalidate();
    }

    protected override void OnDrawItem(System.Windows.Forms.DrawItemEventArgs eventArgs)
    {
        // Index -1 comes when there is no item to draw, so nothing is painted.
        if (eventArgs.Index < 0)
        {
            return;
        }

        bool selected = eventArgs.State.HasFlag(System.Windows.Forms.DrawItemState.Selected);
        System.Drawing.Color backgroundColor = selected ? Palette.Hover : Palette.Input;
        System.Drawing.Color foregroundColor = selected ? Palette.AccentHover : Palette.PrimaryText;
        using var background = new System.Drawing.SolidBrush(backgroundColor);
        using var foreground = new System.Drawing.SolidBrush(foregroundColor);
        eventArgs.Graphics.FillRectangle(background, eventArgs.Bounds);
        // GetItemText applies any display member or formatting; a null result becomes empty text.
        string text = GetItemText(Items[eventArgs.Index]) ?? string.Empty;
        // NoPrefix draws an ampersand literally rather than as a mnemonic underline, and
        // EndEllipsis cuts long names with an ellipsis.
        var formatting = System.Windows.Forms.TextFormatFlags.EndEllipsis
            | System.Windows.Forms.TextFormatFlags.VerticalCenter
            | System.Windows.Forms.TextFormatFlags.NoPrefix;
        // Text starts 7 px in and keeps 5 px clear on the right; its width never drops below 1 in
        // very narrow boxes.
        var textBounds = new System.Drawing.Rectangle(eventArgs.Bounds.X + 7, eventArgs.Bounds.Y, Math.Max(1, eventArgs.Bounds.Width - 12), eventArgs.Bounds.Height);
        System.Windows.Forms.TextRenderer.DrawText(eventArgs.Graphics, text, Font, textBounds, foregroundColor, formatting);
        eventArgs.DrawFocusRectangle();
    }
}
