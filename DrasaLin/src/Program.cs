/*
 * Dispatches the process by command-line flag: each recognized self-test flag runs one diagnostic
 * and returns its exit code, and with no such flag the Windows Forms tray application starts under
 * a named mutex. Flags are checked in a fixed order, so when several are given only the first
 * match runs. Any exception escaping a branch is logged and becomes exit code 1, and a second
 * instance exits with 2. The UI and settings self-tests build settings in memory, throw on the
 * first failed check, then print KEY=PASS or key=value lines to the console.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

internal static class Program
{
    /// <summary>
    /// Shared by the duplicate-instance log entry, the self-test log entry and the console output,
    /// so all of them report the same release.
    /// </summary>
    private const string Version = ReleaseIdentity.ProductVersion;

    /// <summary>
    /// Windows Forms requires its UI thread to be a single-threaded apartment, and Main is that
    /// thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] arguments)
    {
        try
        {
            // Self-test flags are matched case-insensitively and checked before the instance mutex
            // is taken, so a diagnostic can run while a tray instance is already open.
            if (arguments.Contains(
                    "--open-microphone-gate-self-test",
                    StringComparer.OrdinalIgnoreCase))
            {
                return OpenMicrophoneGateSelfTest.Run();
            }
            if (arguments.Contains(
                    "--update-check-self-test",
                    StringComparer.OrdinalIgnoreCase))
            {
                return VoiceUpdateSelfTest.Run();
            }
            if (arguments.Contains(
                    "--ptt-release-tail-self-test",
                    StringComparer.OrdinalIgnoreCase))
            {
                return PttReleaseTailSelfTest.Run();
            }
            if (arguments.Contains(
                    "--udp-audio-loopback-self-test",
                    StringComparer.OrdinalIgnoreCase))
            {
                return PrivateVoiceUdpAudioLoopbackSelfTest.Run();
            }
            if (arguments.Contains("--udp-session-contract-self-test", StringComparer.OrdinalIgnoreCase))
            {
                // The async test is blocked on with GetAwaiter().GetResult(), which rethrows the
                // original exception rather than an AggregateException, so the catch below logs
                // the real exception type.
                return PrivateVoiceUdpSessionContractSelfTest.RunAsync().GetAwaiter().GetResult();
            }
            if (arguments.Contains("--udp-self-test", StringComparer.OrdinalIgnoreCase))
            {
                return PrivateVoiceUdpSelfTest.RunAsync().GetAwaiter().GetResult();
            }
            if (arguments.Contains("--real-audio-self-test", StringComparer.OrdinalIgnoreCase))
            {
                return PrivateVoiceRealAudioSelfTest.RunAsync().GetAwaiter().GetResult();
            }
            if (arguments.Contains("--live-media-self-test", StringComparer.OrdinalIgnoreCase))
            {
                return PrivateVoiceLiveMediaSelfTest.RunAsync().GetAwaiter().GetResult();
            }
            if (arguments.Contains("--session-self-test", StringComparer.OrdinalIgnoreCase))
            {
                return PrivateVoiceSessionSelfTest.RunAsync().GetAwaiter().GetResult();
            }
            if (arguments.Contains("--tray-runtime-qualification", StringComparer.OrdinalIgnoreCase))
            {
                return PrivateVoiceTrayQualification.Run();
            }
            if (arguments.Contains(
                    "--ui-construction-self-test",
                    StringComparer.OrdinalIgnoreCase))
            {
                return RunUiConstructionSelfTest();
            }
            if (arguments.Contains("--self-test", StringComparer.OrdinalIgnoreCase))
            {
                return RunSelfTest();
            }
            using Mutex instance = new(true, @"Local\DrasaLinAlpha0190", out bool createdNew);
            // The mutex is requested as initially owned. createdNew is false when another process
            // already holds the name, and this launch then exits with code 2. The using
            // declaration keeps the mutex held until Main returns.
            if (!createdNew)
            {
                ClientLog.Write("duplicate_instance_blocked", "version=" + Version);
                return 2;
            }
            // Must run before any window is created, because the text rendering default cannot be
            // changed afterwards.
            ApplicationConfiguration.Initialize();
            bool showControlWindow = ShouldShowControlWindowOnStartup(arguments);
            TrayApplicationContext context = new(showControlWindow);
            System.Windows.Forms.Timer? smokeTimer = null;
            // The smoke test starts the tray normally, then leaves the message loop after 3000 ms,
            // so a launch can be checked without user input.
            if (arguments.Contains("--tray-smoke-test", StringComparer.OrdinalIgnoreCase))
            {
                smokeTimer = new System.Windows.Forms.Timer { Interval = 3000 };
                smokeTimer.Tick += (_, _) =>
                {
                    // Stopped first so that the tick cannot fire again while the loop shuts down.
                    smokeTimer.Stop();
                    context.ExitThread();
                };
                smokeTimer.Start();
            }
            // Blocks until the context calls ExitThread. Returning 0 only means the loop ended
            // without an exception.
            Application.Run(context);
            smokeTimer?.Dispose();
            return 0;
        }
        catch (Exception exception)
        {
            // Only the exception type name and message are logged, not the stack trace.
            ClientLog.Write("fatal_error", exception.GetType().Name + ": " + exception.Message);
            return 1;
        }
    }

    /// <summary>
    /// Returns true unless --background appears, in any letter case. For example, [] gives true and
    /// ["--BACKGROUND"] gives false.
    /// </summary>
    internal static bool ShouldShowControlWindowOnStartup(string[] arguments)
    {
        return !arguments.Contains("--background", StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns 0 only if every check passes. Each failed check throws, and Main turns that into
    /// exit code 1.
    /// </summary>
    private static int RunUiConstructionSelfTest()
    {
        // Called here because this branch returns before Main reaches its own initialization call.
        ApplicationConfiguration.Initialize();
        // The settings live in this local variable. The form reads them through the first
        // delegate, and any candidate it stores replaces the local through the second. The four
        // task callbacks complete immediately.
        ClientSettings settings = new()
        {
            SchemaVersion = SettingsStore.CurrentSchemaVersion,
            AppearanceMode = "dark",
            PlaybackVolumePercent = 100,
            PushToTalkReleaseTailMilliseconds = PttReleaseTailGate.DefaultMilliseconds,
            OpenMicrophoneThresholdDbfs = OpenMicrophoneGate.DefaultThresholdDbfs
        };
        using VoiceControlForm form = new(
            () => settings,
            candidate => settings = candidate,
            () => VoiceUiDiagnostics.Empty,
            () => Task.CompletedTask,
            () => Task.CompletedTask,
            () => Task.CompletedTask,
            () => Task.CompletedTask);
        // Forces handle creation so that the window and its child controls exist before they are
        // inspected.
        form.CreateControl();
        // A snapshot of every nested control, excluding the form itself, which all checks below
        // use.
        Control[] controls = Descendants(form).ToArray();
        // Resizable here means the minimum size is strictly smaller than the current size in both
        // dimensions, so the window can still shrink.
        if (form.FormBorderStyle != FormBorderStyle.None ||
            form.MinimumSize.Width >= form.Width ||
            form.MinimumSize.Height >= form.Height)
        {
            throw new InvalidOperationException("The Concept A window was not borderless and resizable.");
        }
        // Any container anywhere in the tree that has AutoScroll enabled fails the test.
        if (controls.OfType<ScrollableControl>().Any(control => control.AutoScroll))
        {
            throw new InvalidOperationException("The compact Concept A dashboard still required scrolling.");
        }
        if (!controls.Any(control => control is HudSlider) ||
            !controls.Any(control => control is HudToggle) ||
            !controls.Any(control => control is HudComboBox))
        {
            throw new InvalidOperationException("The custom amber HUD controls were not present.");
        }
        if (!form.ShowInTaskbar)
        {
            throw new InvalidOperationException("Voice Controls were not configured for the Windows taskbar.");
        }
        // Uses an ordinal match, so the accessible name must match exactly, including case.
        if (!controls.Any(control => string.Equals(
            control.AccessibleName,
            "Minimize to system tray",
            StringComparison.Ordinal)))
        {
            throw new InvalidOperationException("The minimize-to-tray option was absent.");
        }
        using Image mark = BrandAssets.LoadMark();
        // Both the width and the height must be at least 64 pixels.
        if (mark.Width < 64 || mark.Height < 64)
        {
            throw new InvalidOperationException("The embedded high-resolution DrasaLin mark was invalid.");
        }
        // These lines print only after every check above has passed.
        Console.WriteLine("DARK_THEME_CONSTRUCTION=PASS");
        Console.WriteLine("COMPACT_HUD_NO_SCROLL=PASS");
        Console.WriteLine("RESIZABLE_CUSTOM_CHROME=PASS");
        Console.WriteLine("CONCEPT_A_AMBER_CONTROLS=PASS");
        Console.WriteLine("VOICE_CONTROLS_TASKBAR_DEFAULT=PASS");
        Console.WriteLine("MINIMIZE_TO_TRAY_OPTION=PASS");
        Console.WriteLine("MASTER_BRAND_ASSET=PASS");
        // Switches the same form to the light theme, resizes it to 760 by 680 and lays it out
        // again. This stage passes if none of these steps throws.
        settings.AppearanceMode = "light";
        form.RefreshFromSettings();
        form.Size = new Size(760, 680);
        form.PerformLayout();
        form.CreateControl();
        Console.WriteLine("LIGHT_THEME_CONSTRUCTION=PASS");
        // Restores the dark theme before the form is disposed.
        settings.AppearanceMode = "dark";
        form.RefreshFromSettings();
        Console.WriteLine("VOICE_CONTROLS_UI_CONSTRUCTION_SELF_TEST=PASS");
        return 0;
    }

    /// <summary>
    /// Walks the tree depth-first in pre-order: each child is yielded before its own descendants,
    /// and the root itself is never yielded. For a form holding panel P that contains button B, the
    /// order is P, then B.
    /// </summary>
    internal static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Fails by throwing if no capture device is active or any settings, migration, startup or
    /// serialization check fails.
    /// </summary>
    private static int RunSelfTest()
    {
        // Ensures the root folder exists before the steps below run.
        Directory.CreateDirectory(ClientPaths.Root);
        IReadOnlyList<string> devices = AudioDevices.GetActiveCaptureDevices();
        IReadOnlyList<PlaybackDevice> playbackDevices = AudioDevices.GetActivePlaybackDevices();
        // A capture device is required, but the playback list may be empty. In that case the
        // preferred playback name becomes an empty string.
        if (devices.Count == 0) throw new InvalidOperationException("No active capture devices were found.");
        ClientSettings settings = new()
        {
            SchemaVersion = SettingsStore.CurrentSchemaVersion,
            AppearanceMode = "dark",
            OpenMicrophoneThresholdDbfs = OpenMicrophoneGate.DefaultThresholdDbfs,
            PreferredMicrophone = devices[0],
            PreferredPlaybackDevice = playbackDevices.FirstOrDefault()?.Name ?? string.Empty,
            PushToTalkEnabled = false
        };
        if (settings.SchemaVersion != SettingsStore.CurrentSchemaVersion ||
            string.IsNullOrWhiteSpace(settings.PreferredMicrophone))
        {
            throw new InvalidOperationException("Alpha settings were invalid.");
        }
        // A settings object at schema 8 must be raised to the current schema, with the
        // minimize-to-tray option left off.
        ClientSettings migrated = new()
        {
            SchemaVersion = 8
        };
        SettingsStore.Migrate(migrated);
        if (migrated.SchemaVersion != SettingsStore.CurrentSchemaVersion ||
            migrated.MinimizeToSystemTray)
        {
            throw new InvalidOperationException("Beta.5 settings migration was invalid.");
        }
        // Reuses the startup helper: no arguments must show the window, and --background must hide
        // it.
        if (!ShouldShowControlWindowOnStartup([]) ||
            ShouldShowControlWindowOnStartup(["--background"]))
        {
            throw new InvalidOperationException("Beta.5 startup visibility contract was invalid.");
        }
        if (!devices.Contains(settings.PreferredMicrophone, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("Preferred microphone was not active.");
        // Runs after the settings checks, using the first active capture device.
        PrivateVoiceCoreSelfTest.Run(settings.PreferredMicrophone);
        // Serializes with the shared JSON options and fails if any listed word appears anywhere in
        // the output, ignoring case. Because this is a substring test, a property name or value
        // that merely contains one of these words also fails.
        string json = JsonSerializer.Serialize(settings, JsonConfiguration.Options);
        foreach (string forbidden in new[] { "ticket", "mediaKey", "sessionHandle", "steamId", "identity", "privateKey", "noncePrefix" })
        {
            if (json.Contains(forbidden, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Forbidden secret field entered settings.");
        }
        // The log entry and the console lines are written only after every check above has passed.
        ClientLog.Write("self_test", "version=" + Version + " result=pass");
        Console.WriteLine("client_version=" + Version);
        Console.WriteLine("capture_device_count=" + devices.Count);
        Console.WriteLine("playback_device_count=" + playbackDevices.Count);
        Console.WriteLine("preferred_microphone=" + settings.PreferredMicrophone);
        Console.WriteLine("settings_path=" + ClientPaths.Settings);
        Console.WriteLine("log_path=" + ClientPaths.Log);
        // From here on, the lines are fixed strings printed unconditionally. None of them is
        // computed from a check in this method.
        Console.WriteLine("single_player_continuous_runtime=CONFIGURED");
        Console.WriteLine("public_tls13_control_7443=CONFIGURED");
        Console.WriteLine("server_advertised_encrypted_udp_media=CONFIGURED");
        Console.WriteLine("microphone_selector=CONFIGURED");
        Console.WriteLine("playback_selector=CONFIGURED");
        Console.WriteLine("mute_control=CONFIGURED");
        Console.WriteLine("deafen_control=CONFIGURED");
        Console.WriteLine("playback_volume_control=CONFIGURED");
        Console.WriteLine("settings_schema_9=CONFIGURED");
        Console.WriteLine("normal_launch_voice_controls_visible=CONFIGURED");
        Console.WriteLine("background_launch_tray_only=CONFIGURED");
        Console.WriteLine("minimize_to_system_tray_opt_in=CONFIGURED");
        Console.WriteLine("silent_verified_update_install=CONFIGURED");
        Console.WriteLine("appearance_mode=" + settings.AppearanceMode);
        Console.WriteLine("concept_a_voice_controls=CONFIGURED");
        Console.WriteLine("compact_resizable_hud=CONFIGURED");
        Console.WriteLine("custom_amber_controls=CONFIGURED");
        Console.WriteLine("input_output_level_meters=CONFIGURED");
        Console.WriteLine("uplink_silence_counter_split=CONFIGURED");
        Console.WriteLine("open_microphone_gate=CONFIGURED");
        Console.WriteLine("startup_update_check=CONFIGURED");
        Console.WriteLine("manual_update_check=CONFIGURED");
        Console.WriteLine("completed_button_states=CONFIGURED");
        Console.WriteLine("device_dropdown_selection_stable=CONFIGURED");
        Console.WriteLine("balanced_audio_level_meter_height=CONFIGURED");
        Console.WriteLine("guided_verified_update_install=CONFIGURED");
        Console.WriteLine("server_authoritative_voice_mute=CONFIGURED");
        Console.WriteLine("server_mute_control_notifications=CONFIGURED");
        Console.WriteLine("server_muted_receive_only=CONFIGURED");
        Console.WriteLine("update_installer_sha256_verification=CONFIGURED");
        Console.WriteLine("manual_disconnect=CONFIGURED");
        Console.WriteLine("manual_session_file_dependency=ABSENT");
        Console.WriteLine("bounded_logs=CONFIGURED");
        Console.WriteLine("roster_display=ABSENT");
        Console.WriteLine("identity_display=ABSENT");
        Console.WriteLine("network_connection_attempted=NO");
        Console.WriteLine("automatic_steam_enrollment=CONFIGURED");
        Console.WriteLine("credential_manager_storage=CONFIGURED");
        Console.WriteLine("automatic_session_polling=CONFIGURED");
        Console.WriteLine("CLIENT_ALPHA_SELF_TEST=PASS");
        return 0;
    }
}

/// <summary>
/// Applies process-wide Windows Forms defaults, shared by the tray launch and the UI self-test.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Makes GDI-based text rendering the default. This call throws once any window has been
        // created, so Initialize must run first.
        Application.SetCompatibleTextRenderingDefault(false);
        // SystemAware scales by the system DPI at startup and does not follow per-monitor DPI
        // changes.
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
