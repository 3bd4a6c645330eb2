/// <summary>
/// A custom-drawn horizontal slider that holds an integer between Minimum and Maximum. Mouse clicks
/// and drags change it, and so do the arrow, Page, Home and End keys. Every change goes through the
/// Value setter, which clamps the number and raises ValueChanged only when the stored value
/// changes. OnPaint and SetValueFromPoint share one rail layout: a 14 px thumb, with the rail inset
/// by half of it on each side. That way the value picked by the mouse matches where the thumb is
/// drawn.
/// </summary>
internal sealed class HudSlider : System.Windows.Forms.Control
{
    private int minimum;
    private int maximum = 100;
    private int value;
    private bool dragging;

    public event EventHandler ValueChanged;

    public VoiceThemePalette Palette { get; set; } = VoiceTheme.Dark;

    public int Minimum
    {
        get => minimum;
        set
        {
            // Maximum is pushed up to keep at least one unit of range, because Maximum - Minimum
            // is a divisor in OnPaint. E.g. setting minimum 100 while maximum is 100 moves maximum
            // to 101.
            minimum = value;
            if (maximum <= minimum)
            {
                maximum = minimum + 1;
            }

            // Reassigning reclamps the current value into the new range; it raises ValueChanged
            // only if clamping moved it.
            Value = this.value;
            Invalidate();
        }
    }

    public int Maximum
    {
        get => maximum;
        set
        {
            // A maximum at or below Minimum becomes Minimum + 1; Minimum itself is never moved
            // here.
            maximum = Math.Max(value, minimum + 1);
            Value = this.value;
            Invalidate();
        }
    }

    public int Value
    {
        get => value;
        set
        {
            int clampedValue = Math.Clamp(value, Minimum, Maximum);
            // When the value is the same after clamping, there is no repaint and no event.
            if (this.value == clampedValue)
            {
                return;
            }

            this.value = clampedValue;
            Invalidate();
            // Raised after the stored value and the repaint request are updated, so handlers read
            // the new Value.
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public int SmallChange { get; set; } = 1;

    public int LargeChange { get; set; } = 10;

    public HudSlider()
    {
        DoubleBuffered = true;
        Height = 28;
        MinimumSize = new System.Drawing.Size(100, 28);
        Cursor = System.Windows.Forms.Cursors.Hand;
        TabStop = true;
        AccessibleRole = System.Windows.Forms.AccessibleRole.Slider;
    }

    protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs eventArgs)
    {
        base.OnMouseDown(eventArgs);
        if (eventArgs.Button == System.Windows.Forms.MouseButtons.Left)
        {
            dragging = true;
            // Mouse capture keeps move events arriving while the drag leaves the control's bounds.
            Capture = true;
            SetValueFromPoint(eventArgs.X);
        }
    }

    protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs eventArgs)
    {
        base.OnMouseMove(eventArgs);
        if (dragging)
        {
            SetValueFromPoint(eventArgs.X);
        }
    }

    protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs eventArgs)
    {
        base.OnMouseUp(eventArgs);
        // Any button release ends the drag, not only the left one.
        dragging = false;
        Capture = false;
    }

    /// <summary>
    /// The arrow keys step the value, so they reach OnKeyDown instead of moving the focus.
    /// </summary>
    protected override bool IsInputKey(System.Windows.Forms.Keys keyData) => keyData switch
    {
        System.Windows.Forms.Keys.Left or System.Windows.Forms.Keys.Right or System.Windows.Forms.Keys.Up or System.Windows.Forms.Keys.Down => true,
        _ => base.IsInputKey(keyData),
    };

    protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs eventArgs)
    {
        switch (eventArgs.KeyCode)
        {
            case System.Windows.Forms.Keys.Left:
            case System.Windows.Forms.Keys.Down:
                // Each step is at least 1, so a zero or negative SmallChange still moves in the
                // pressed direction; the Value setter clamps the result.
                Value -= Math.Max(1, SmallChange);
                eventArgs.Handled = true;
                break;
            case System.Windows.Forms.Keys.Right:
            case System.Windows.Forms.Keys.Up:
                Value += Math.Max(1, SmallChange);
                eventArgs.Handled = true;
                break;
            case System.Windows.Forms.Keys.PageDown:
                Value -= Math.Max(1, LargeChange);
                eventArgs.Handled = true;
                break;
            case System.Windows.Forms.Keys.PageUp:
                Value += Math.Max(1, LargeChange);
                eventArgs.Handled = true;
                break;
            case System.Windows.Forms.Keys.Home:
                Value = Minimum;
                eventArgs.Handled = true;
                break;
            case System.Windows.Forms.Keys.End:
                Value = Maximum;
                eventArgs.Handled = true;
                break;
            default:
                base.OnKeyDown(eventArgs);
                break;
        }
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs eventArgs)
    {
        base.OnPaint(eventArgs);
        eventArgs.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        const int thumbDiameter = 14;
        int left = thumbDiameter / 2;
        // The rail runs from 7 px to Width - 8 px. E.g. at Width 207 it spans 7 to 199, 192 px
        // wide; Value 50 in 0..100 gives ratio 0.5 and 96 filled pixels.
        int right = Math.Max(left + 1, Width - thumbDiameter / 2 - 1);
        int center = Height / 2;
        var railBounds = new System.Drawing.Rectangle(left, center - 2, right - left, 4);
        double ratio = (double)(Value - Minimum) / (Maximum - Minimum);
        int filledWidth = (int)Math.Round(railBounds.Width * ratio);
        var active = Enabled ? Palette.Accent : Palette.SecondaryText;
        var inactive = Enabled ? Palette.Border : System.Windows.Forms.ControlPaint.Dark(Palette.Border, 0.12F);

        using var inactiveBrush = new System.Drawing.SolidBrush(inactive);
        using var activeBrush = new System.Drawing.SolidBrush(active);
        eventArgs.Graphics.FillRectangle(inactiveBrush, railBounds);
        if (filledWidth > 0)
        {
            eventArgs.Graphics.FillRectangle(activeBrush, new System.Drawing.Rectangle(railBounds.Left, railBounds.Top, filledWidth, railBounds.Height));
        }

        // The thumb is centred on the end of the fill, 7 + 96 - 7 = 96 in that example; the clamp
        // keeps it inside the control at either end.
        int thumbX = railBounds.Left + filledWidth - thumbDiameter / 2;
        thumbX = Math.Clamp(thumbX, 0, Math.Max(0, Width - thumbDiameter));
        var thumb = new System.Drawing.Rectangle(thumbX, center - thumbDiameter / 2, thumbDiameter, thumbDiameter);
        using var thumbBrush = new System.Drawing.SolidBrush(Enabled ? Palette.AccentHover : Palette.SecondaryText);
        using var outline = new System.Drawing.Pen(Palette.Window, 2F);
        eventArgs.Graphics.FillEllipse(thumbBrush, thumb);
        eventArgs.Graphics.DrawEllipse(outline, thumb);

        if (Focused)
        {
            System.Windows.Forms.ControlPaint.DrawFocusRectangle(
                eventArgs.Graphics,
                ClientRectangle,
                Palette.PrimaryText,
                Palette.Window);
        }
    }

    private void SetValueFromPoint(int x)
    {
        const int thumbDiameter = 14;
        const int left = thumbDiameter / 2;
        int right = Math.Max(left + 1, Width - thumbDiameter / 2 - 1);
        // This reverses the drawing layout: x maps to a ratio clamped to 0..1, so dragging past
        // either end stops at Minimum or Maximum. E.g. Width 207, x 103: (103 - 7) / 192 = 0.5,
        // and Value = 0 + round(100 × 0.5) = 50.
        double ratio = Math.Clamp((double)(x - left) / (right - left), 0, 1);
        // Math.Round rounds a half to the nearest even number here, so an exact 2.5 becomes 2.
        Value = Minimum + (int)Math.Round((Maximum - Minimum) * ratio);
    }
}
