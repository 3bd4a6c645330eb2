/// <summary>
/// The borderless, resizable Voice Controls window: status and session buttons, level meters and
/// frame counters, and a control for every setting. Each change hands a copy of the settings to
/// applySettings; when that throws, the message shows and the controls return to the saved
/// settings. Closing hides the window to the tray; only CloseForExit really closes it.
/// </summary>
internal sealed class VoiceControlForm : Form
{
    private readonly Func<ClientSettings> getSettings;
    private readonly Action<ClientSettings> applySettings;
    private readonly Func<VoiceUiDiagnostics> getDiagnostics;
    private readonly System.Windows.Forms.Timer meterTimer;
    private readonly Image mark;
    private readonly Label titleLabel;
    private readonly Label statusLabel;
    private readonly Label focusLabel;
    private readonly Label inputLabel;
    private readonly Label outputLabel;
    private readonly Label countersLabel;
    private readonly Label updateLabel;
    private readonly Label messageLabel;
    private readonly LevelMeter inputMeter = new();
    private readonly LevelMeter outputMeter = new();
    private readonly HudButton signInButton;
    private readonly HudButton connectButton;
    private readonly HudButton disconnectButton;
    private readonly HudButton updateButton;
    private readonly HudComboBox appearanceBox = new();
    private readonly HudComboBox microphoneBox = new();
    private readonly HudComboBox playbackBox = new();
    private readonly HudSlider volumeSlider = new() { Minimum = 0, Maximum = 100 };
    /// <summary>
    /// The range comes from the release-tail gate's limits. Small steps are 20 ms and large steps
    /// 100 ms.
    /// </summary>
    private readonly HudSlider releaseTailSlider = new() { Minimum = PttReleaseTailGate.MinimumMilliseconds, Maximum = PttReleaseTailGate.MaximumMilliseconds, SmallChange = 20, LargeChange = 100 };
    /// <summary>
    /// The range comes from the open-mic gate's limits, in dBFS.
    /// </summary>
    private readonly HudSlider thresholdSlider = new() { Minimum = OpenMicrophoneGate.MinimumThresholdDbfs, Maximum = OpenMicrophoneGate.MaximumThresholdDbfs };
    private readonly HudToggle muteToggle = new() { AccessibleName = "Mute microphone" };
    private readonly HudToggle deafenToggle = new() { AccessibleName = "Deafen playback" };
    private readonly HudToggle pushToTalkToggle = new() { AccessibleName = "Push to talk" };
    private readonly HudToggle minimizeToTrayToggle = new() { AccessibleName = "Minimize to system tray" };
    private readonly HudToggle autoConnectToggle = new() { AccessibleName = "Connect automatically" };
    private readonly HudButton pushToTalkKeyButton;
    private readonly HudButton muteHotkeyButton;
    private readonly HudButton deafenHotkeyButton;
    private readonly Label volumeLabel;
    private readonly Label releaseTailLabel;
    private readonly Label thresholdLabel;
    private VoiceThemePalette palette = VoiceTheme.Dark;
    /// <summary>
    /// True while controls are set from settings, so their change events do not call Change and
    /// apply the settings again.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Set only by CloseForExit; without it a user close just hides the window.
    /// </summary>
    private bool exitRequested;
    /// <summary>
    /// During a header drag this is the cursor's offset within the window; during a resize it is
    /// the cursor's screen position at the press. Point.Empty means no header drag is in progress.
    /// </summary>
    private Point dragOrigin;
    private Size resizeOrigin;

    public VoiceControlForm(
        Func<ClientSettings> getSettings,
        Action<ClientSettings> applySettings,
        Func<VoiceUiDiagnostics> getDiagnostics,
        Func<Task> signIn,
        Func<Task> connect,
        Func<Task> disconnect,
        Func<Task> updateAction)
    {
        this.getSettings = getSettings;
        this.applySettings = applySettings;
        this.getDiagnostics = getDiagnostics;
        Text = "DrasaLin Voice Controls";
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(820, 640);
        MinimumSize = new Size(720, 600);
        Font = new Font("Segoe UI", 9F);
        // The form owns this image and disposes it in Dispose.
        mark = BrandAssets.LoadMark();

        // Custom chrome: the header drags the window and carries minimize and close.
        Panel header = new() { Dock = DockStyle.Fill, Padding = new Padding(10, 6, 10, 6) };
        PictureBox markBox = new() { Image = mark, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Left, Width = 32 };
        titleLabel = new Label { Text = "THE DRASALIN VOICE", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0), Font = new Font("Segoe UI", 12F, FontStyle.Bold) };
        HudButton minimizeButton = ChromeButton("_", "Minimize");
        minimizeButton.Click += (_, _) => WindowState = FormWindowState.Minimized;
        HudButton closeButton = ChromeButton("X", "Close");
        closeButton.Click += (_, _) => Close();
        // Docked controls are laid out from the last one added back to the first. The close button
        // therefore takes the far right, minimize sits beside it, and the title, added first,
        // fills what is left.
        header.Controls.Add(titleLabel);
        header.Controls.Add(markBox);
        header.Controls.Add(minimizeButton);
        header.Controls.Add(closeButton);
        foreach (Control dragHandle in new Control[] { header, titleLabel, markBox })
        {
            // A press with any other button clears the origin, so the move handler ignores the
            // drag.
            dragHandle.MouseDown += (_, eventArgs) => dragOrigin = eventArgs.Button == MouseButtons.Left ? new Point(Cursor.Position.X - Left, Cursor.Position.Y - Top) : Point.Empty;
            dragHandle.MouseMove += (_, eventArgs) =>
            {
                if (eventArgs.Button == MouseButtons.Left && dragOrigin != Point.Empty)
                    Location = new Point(Cursor.Position.X - dragOrigin.X, Cursor.Position.Y - dragOrigin.Y);
            };
        }

        // Voice column: status, session buttons, meters, counters and updates.
        statusLabel = new Label { AutoSize = true, Font = new Font("Segoe UI", 13F, FontStyle.Bold), Margin = new Padding(0, 4, 0, 2) };
        focusLabel = new Label { AutoSize = true, Tag = "secondary" };
        signInButton = new HudButton { Text = "SIGN IN", Width = 112 };
        signInButton.Click += async (_, _) => await signIn();
        connectButton = new HudButton { Text = "CONNECT", Width = 112 };
        connectButton.Click += async (_, _) => await connect();
        disconnectButton = new HudButton { Text = "DISCONNECT", Width = 112, Tone = HudButtonTone.Secondary };
        disconnectButton.Click += async (_, _) => await disconnect();
        FlowLayoutPanel sessionButtons = new() { AutoSize = true, WrapContents = true, Margin = new Padding(0, 8, 0, 8) };
        sessionButtons.Controls.AddRange([signInButton, connectButton, disconnectButton]);
        inputLabel = new Label { AutoSize = true, Tag = "secondary", Text = "INPUT LEVEL" };
        outputLabel = new Label { AutoSize = true, Tag = "secondary", Text = "OUTPUT LEVEL" };
        countersLabel = new Label { AutoSize = true, Tag = "secondary", Margin = new Padding(0, 8, 0, 8) };
        updateLabel = new Label { AutoSize = true, Margin = new Padding(0, 12, 0, 4) };
        updateButton = new HudButton { Text = "CHECK FOR UPDATES", Width = 180, Tone = HudButtonTone.Secondary };
        updateButton.Click += async (_, _) => await updateAction();
        FlowLayoutPanel voiceColumn = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(14, 8, 8, 8) };
        // Both meters get a fixed width of 300 pixels.
        inputMeter.Width = outputMeter.Width = 300;
        voiceColumn.Controls.AddRange([statusLabel, focusLabel, sessionButtons, inputLabel, inputMeter, outputLabel, outputMeter, countersLabel, updateLabel, updateButton]);

        // Settings column: one row per setting.
        pushToTalkKeyButton = HotkeyButton("push-to-talk key", (settings, key, modifiers) => { settings.PushToTalkKey = key; settings.PushToTalkHotkeyModifiers = modifiers; });
        muteHotkeyButton = HotkeyButton("mute hotkey", (settings, key, modifiers) => { settings.MuteHotkeyKey = key; settings.MuteHotkeyModifiers = modifiers; });
        deafenHotkeyButton = HotkeyButton("deafen hotkey", (settings, key, modifiers) => { settings.DeafenHotkeyKey = key; settings.DeafenHotkeyModifiers = modifiers; });
        volumeLabel = new Label();
        releaseTailLabel = new Label();
        thresholdLabel = new Label();
        TableLayoutPanel settingsTable = new() { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8, 8, 14, 8) };
        settingsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
        settingsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
        AddRow(settingsTable, new Label { Text = "Appearance" }, appearanceBox);
        AddRow(settingsTable, new Label { Text = "Microphone" }, microphoneBox);
        AddRow(settingsTable, new Label { Text = "Playback device" }, playbackBox);
        AddRow(settingsTable, volumeLabel, volumeSlider);
        AddRow(settingsTable, new Label { Text = "Mute microphone" }, muteToggle);
        AddRow(settingsTable, new Label { Text = "Deafen playback" }, deafenToggle);
        AddRow(settingsTable, new Label { Text = "Push to talk" }, pushToTalkToggle);
        AddRow(settingsTable, new Label { Text = "Push-to-talk key" }, pushToTalkKeyButton);
        AddRow(settingsTable, releaseTailLabel, releaseTailSlider);
        AddRow(settingsTable, thresholdLabel, thresholdSlider);
        AddRow(settingsTable, new Label { Text = "Mute hotkey" }, muteHotkeyButton);
        AddRow(settingsTable, new Label { Text = "Deafen hotkey" }, deafenHotkeyButton);
        AddRow(settingsTable, new Label { Text = "Minimize to system tray" }, minimizeToTrayToggle);
        AddRow(settingsTable, new Label { Text = "Connect automatically" }, autoConnectToggle);

        appearanceBox.Items.AddRange(["Dark", "Light"]);
        // Index 1 saves "light"; any other index saves "dark".
        appearanceBox.SelectedIndexChanged += (_, _) => Change(settings => settings.AppearanceMode = appearanceBox.SelectedIndex == 1 ? "light" : "dark");
        // The microphone is saved by its displayed name, and as empty when nothing is selected.
        microphoneBox.SelectedIndexChanged += (_, _) => Change(settings => settings.PreferredMicrophone = microphoneBox.SelectedItem as string ?? string.Empty);
        // The first playback entry stands for the Windows default device, saved as empty.
        playbackBox.SelectedIndexChanged += (_, _) => Change(settings => settings.PreferredPlaybackDevice = playbackBox.SelectedIndex <= 0 ? string.Empty : playbackBox.SelectedItem as string ?? string.Empty);
        volumeSlider.ValueChanged += (_, _) => Change(settings => settings.PlaybackVolumePercent = volumeSlider.Value);
        releaseTailSlider.ValueChanged += (_, _) => Change(settings => settings.PushToTalkReleaseTailMilliseconds = releaseTailSlider.Value);
        thresholdSlider.ValueChanged += (_, _) => Change(settings => settings.OpenMicrophoneThresholdDbfs = thresholdSlider.Value);
        muteToggle.CheckedChanged += (_, _) => Change(settings => settings.Muted = muteToggle.Checked);
        deafenToggle.CheckedChanged += (_, _) => Change(settings => settings.Deafened = deafenToggle.Checked);
        pushToTalkToggle.CheckedChanged += (_, _) => Change(settings => settings.PushToTalkEnabled = pushToTalkToggle.Checked);
        minimizeToTrayToggle.CheckedChanged += (_, _) => Change(settings => settings.MinimizeToSystemTray = minimizeToTrayToggle.Checked);
        autoConnectToggle.CheckedChanged += (_, _) => Change(settings => settings.AutoConnect = autoConnectToggle.Checked);

        // Footer: messages and the resize grip.
        messageLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(14, 0, 0, 0), Tag = "error" };
        // The grip resizes from the size and cursor position at the press. MinimumSize still
        // bounds the result.
        Label resizeGrip = new() { Dock = DockStyle.Right, Width = 18, Text = "◢", TextAlign = ContentAlignment.BottomRight, Cursor = Cursors.SizeNWSE, Tag = "secondary" };
        resizeGrip.MouseDown += (_, eventArgs) =>
        {
            dragOrigin = Cursor.Position;
            resizeOrigin = Size;
        };
        resizeGrip.MouseMove += (_, eventArgs) =>
        {
            if (eventArgs.Button == MouseButtons.Left)
                Size = new Size(resizeOrigin.Width + Cursor.Position.X - dragOrigin.X, resizeOrigin.Height + Cursor.Position.Y - dragOrigin.Y);
        };
        Panel footer = new() { Dock = DockStyle.Fill };
        footer.Controls.Add(messageLabel);
        footer.Controls.Add(resizeGrip);

        TableLayoutPanel body = new() { Dock = DockStyle.Fill, ColumnCount = 2 };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        body.Controls.Add(voiceColumn, 0, 0);
        body.Controls.Add(settingsTable, 1, 0);
        TableLayoutPanel shell = new() { Dock = DockStyle.Fill, RowCount = 3, Margin = Padding.Empty };
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        shell.Controls.Add(header, 0, 0);
        shell.Controls.Add(body, 0, 1);
        shell.Controls.Add(footer, 0, 2);
        Controls.Add(shell);

        // The meters and counters refresh only while the window shows.
        meterTimer = new System.Windows.Forms.Timer { Interval = 100 };
        meterTimer.Tick += (_, _) => RefreshDiagnostics();
        meterTimer.Start();
        RefreshFromSettings();
        // Until the owner reports a state, the window shows Offline, and sign-in is the only
        // enabled session button.
        UpdateState("Offline", false, false, false);
        UpdateUpdateState(VoiceUpdateSnapshot.NotChecked);
    }

    /// <summary>
    /// Reloads every control, the device lists and the theme from the saved settings, without
    /// raising any change.
    /// </summary>
    public void RefreshFromSettings()
    {
        ClientSettings settings = getSettings();
        // Clearing and refilling the lists raises selection changes; the flag keeps those from
        // saving anything.
        refreshing = true;
        try
        {
            // Any mode other than "light", ignoring case, shows as Dark.
            appearanceBox.SelectedIndex = string.Equals(settings.AppearanceMode, "light", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            microphoneBox.Items.Clear();
            microphoneBox.Items.AddRange(AudioDevices.GetActiveCaptureDevices().ToArray<object>());
            playbackBox.Items.Clear();
            // Entry 0 is the default playback device, so real devices start at index 1.
            playbackBox.Items.Add("Windows default playback device");
            playbackBox.Items.AddRange(AudioDevices.GetActivePlaybackDevices().Select(device => (object)device.Name).ToArray());
            releaseTailSlider.Value = settings.PushToTalkReleaseTailMilliseconds;
            thresholdSlider.Value = settings.OpenMicrophoneThresholdDbfs;
            pushToTalkToggle.Checked = settings.PushToTalkEnabled;
            minimizeToTrayToggle.Checked = settings.MinimizeToSystemTray;
            ShowSharedSettings(settings);
        }
        finally
        {
            refreshing = false;
        }
        // Label texts and the theme raise no change events, so they run after the flag is cleared.
        ShowSettingTexts(settings);
        ApplyTheme(VoiceTheme.For(settings.AppearanceMode));
    }

    /// <summary>
    /// Completed steps show as disabled buttons that keep their success colour.
    /// </summary>
    public void UpdateState(string status, bool transmitting, bool enrolled, bool connected)
    {
        // The controls follow the tray's and the hotkeys' changes without the device lists being
        // rebuilt.
        ClientSettings settings = getSettings();
        // This uses the same flag as RefreshFromSettings, so showing the tray's changes saves
        // nothing back.
        refreshing = true;
        ShowSharedSettings(settings);
        refreshing = false;
        ShowSettingTexts(settings);
        statusLabel.Text = transmitting ? status + "  ● TRANSMITTING" : status;
        statusLabel.ForeColor = transmitting ? palette.Accent : palette.PrimaryText;
        // Sign-in is enabled only before enrollment and while disconnected. Connect is enabled
        // only once enrolled and not connected, and disconnect only while connected. Example:
        // enrolled and connected shows SIGNED IN and CONNECTED, both disabled in their success
        // colour.
        SetButtonState(signInButton, enrolled ? "SIGNED IN" : "SIGN IN", !enrolled && !connected, enrolled ? HudButtonTone.Success : HudButtonTone.Accent);
        SetButtonState(connectButton, connected ? "CONNECTED" : "CONNECT", enrolled && !connected, connected ? HudButtonTone.Success : HudButtonTone.Accent);
        SetButtonState(disconnectButton, "DISCONNECT", connected, HudButtonTone.Secondary);
    }

    public void UpdateUpdateState(VoiceUpdateSnapshot snapshot)
    {
        updateLabel.Text = snapshot.DisplayText;
        updateLabel.ForeColor = snapshot.Availability switch
        {
            VoiceUpdateAvailability.Available or VoiceUpdateAvailability.Required => palette.Accent,
            VoiceUpdateAvailability.Unavailable => palette.Warning,
            VoiceUpdateAvailability.UpToDate => palette.Success,
            _ => palette.SecondaryText
        };
        // Available and Required both turn the button into an install action.
        bool install = snapshot.Availability is VoiceUpdateAvailability.Available or VoiceUpdateAvailability.Required;
        // The button stays usable except while a check or a download is in progress.
        SetButtonState(
            updateButton,
            install ? "INSTALL UPDATE" : "CHECK FOR UPDATES",
            snapshot.Availability is not (VoiceUpdateAvailability.Checking or VoiceUpdateAvailability.Downloading),
            install ? HudButtonTone.Accent : HudButtonTone.Secondary);
    }

    public void CloseForExit()
    {
        exitRequested = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs eventArgs)
    {
        // A user close only hides the window; the tray keeps running.
        if (!exitRequested && eventArgs.CloseReason == CloseReason.UserClosing)
        {
            eventArgs.Cancel = true;
            Hide();
            return;
        }
        // Closes for real on exit, or for any reason other than a user close.
        base.OnFormClosing(eventArgs);
    }

    protected override void OnResize(EventArgs eventArgs)
    {
        base.OnResize(eventArgs);
        // With the option on, minimizing goes to the tray instead of the taskbar.
        if (WindowState == FormWindowState.Minimized && getSettings().MinimizeToSystemTray)
        {
            Hide();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is stopped before disposal so no tick runs against a disposing form.
            meterTimer.Stop();
            meterTimer.Dispose();
            mark.Dispose();
        }
        base.Dispose(disposing);
    }

    private void Change(Action<ClientSettings> change)
    {
        if (refreshing)
        {
            return;
        }
        // Changes go to a copy, so a rejected change leaves the saved settings untouched.
        ClientSettings candidate = getSettings().Clone();
        change(candidate);
        try
        {
            // applySettings decides whether the change is valid. On success the control already
            // shows the new value, so only the texts and the theme follow.
            applySettings(candidate);
            messageLabel.Text = string.Empty;
            ShowSettingTexts(candidate);
            ApplyTheme(VoiceTheme.For(candidate.AppearanceMode));
        }
        catch (Exception exception)
        {
            // Only the exception type is logged; the message is shown in the footer.
            ClientLog.Write("settings_change_failed", exception.GetType().Name);
            // Restores every control to the saved settings without raising another change.
            RefreshFromSettings();
            messageLabel.Text = exception.Message;
        }
    }

    /// <summary>
    /// The settings the tray menu and the hotkeys change too. Device names match as the capture
    /// and playback code match them, ignoring case; the first playback entry is the default.
    /// </summary>
    private void ShowSharedSettings(ClientSettings settings)
    {
        muteToggle.Checked = settings.Muted;
        deafenToggle.Checked = settings.Deafened;
        autoConnectToggle.Checked = settings.AutoConnect;
        volumeSlider.Value = settings.PlaybackVolumePercent;
        // A saved microphone that is absent gives -1, so nothing is selected.
        microphoneBox.SelectedIndex = IndexOfName(microphoneBox, settings.PreferredMicrophone, 0);
        // The search starts at 1, so the default entry never matches a name. A missing device
        // gives -1, which shows as the default; for example, a saved device that is unplugged
        // selects entry 0.
        playbackBox.SelectedIndex = Math.Max(0, IndexOfName(playbackBox, settings.PreferredPlaybackDevice, 1));
    }

    private static int IndexOfName(ComboBox box, string name, int first)
    {
        for (int index = first; index < box.Items.Count; index++)
        {
            // Items that are not strings never match.
            if (string.Equals(box.Items[index] as string, name, StringComparison.OrdinalIgnoreCase))
                return index;
        }
        return -1;
    }

    private void ShowSettingTexts(ClientSettings settings)
    {
        volumeLabel.Text = "Playback volume  " + settings.PlaybackVolumePercent + "%";
        releaseTailLabel.Text = "Release tail  " + settings.PushToTalkReleaseTailMilliseconds + " ms";
        thresholdLabel.Text = "Open-mic threshold  " + settings.OpenMicrophoneThresholdDbfs + " dBFS";
        pushToTalkKeyButton.Text = HotkeyDisplay.Format(settings.PushToTalkKey, settings.PushToTalkHotkeyModifiers);
        muteHotkeyButton.Text = HotkeyDisplay.Format(settings.MuteHotkeyKey, settings.MuteHotkeyModifiers);
        deafenHotkeyButton.Text = HotkeyDisplay.Format(settings.DeafenHotkeyKey, settings.DeafenHotkeyModifiers);
    }

    private void RefreshDiagnostics()
    {
        // The timer keeps ticking while the window is hidden, but no diagnostics are read.
        if (!Visible)
        {
            return;
        }
        VoiceUiDiagnostics diagnostics = getDiagnostics();
        // Converts RMS on the 16-bit scale to dBFS, clamped to the meter's -60..0 range. Example:
        // RMS 3276.7 gives 20·log10(0.1) = -20 dBFS, and 32767 gives 0. Zero or less gives -60
        // without taking a logarithm.
        double outputDbfs = diagnostics.PostVolumeReceiveRms <= 0 ? -60 : Math.Clamp(20 * Math.Log10(diagnostics.PostVolumeReceiveRms / 32767.0), -60, 0);
        inputMeter.Level = diagnostics.CaptureDbfsRms;
        outputMeter.Level = outputDbfs;
        // Invariant culture, so the figure prints the same whatever the user's locale.
        inputLabel.Text = "INPUT LEVEL  " + diagnostics.CaptureDbfsRms.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + " dBFS";
        outputLabel.Text = "OUTPUT LEVEL  " + outputDbfs.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + " dBFS";
        countersLabel.Text = "Uplink microphone frames: " + diagnostics.MicrophoneFramesTransmitted + "\nUplink silence frames: " + diagnostics.SilenceFramesTransmitted;
        focusLabel.Text = diagnostics.GameFocusState;
    }

    private void ApplyTheme(VoiceThemePalette value)
    {
        palette = value;
        BackColor = palette.Window;
        ForeColor = palette.PrimaryText;
        foreach (Control control in Program.Descendants(this))
        {
            switch (control)
            {
                case HudButton button: button.ApplyPalette(palette); break;
                case HudComboBox comboBox: comboBox.ApplyPalette(palette); break;
                case HudSlider slider: slider.Palette = palette; slider.Invalidate(); break;
                case HudToggle toggle: toggle.Palette = palette; toggle.Invalidate(); break;
                case LevelMeter meter: meter.Palette = palette; meter.Invalidate(); break;
                // The status and update labels carry state colours, which are set elsewhere.
                case Label label when label != statusLabel && label != updateLabel:
                    // A label's Tag picks its colour: "secondary", "error", or primary text
                    // otherwise.
                    label.ForeColor = label.Tag as string switch { "secondary" => palette.SecondaryText, "error" => palette.Error, _ => palette.PrimaryText };
                    break;
            }
            if (control is Panel or Label or PictureBox)
                control.BackColor = palette.Window;
        }
        titleLabel.ForeColor = palette.Accent;
        // This drops the transmitting colour until the next UpdateState.
        statusLabel.ForeColor = palette.PrimaryText;
    }

    private void SetButtonState(HudButton button, string text, bool enabled, HudButtonTone tone)
    {
        button.Text = text;
        button.Tone = tone;
        // A success tone is kept when disabled, so completed steps keep their success colour.
        button.PreserveToneWhenDisabled = tone == HudButtonTone.Success;
        button.Enabled = enabled;
        // The palette is reapplied so the new tone and enabled state show.
        button.ApplyPalette(palette);
    }

    private HudButton HotkeyButton(string purpose, Action<ClientSettings, Keys, HotkeyModifiers> assign)
    {
        HudButton button = new() { Tone = HudButtonTone.Secondary, Width = 170, AccessibleName = "Assign " + purpose };
        button.Click += (_, _) =>
        {
            using HotkeyCaptureDialog dialog = new(purpose);
            // Only a confirmed capture changes settings; cancelling leaves the hotkey as it was.
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                Change(settings => assign(settings, dialog.CapturedKey, dialog.CapturedModifiers));
            }
        };
        return button;
    }

    private static HudButton ChromeButton(string text, string accessibleName) =>
        new() { Text = text, AccessibleName = accessibleName, Dock = DockStyle.Right, Width = 36, Tone = HudButtonTone.Secondary };

    private static void AddRow(TableLayoutPanel table, Label label, Control control)
    {
        label.AutoSize = false;
        label.Dock = DockStyle.Fill;
        label.TextAlign = ContentAlignment.MiddleLeft;
        // Toggles keep their own width, while other controls stretch across the column.
        control.Anchor = control is HudToggle ? AnchorStyles.Left : AnchorStyles.Left | AnchorStyles.Right;
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        // Each call adds a 36-pixel row and fills it, so rows appear in call order.
        table.Controls.Add(label, 0, table.RowStyles.Count - 1);
        table.Controls.Add(control, 1, table.RowStyles.Count - 1);
    }

    /// <summary>
    /// A horizontal bar from -60 dBFS (empty) to 0 dBFS (full).
    /// </summary>
    private sealed class LevelMeter : Control
    {
        private double level = -60;

        public LevelMeter()
        {
            DoubleBuffered = true;
            Height = 12;
            Margin = new Padding(0, 2, 0, 8);
        }

        public VoiceThemePalette Palette { get; set; } = VoiceTheme.Dark;

        public double Level
        {
            get => level;
            set
            {
                // Values outside the range are clamped, so the bar never overfills or goes
                // negative.
                level = Math.Clamp(value, -60, 0);
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            using var background = new SolidBrush(Palette.Input);
            // Above -6 dBFS the bar turns to the warning colour.
            using var fill = new SolidBrush(level > -6 ? Palette.Warning : Palette.Accent);
            eventArgs.Graphics.FillRectangle(background, ClientRectangle);
            // The bar fills in proportion to the level above -60. Example: -30 dBFS on a 300-pixel
            // meter fills 150 pixels.
            eventArgs.Graphics.FillRectangle(fill, 0, 0, (int)(Width * (level + 60) / 60), Height);
        }
    }
}
