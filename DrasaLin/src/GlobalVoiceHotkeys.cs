/*
 * Polls the Windows async key state to fire mute and deafen hotkeys anywhere on the desktop, and
 * offers a dialog that records a new key or extra mouse button together with Ctrl, Shift or Alt.
 * GlobalKeyboardState wraps the user32 GetAsyncKeyState call. GlobalVoiceHotkeys and
 * HotkeyCaptureDialog both poll it on WinForms timers, so key checks run on the UI thread and not
 * through a keyboard hook. Register reads key and modifier pairs from ClientSettings, and
 * HotkeyDisplay formats such a pair as label text.
 */
using System.Runtime.InteropServices;

internal static class GlobalKeyboardState
{
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    /// <summary>
    /// GetAsyncKeyState sets the high bit (0x8000) while the key is down at this moment; the low
    /// bit about earlier presses is ignored. Keys values for single keys and mouse buttons are
    /// virtual-key codes, which is why callers pass them cast to int.
    /// </summary>
    public static bool IsDown(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    public static HotkeyModifiers CurrentModifiers()
    {
        HotkeyModifiers modifiers = HotkeyModifiers.None;
        // 0x11, 0x10 and 0x12 are the generic Control, Shift and Alt virtual keys, so either the
        // left or the right key counts.
        if (IsDown(0x11))
        {
            modifiers |= HotkeyModifiers.Control;
        }

        if (IsDown(0x10))
        {
            modifiers |= HotkeyModifiers.Shift;
        }

        if (IsDown(0x12))
        {
            modifiers |= HotkeyModifiers.Alt;
        }
        return modifiers;
    }

    /// <summary>
    /// This is a subset test, so extra modifiers held do not fail it. A Ctrl hotkey still fires
    /// with Ctrl+Shift down, and None always passes.
    /// </summary>
    public static bool ModifiersAreDown(HotkeyModifiers required)
    {
        return (CurrentModifiers() & required) == required;
    }
}

internal static class HotkeyDisplay
{
    public static string Format(System.Windows.Forms.Keys key, HotkeyModifiers modifiers)
    {
        // Keys.None marks an unassigned hotkey and shows a prompt instead of a combination.
        if (key == System.Windows.Forms.Keys.None)
        {
            return "Assign...";
        }
        var parts = new List<string>();
        if (modifiers.HasFlag(HotkeyModifiers.Control))
        {
            parts.Add("Ctrl");
        }

        if (modifiers.HasFlag(HotkeyModifiers.Shift))
        {
            parts.Add("Shift");
        }

        if (modifiers.HasFlag(HotkeyModifiers.Alt))
        {
            parts.Add("Alt");
        }
        // Modifiers always come in Ctrl, Shift, Alt order before the key name, e.g. Alt|Control
        // with F8 gives Ctrl+Alt+F8.
        parts.Add(key.ToString());
        return string.Join("+", parts);
    }
}

internal sealed class GlobalVoiceHotkeys : IDisposable
{
    private readonly Action toggleMute;
    private readonly Action toggleDeafen;
    private readonly System.Windows.Forms.Timer timer;
    private int muteKey;
    private int deafenKey;
    private HotkeyModifiers muteModifiers;
    private HotkeyModifiers deafenModifiers;
    private bool muteWasDown;
    private bool deafenWasDown;

    public GlobalVoiceHotkeys(Action muteAction, Action deafenAction)
    {
        toggleMute = muteAction;
        toggleDeafen = deafenAction;
        // Polls every 30 ms; the timer starts at once, but Poll detects nothing until Register
        // sets a nonzero key.
        timer = new System.Windows.Forms.Timer { Interval = 30 };
        timer.Tick += (_, _) => Poll();
        timer.Start();
    }

    public void Register(ClientSettings settings)
    {
        muteKey = (int)settings.MuteHotkeyKey;
        deafenKey = (int)settings.DeafenHotkeyKey;
        muteModifiers = settings.MuteHotkeyModifiers;
        deafenModifiers = settings.DeafenHotkeyModifiers;
        // Clearing the previous-state flags means a new combination already held when Register
        // runs fires its action on the next tick.
        muteWasDown = false;
        deafenWasDown = false;
    }

    private void Poll()
    {
        // Key 0 means unassigned and disables that hotkey before any key state is read.
        bool muteDown = muteKey != 0 && GlobalKeyboardState.IsDown(muteKey) && GlobalKeyboardState.ModifiersAreDown(muteModifiers);
        bool deafenDown = deafenKey != 0 && GlobalKeyboardState.IsDown(deafenKey) && GlobalKeyboardState.ModifiersAreDown(deafenModifiers);

        // This is edge detection: the action runs once on the transition to down, and holding the
        // combination does not repeat it until it has been released.
        if (muteDown && !muteWasDown)
        {
            toggleMute();
        }

        if (deafenDown && !deafenWasDown)
        {
            toggleDeafen();
        }

        muteWasDown = muteDown;
        deafenWasDown = deafenDown;
    }

    public void Dispose()
    {
        // Stopping the timer first means no further Poll runs the mute or deafen callbacks.
        timer.Stop();
        timer.Dispose();
    }
}

internal sealed class HotkeyCaptureDialog : System.Windows.Forms.Form
{
    /// <summary>
    /// Only the middle and the two extra mouse buttons can be captured; left and right are not
    /// polled, so clicking the dialog itself never assigns a hotkey.
    /// </summary>
    private static readonly System.Windows.Forms.Keys[] MouseKeys =
    [
        System.Windows.Forms.Keys.XButton1,
        System.Windows.Forms.Keys.XButton2,
        System.Windows.Forms.Keys.MButton
    ];

    /// <summary>
    /// Holds the mouse buttons seen down on the previous check; a button counts as a new press only
    /// when it goes from absent to down.
    /// </summary>
    private readonly HashSet<System.Windows.Forms.Keys> mouseWasDown = [];
    private readonly System.Windows.Forms.Timer mouseTimer;

    public HotkeyCaptureDialog(string purpose)
    {
        Text = "Assign " + purpose;
        Size = new System.Drawing.Size(440, 190);
        MinimumSize = Size;
        MaximumSize = Size;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        // KeyPreview routes key presses to the form's KeyDown handler ahead of the label.
        KeyPreview = true;
        Controls.Add(new System.Windows.Forms.Label
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Padding = new System.Windows.Forms.Padding(20),
            Text = "Press a key or mouse button, with Ctrl, Shift, or Alt if wanted.\n\nEscape cancels. Backspace clears the assignment."
        });

        KeyDown += (_, eventArgs) =>
        {
            // Marking the key handled and suppressing its character keeps the press from reaching
            // any control.
            eventArgs.SuppressKeyPress = true;
            eventArgs.Handled = true;
            if (eventArgs.KeyCode == System.Windows.Forms.Keys.Escape)
            {
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
                Close();
                return;
            }
            if (eventArgs.KeyCode == System.Windows.Forms.Keys.Back)
            {
                CapturedKey = System.Windows.Forms.Keys.None;
                CapturedModifiers = HotkeyModifiers.None;
                DialogResult = System.Windows.Forms.DialogResult.OK;
                Close();
                return;
            }
            // A lone Ctrl, Shift or Alt (Menu) press is ignored, so the dialog keeps waiting for
            // the key pressed together with it.
            if (eventArgs.KeyCode is System.Windows.Forms.Keys.ControlKey or System.Windows.Forms.Keys.ShiftKey or System.Windows.Forms.Keys.Menu)
            {
                return;
            }

            CapturedKey = eventArgs.KeyCode;
            CapturedModifiers = ToModifiers(eventArgs.Modifiers);
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        };

        mouseTimer = new System.Windows.Forms.Timer { Interval = 20 };
        mouseTimer.Tick += (_, _) => PollMouse();
        Shown += (_, _) =>
        {
            // Buttons already down when the dialog appears go into mouseWasDown, so they must be
            // released and pressed again before they are captured.
            foreach (System.Windows.Forms.Keys key in MouseKeys)
            {
                if (GlobalKeyboardState.IsDown((int)key))
                {
                    mouseWasDown.Add(key);
                }
            }

            mouseTimer.Start();
            // Brings the dialog to the front so key presses reach its KeyDown handler.
            Activate();
        };
    }

    public System.Windows.Forms.Keys CapturedKey { get; private set; }

    public HotkeyModifiers CapturedModifiers { get; private set; }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            mouseTimer.Stop();
            mouseTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    private void PollMouse()
    {
        foreach (System.Windows.Forms.Keys key in MouseKeys)
        {
            bool isDown = GlobalKeyboardState.IsDown((int)key);
            if (isDown && !mouseWasDown.Contains(key))
            {
                CapturedKey = key;
                // A mouse press brings no key event with modifier flags, so the modifiers are read
                // from the live keyboard state.
                CapturedModifiers = GlobalKeyboardState.CurrentModifiers();
                DialogResult = System.Windows.Forms.DialogResult.OK;
                Close();
                return;
            }
            // Keeping the set in step with each button lets a release followed by a new press be
            // captured.
            if (isDown)
            {
                mouseWasDown.Add(key);
            }
            else
            {
                mouseWasDown.Remove(key);
            }
        }
    }

    /// <summary>
    /// Converts the Keys modifier flag bits into HotkeyModifiers; all other bits are dropped.
    /// </summary>
    private static HotkeyModifiers ToModifiers(System.Windows.Forms.Keys value)
    {
        HotkeyModifiers modifiers = HotkeyModifiers.None;
        if ((value & System.Windows.Forms.Keys.Control) != 0)
        {
            modifiers |= HotkeyModifiers.Control;
        }

        if ((value & System.Windows.Forms.Keys.Shift) != 0)
        {
            modifiers |= HotkeyModifiers.Shift;
        }

        if ((value & System.Windows.Forms.Keys.Alt) != 0)
        {
            modifiers |= HotkeyModifiers.Alt;
        }
        return modifiers;
    }
}

/// <summary>
/// Each modifier has its own bit, so a hotkey can combine several of them, e.g. Control|Shift is 3.
/// </summary>
[Flags]
internal enum HotkeyModifiers
{
    None = 0,
    Control = 1,
    Shift = 2,
    Alt = 4,
}
