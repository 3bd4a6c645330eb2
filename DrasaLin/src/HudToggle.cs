/// <summary>
/// A fixed-size 46×24 on/off switch, drawn as a rounded track with a round thumb on the left when
/// off and on the right when on. Clicks and the Space or Enter key flip Checked. Its setter updates
/// the accessible description, repaints and raises CheckedChanged only when the value actually
/// changes.
/// </summary>
internal sealed class HudToggle : System.Windows.Forms.Control
{
    private bool isChecked;

    public event EventHandler CheckedChanged;

    public VoiceThemePalette Palette { get; set; } = VoiceTheme.Dark;

    public bool Checked
    {
        get => isChecked;
        set
        {
            if (isChecked == value)
            {
                return;
            }

            isChecked = value;
            // Keeps the accessible state text in step with what the switch shows.
            AccessibleDescription = isChecked ? "On" : "Off";
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public HudToggle()
    {
        DoubleBuffered = true;
        Size = new System.Drawing.Size(46, 24);
        MinimumSize = new System.Drawing.Size(46, 24);
        MaximumSize = new System.Drawing.Size(46, 24);
        Cursor = System.Windows.Forms.Cursors.Hand;
        TabStop = true;
        AccessibleRole = System.Windows.Forms.AccessibleRole.CheckButton;
        AccessibleDescription = "Off";
    }

    protected override void OnClick(EventArgs eventArgs)
    {
        base.OnClick(eventArgs);
        Checked = !Checked;
    }

    protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs eventArgs)
    {
        if (eventArgs.KeyCode == System.Windows.Forms.Keys.Space || eventArgs.KeyCode == System.Windows.Forms.Keys.Enter)
        {
            Checked = !Checked;
            eventArgs.Handled = true;
            return;
        }

        base.OnKeyDown(eventArgs);
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs eventArgs)
    {
        base.OnPaint(eventArgs);
        eventArgs.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // At the default size the track is 45×19, starting 2 px down, with radius 9. The thumb is
        // Max(12, 13) = 13 px, at x 3 when off or 45 - 13 - 3 = 29 when on, and at y 2 + (19 - 13)
        // / 2 = 5.
        var bounds = new System.Drawing.Rectangle(0, 2, Width - 1, Height - 5);
        int radius = bounds.Height / 2;
        using var path = RoundedRectangle(bounds, radius);
        using var background = new System.Drawing.SolidBrush(Checked ? Palette.Accent : Palette.Input);
        using var border = new System.Drawing.Pen(Palette.Border);
        eventArgs.Graphics.FillPath(background, path);
        eventArgs.Graphics.DrawPath(border, path);

        int thumbDiameter = Math.Max(12, bounds.Height - 6);
        int thumbX = Checked ? bounds.Right - thumbDiameter - 3 : bounds.Left + 3;
        var thumb = new System.Drawing.Rectangle(thumbX, bounds.Top + (bounds.Height - thumbDiameter) / 2, thumbDiameter, thumbDiameter);
        using var thumbBrush = new System.Drawing.SolidBrush(Checked ? Palette.Window : Palette.SecondaryText);
        eventArgs.Graphics.FillEllipse(thumbBrush, thumb);

        if (Focused)
        {
            System.Windows.Forms.ControlPaint.DrawFocusRectangle(eventArgs.Graphics, ClientRectangle, Palette.PrimaryText, Palette.Window);
        }
    }

    private static System.Drawing.Drawing2D.GraphicsPath RoundedRectangle(System.Drawing.Rectangle bounds, int radius)
    {
        // Two half-circle arcs, the left from 90° and the right from 270°, each sweeping 180°, are
        // joined by straight top and bottom edges into a pill shape. The diameter is at least 2,
        // so a zero radius still gives a valid arc.
        int diameter = Math.Max(2, radius * 2);
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 90F, 180F);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270F, 180F);
        path.CloseFigure();
        return path;
    }
}
