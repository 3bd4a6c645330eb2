/*
 * Runs the program as a system-tray icon whose context menu and control window drive the voice
 * connection, audio settings and update installation. The constructor loads one shared settings
 * object; menu handlers change it in place, save it and push it to the controller, while
 * ApplySettings swaps in a whole new object. A one-second timer advances the connection lifecycle
 * and refreshes menu and window state, and its first tick also starts a silent update check.
 * Update checks and installs share one in-progress flag so only one runs at a time. A confirmed,
 * verified install disconnects, schedules the installer and exits. ExitThreadCore stops the timers
 * and disposes everything.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon notifyIcon;
    private readonly ContextMenuStrip menu;
    private readonly ToolStripMenuItem statusItem;
    private readonly ToolStripMenuItem signInItem;
    private readonly ToolStripMenuItem connectItem;
    private readonly ToolStripMenuItem disconnectItem;
    private readonly ToolStripMenuItem forgetDeviceItem;
    private readonly ToolStripMenuItem muteItem;
    private readonly ToolStripMenuItem deafenItem;
    private readonly ToolStripMenuItem microphoneMenu;
    private readonly ToolStripMenuItem playbackMenu;
    private readonly ToolStripMenuItem volumeMenu;
    private readonly ToolStripMenuItem autoConnectItem;
    private readonly ToolStripMenuItem startWithWindowsItem;
    private readonly ToolStripMenuItem updateItem;
    private readonly VoiceUpdateChecker updateChecker = new();
    private readonly VoiceUpdateDownloader updateDownloader = new();
    private readonly System.Windows.Forms.Timer uiTimer;
    private readonly System.Windows.Forms.Timer transmitTimer;
    private readonly AlphaVoiceController controller;
    private readonly VoiceLifecycleCoordinator lifecycle;
    private readonly GlobalVoiceHotkeys hotkeys;
    private readonly VoiceControlForm controlWindow;
    private readonly TransmitOverlayForm transmitOverlay;
    /// <summary>
    /// Current settings. Menu handlers mutate this object directly. ApplySettings replaces the
    /// reference only after hotkey registration and saving succeed, and the control window reads it
    /// through a lambda, so it always sees the latest object.
    /// </summary>
    private ClientSettings settings;
    /// <summary>
    /// Set by both the update check and the install download, so neither can start while the other
    /// is running.
    /// </summary>
    private bool updateCheckInProgress;
    /// <summary>
    /// Starts as NotChecked. RunUpdateActionAsync and the menu text branch on its Availability.
    /// </summary>
    private VoiceUpdateSnapshot updateSnapshot = VoiceUpdateSnapshot.NotChecked;
    /// <summary>
    /// Cleared on the first UI tick before the check is awaited, so the automatic startup check
    /// runs at most once.
    /// </summary>
    private bool startupUpdateCheckPending = true;
    /// <summary>
    /// Set by Exit and by a scheduled install. It makes a repeated Exit click return early and
    /// stops the install's finally block from re-enabling the update item.
    /// </summary>
    private bool exiting;

    public TrayApplicationContext(bool showControlWindowOnStartup)
    {
        settings = SettingsStore.Load();
        // Overrides the saved flag with the actual registration state, so the checkbox reflects
        // what is really registered.
        settings.StartWithWindows = StartupRegistration.IsEnabled();
        controller = new AlphaVoiceController(settings);
        lifecycle = new VoiceLifecycleCoordinator(controller);
        menu = new ContextMenuStrip();
        statusItem = new ToolStripMenuItem("Status: " + lifecycle.Status)
        {
            Enabled = false
        };
        signInItem = new ToolStripMenuItem("Sign in through Steam");
        signInItem.Click += async (_, _) => await lifecycle.BeginEnrollmentAsync();
        connectItem = new ToolStripMenuItem("Connect now");
        // Passes true for both arguments, whereas the timer passes only the auto-connect setting.
        connectItem.Click += async (_, _) => await lifecycle.TickAsync(true, true);
        // Starts disabled. UpdateUiAsync enables it once a session is active.
        disconnectItem = new ToolStripMenuItem("Disconnect")
        {
            Enabled = false
        };
        disconnectItem.Click += async (_, _) => await lifecycle.DisconnectAsync();
        forgetDeviceItem = new ToolStripMenuItem("Forget this device");
        forgetDeviceItem.Click += async (_, _) =>
        {
            if (MessageBox.Show(
                    "Remove this device's local DrasaLin credential and require Steam sign-in again?",
                    "The DrasaLin",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                await lifecycle.ForgetDeviceAsync();
            }
        };
        muteItem = new ToolStripMenuItem("Mute microphone")
        {
            CheckOnClick = true,
            Checked = settings.Muted
        };
        // CheckedChanged fires for menu clicks, hotkey toggles and programmatic changes in
        // ApplySettings alike. Each path therefore saves the settings and reapplies them to the
        // controller.
        muteItem.CheckedChanged += (_, _) =>
        {
            settings.Muted = muteItem.Checked;
            SettingsStore.Save(settings);
            controller.ApplySettings(settings);
        };
        deafenItem = new ToolStripMenuItem("Deafen playback")
        {
            CheckOnClick = true,
            Checked = settings.Deafened
        };
        deafenItem.CheckedChanged += (_, _) =>
        {
            settings.Deafened = deafenItem.Checked;
            SettingsStore.Save(settings);
            controller.ApplySettings(settings);
        };
        microphoneMenu = new ToolStripMenuItem("Microphone");
        playbackMenu = new ToolStripMenuItem("Playback device");
        volumeMenu = new ToolStripMenuItem("Playback volume");
        autoConnectItem = new ToolStripMenuItem("Connect automatically while The Isle is running")
        {
            CheckOnClick = true,
            Checked = settings.AutoConnect
        };
        // Only saved, not sent to the controller. The UI timer reads AutoConnect on every tick.
        autoConnectItem.CheckedChanged += (_, _) =>
        {
            settings.AutoConnect = autoConnectItem.Checked;
            SettingsStore.Save(settings);
        };
        startWithWindowsItem = new ToolStripMenuItem("Start The DrasaLin with Windows")
        {
            CheckOnClick = true,
            Checked = settings.StartWithWindows
        };
        // Registration is changed first, and settings are saved only if that succeeds.
        startWithWindowsItem.CheckedChanged += (_, _) =>
        {
            try
            {
                StartupRegistration.SetEnabled(startWithWindowsItem.Checked);
                settings.StartWithWindows = startWithWindowsItem.Checked;
                SettingsStore.Save(settings);
            }
            catch (Exception error)
            {
                // Resets the checkbox to the real registration state. Because the value changes,
                // this raises this handler again with that restored value.
                startWithWindowsItem.Checked = StartupRegistration.IsEnabled();
                // Logs only the exception type name.
                ClientLog.Write("startup_setting_failed", error.GetType().Name);
            }
        };
        var openControlsItem = new ToolStripMenuItem("Open voice controls");
        openControlsItem.Click += (_, _) => ShowControlWindow();
        var refreshItem = new ToolStripMenuItem("Refresh audio devices");
        // Only the two device menus are rebuilt. The volume choices are fixed.
        refreshItem.Click += (_, _) =>
        {
            RebuildMicrophoneMenu();
            RebuildPlaybackMenu();
        };
        updateItem = new ToolStripMenuItem("Check for updates");
        updateItem.Click += async (_, _) => await RunUpdateActionAsync();
        var diagnosticsItem = new ToolStripMenuItem("Open diagnostics folder");
        diagnosticsItem.Click += (_, _) =>
        {
            // Creates the folder first so the file browser is never pointed at a missing path. The
            // path is quoted so spaces in it survive as one argument.
            Directory.CreateDirectory(ClientPaths.Root);
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + ClientPaths.Root + "\"",
                UseShellExecute = true
            });
        };
        var exitItem = new ToolStripMenuItem("Exit");
        exitItem.Click += async (_, _) =>
        {
            // A second click while the disconnect below is awaited returns here, so there is only
            // one disconnect and one ExitThread.
            if (exiting)
            {
                return;
            }
            exiting = true;
            // Disconnects before ExitThread, while the components that ExitThreadCore disposes are
            // still alive.
            await lifecycle.DisconnectAsync();
            ExitThread();
        };

        menu.Items.Add(statusItem);
        menu.Items.Add(openControlsItem);
        menu.Items.Add(signInItem);
        menu.Items.Add(connectItem);
        menu.Items.Add(disconnectItem);
        menu.Items.Add(forgetDeviceItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(muteItem);
        menu.Items.Add(deafenItem);
        menu.Items.Add(volumeMenu);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(microphoneMenu);
        menu.Items.Add(playbackMenu);
        menu.Items.Add(refreshItem);
        menu.Items.Add(autoConnectItem);
        menu.Items.Add(startWithWindowsItem);
        menu.Items.Add(updateItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(diagnosticsItem);
        menu.Items.Add(exitItem);

        // Takes the icon from the running executable. If extraction gives null, the generic
        // application icon is used.
        var trayIcon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? string.Empty) ?? SystemIcons.Application;
        notifyIcon = new NotifyIcon
        {
            Icon = trayIcon,
            Text = "The DrasaLin - " + lifecycle.Status,
            ContextMenuStrip = menu,
            Visible = true
        };
        // The hotkey callbacks only flip the checkboxes, so the CheckedChanged handlers above do
        // the saving and applying.
        hotkeys = new GlobalVoiceHotkeys(
            () => muteItem.Checked = !muteItem.Checked,
            () => deafenItem.Checked = !deafenItem.Checked);
        hotkeys.Register(settings);
        // The window commits changes through ApplySettings and reuses the same lifecycle and
        // update actions as the tray menu.
        controlWindow = new VoiceControlForm(
            () => settings,
            ApplySettings,
            () => controller.UiDiagnostics,
            () => lifecycle.BeginEnrollmentAsync(),
            () => lifecycle.TickAsync(true, true),
            () => lifecycle.DisconnectAsync(),
            RunUpdateActionAsync);
        transmitOverlay = new TransmitOverlayForm();
        notifyIcon.DoubleClick += (_, _) => ShowControlWindow();
        // Menus are built after settings are loaded, so the current choices show as checked.
        RebuildMicrophoneMenu();
        RebuildPlaybackMenu();
        RebuildVolumeMenu();

        uiTimer = new System.Windows.Forms.Timer
        {
            Interval = 1000
        };
        uiTimer.Tick += async (_, _) => await UpdateUiAsync();
        uiTimer.Start();
        transmitTimer = new System.Windows.Forms.Timer
        {
            Interval = 50
        };
        // Polls the controller every 50 ms so the transmit overlay follows speech more closely
        // than the one-second UI tick.
        transmitTimer.Tick += (_, _) => transmitOverlay.SetTransmitting(controller.IsTransmitting);
        transmitTimer.Start();
        if (showControlWindowOnStartup)
        {
            ShowControlWindow();
        }
        ClientLog.Write("client_started", "version=" + ReleaseIdentity.ProductVersion);
    }

    private async Task UpdateUiAsync()
    {
        // Auto-connect is re-read on each tick, so toggling it takes effect on the next second.
        await lifecycle.TickAsync(settings.AutoConnect);
        var status = lifecycle.Status;
        statusItem.Text = "Status: " + status;
        var tooltip = "The DrasaLin - " + status;
        // NotifyIcon rejects tooltip text that is too long, so it is cut to 63 characters. The
        // prefix is 15 characters, so a status of up to 48 characters fits; a 60-character status
        // gives 75 characters, and the last 12 are dropped.
        notifyIcon.Text = tooltip.Length <= 63 ? tooltip : tooltip[..63];
        var connected = controller.IsSessionActive;
        var enrolled = lifecycle.IsEnrolled;
        signInItem.Text = enrolled ? "Signed in through Steam" : "Sign in through Steam";
        // Sign-in is enabled only when the device is neither enrolled nor connected. Connect is
        // enabled only when it is enrolled and not connected. Forget stays enabled whenever the
        // device is enrolled, even while connected.
        signInItem.Enabled = !enrolled && !connected;
        connectItem.Text = connected ? "Connected" : "Connect now";
        connectItem.Enabled = enrolled && !connected;
        disconnectItem.Enabled = connected;
        forgetDeviceItem.Enabled = enrolled;
        controlWindow.UpdateState(status, controller.IsTransmitting, enrolled, connected);
        controlWindow.UpdateUpdateState(updateSnapshot);
        transmitOverlay.SetTransmitting(controller.IsTransmitting);
        // The flag is cleared before the await so later ticks do not start another check while
        // this one runs.
        if (startupUpdateCheckPending)
        {
            startupUpdateCheckPending = false;
            await CheckForUpdatesAsync();
        }
    }

    private async Task RunUpdateActionAsync()
    {
        // When an update is already known, the prompt is shown directly without re-checking.
        // Otherwise a check runs and its result is reported in a dialog.
        if (updateSnapshot.Availability is VoiceUpdateAvailability.Available or VoiceUpdateAvailability.Required)
        {
            await PromptAndInstallUpdateAsync();
            return;
        }
        await CheckForUpdatesAsync(showResultDialog: true);
    }

    private async Task CheckForUpdatesAsync(bool showResultDialog = false)
    {
        // Returns silently if a check or install is already running.
        if (updateCheckInProgress)
        {
            return;
        }
        updateCheckInProgress = true;
        updateSnapshot = VoiceUpdateSnapshot.Checking;
        updateItem.Enabled = false;
        updateItem.Text = "Checking for updates...";
        controlWindow.UpdateUpdateState(updateSnapshot);
        try
        {
            // If CheckAsync throws, the finally block still re-enables the menu item, and the
            // exception then propagates to the caller.
            updateSnapshot = await updateChecker.CheckAsync(CancellationToken.None);
            ClientLog.Write("update_check_completed", "availability=" + updateSnapshot.Availability);
        }
        finally
        {
            updateCheckInProgress = false;
            updateItem.Enabled = true;
            updateItem.Text = updateSnapshot.Availability is VoiceUpdateAvailability.Available or VoiceUpdateAvailability.Required
                ? "Install update"
                : "Check for updates";
            controlWindow.UpdateUpdateState(updateSnapshot);
        }
        // The silent startup path stops here. Only user-initiated checks show dialogs.
        if (!showResultDialog)
        {
            return;
        }
        if (updateSnapshot.Availability is VoiceUpdateAvailability.Available or VoiceUpdateAvailability.Required)
        {
            await PromptAndInstallUpdateAsync();
            return;
        }
        // Availability values other than Available, Required, UpToDate and Unavailable show no
        // dialog.
        if (updateSnapshot.Availability == VoiceUpdateAvailability.UpToDate)
        {
            MessageBox.Show(
                "No updates are currently available.\n\nInstalled version: v" + ReleaseIdentity.ProductVersion,
                "The DrasaLin",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        else if (updateSnapshot.Availability == VoiceUpdateAvailability.Unavailable)
        {
            MessageBox.Show(
                "The update service could not be reached. Voice operation is unaffected. Try again later.",
                "The DrasaLin",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    private async Task PromptAndInstallUpdateAsync()
    {
        // Returns without prompting while another update action is running, or when the snapshot
        // lacks an installer address, hash or version.
        if (updateCheckInProgress || updateSnapshot.InstallerUri is null
            || string.IsNullOrWhiteSpace(updateSnapshot.InstallerSha256)
            || string.IsNullOrWhiteSpace(updateSnapshot.LatestVersion))
        {
            return;
        }
        var confirmation = MessageBox.Show(
            "DrasaLin v" + updateSnapshot.LatestVersion + " is available.\n\n" +
            "Restart and update now?\n\n" +
            "The verified update will install silently, preserve your settings, and relaunch DrasaLin automatically.\n\n" +
            "Choose No to update later.",
            "Install DrasaLin Update",
            MessageBoxButtons.YesNo,
            updateSnapshot.Availability == VoiceUpdateAvailability.Required ? MessageBoxIcon.Warning : MessageBoxIcon.Information,
            MessageBoxDefaultButton.Button1);
        if (confirmation != DialogResult.Yes)
        {
            return;
        }
        // Blocks update checks for the duration of the download.
        updateCheckInProgress = true;
        updateItem.Enabled = false;
        updateItem.Text = "Downloading update...";
        // Keeps the original snapshot so progress updates and the failure path rebuild from it
        // rather than from a downloading state.
        var availableUpdate = updateSnapshot;
        // Progress created on the UI thread posts its callbacks back to that thread, so the window
        // can be updated directly. The reported value may be null.
        var progress = new Progress<int?>(value =>
        {
            updateSnapshot = availableUpdate.AsDownloading(value);
            controlWindow.UpdateUpdateState(updateSnapshot);
        });
        try
        {
            // Any download or verification failure throws into the catch below before anything is
            // disconnected or launched.
            var installerPath = await updateDownloader.DownloadAndVerifyAsync(availableUpdate, progress, CancellationToken.None);
            ClientLog.Write("update_installer_verified", "version=" + availableUpdate.LatestVersion);
            // Voice is disconnected before the installer is scheduled. The launcher is given the
            // expected hash and this process id.
            await lifecycle.DisconnectAsync();
            ClientLog.Write("update_shutdown_ready", "version=" + availableUpdate.LatestVersion);
            VoiceUpdateLauncher.LaunchAfterCurrentProcessExits(
                installerPath,
                availableUpdate.InstallerSha256,
                Environment.ProcessId);
            ClientLog.Write("update_installer_scheduled", "version=" + availableUpdate.LatestVersion);
            // Set before ExitThread so the finally block leaves the menu alone during shutdown.
            exiting = true;
            ExitThread();
        }
        catch (Exception error)
        {
            ClientLog.Write("update_install_failed", error.GetType().Name);
            MessageBox.Show(
                "The update could not be downloaded or verified. No installation changes were made.\n\n" +
                "You can still use the protected Voice download download page to install manually.",
                "The DrasaLin",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            // Restores the pre-download snapshot so the item offers the install again.
            updateSnapshot = availableUpdate;
        }
        finally
        {
            if (!exiting)
            {
                updateCheckInProgress = false;
                updateItem.Enabled = true;
                updateItem.Text = "Install update";
                controlWindow.UpdateUpdateState(updateSnapshot);
            }
        }
    }

    private void ShowControlWindow()
    {
        // Refreshes from settings before showing, so changes made through the tray menu appear.
        // Setting WindowState to Normal restores a minimized window.
        controlWindow.RefreshFromSettings();
        controlWindow.Show();
        controlWindow.WindowState = FormWindowState.Normal;
        controlWindow.Activate();
    }

    /// <summary>
    /// Commits a candidate settings object as a unit. If registering its hotkeys or saving throws,
    /// the previous hotkeys are registered again, the error is rethrown to the window, and the
    /// current settings stay unchanged.
    /// </summary>
    private void ApplySettings(ClientSettings candidate)
    {
        var previous = settings;
        try
        {
            hotkeys.Register(candidate);
            SettingsStore.Save(candidate);
        }
        catch
        {
            hotkeys.Register(previous);
            throw;
        }
        settings = candidate;
        // These run after the swap. Any checkbox whose value changes raises its handler, which
        // saves and applies the new object again.
        muteItem.Checked = settings.Muted;
        deafenItem.Checked = settings.Deafened;
        autoConnectItem.Checked = settings.AutoConnect;
        controller.ApplySettings(settings);
        RebuildMicrophoneMenu();
        RebuildPlaybackMenu();
        RebuildVolumeMenu();
    }

    /// <summary>
    /// Rebuilt from scratch on each call. Item clicks call it again so the checkmark moves to the
    /// chosen device.
    /// </summary>
    private void RebuildMicrophoneMenu()
    {
        microphoneMenu.DropDownItems.Clear();
        var devices = AudioDevices.GetActiveCaptureDevices();
        // When no capture device is found, a single disabled placeholder is shown instead of a
        // list.
        if (devices.Count == 0)
        {
            microphoneMenu.DropDownItems.Add(new ToolStripMenuItem("No active microphone found") { Enabled = false });
            return;
        }
        foreach (var device in devices)
        {
            var item = new ToolStripMenuItem(device)
            {
                Checked = string.Equals(settings.PreferredMicrophone, device, StringComparison.OrdinalIgnoreCase)
            };
            item.Click += (_, _) =>
            {
                settings.PreferredMicrophone = device;
                SettingsStore.Save(settings);
                controller.ApplySettings(settings);
                ClientLog.Write("microphone_selected", device);
                RebuildMicrophoneMenu();
            };
            microphoneMenu.DropDownItems.Add(item);
        }
    }

    private void RebuildPlaybackMenu()
    {
        playbackMenu.DropDownItems.Clear();
        var devices = AudioDevices.GetActivePlaybackDevices();
        // Checked when no preference is stored or it is whitespace. Choosing it stores an empty
        // string, which means following the system default.
        var defaultItem = new ToolStripMenuItem("Windows default playback device")
        {
            Checked = string.IsNullOrWhiteSpace(settings.PreferredPlaybackDevice)
        };
        defaultItem.Click += (_, _) =>
        {
            settings.PreferredPlaybackDevice = string.Empty;
            SettingsStore.Save(settings);
            controller.ApplySettings(settings);
            RebuildPlaybackMenu();
        };
        playbackMenu.DropDownItems.Add(defaultItem);
        foreach (var device in devices)
        {
            var item = new ToolStripMenuItem(device.Name)
            {
                Checked = string.Equals(settings.PreferredPlaybackDevice, device.Name, StringComparison.OrdinalIgnoreCase)
            };
            item.Click += (_, _) =>
            {
                settings.PreferredPlaybackDevice = device.Name;
                SettingsStore.Save(settings);
                controller.ApplySettings(settings);
                ClientLog.Write("playback_selected", device.Name);
                RebuildPlaybackMenu();
            };
            playbackMenu.DropDownItems.Add(item);
        }
    }

    private void RebuildVolumeMenu()
    {
        volumeMenu.DropDownItems.Clear();
        // Fixed steps. A stored volume not in this list, such as 30, leaves every item unchecked
        // until one is chosen.
        var values = new[] { 0, 25, 50, 75, 100 };
        foreach (var volume in values)
        {
            var item = new ToolStripMenuItem(volume + "%")
            {
                Checked = settings.PlaybackVolumePercent == volume
            };
            item.Click += (_, _) =>
            {
                settings.PlaybackVolumePercent = volume;
                SettingsStore.Save(settings);
                controller.ApplySettings(settings);
                RebuildVolumeMenu();
            };
            volumeMenu.DropDownItems.Add(item);
        }
    }

    /// <summary>
    /// Timers are stopped first so no tick runs against components being disposed. The overlay is
    /// cleared before it is disposed. The lifecycle is disposed last by blocking on DisposeAsync,
    /// because this override is synchronous, and the base call comes after all cleanup.
    /// </summary>
    protected override void ExitThreadCore()
    {
        uiTimer.Stop();
        transmitTimer.Stop();
        ClientLog.Write("client_stopped", "version=" + ReleaseIdentity.ProductVersion);
        controlWindow.CloseForExit();
        transmitOverlay.SetTransmitting(false);
        transmitOverlay.Dispose();
        controlWindow.Dispose();
        hotkeys.Dispose();
        notifyIcon.Visible = false;
        notifyIcon.Dispose();
        uiTimer.Dispose();
        transmitTimer.Dispose();
        menu.Dispose();
        updateChecker.Dispose();
        updateDownloader.Dispose();
        lifecycle.DisposeAsync().AsTask().GetAwaiter().GetResult();
        base.ExitThreadCore();
    }
}
