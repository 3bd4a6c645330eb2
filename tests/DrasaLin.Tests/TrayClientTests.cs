/*
 * Drives the tray client as a separate process through ClientProcess, which gives each run its own
 * home and data folders, and judges it by the client's log, its exit code and the settings it
 * saves. The background tests wait for client_started before acting and kill the process in
 * finally. The hotkey test feeds held keys through the file named by DRASALIN_KEYS_DOWN_FILE and
 * reads Muted back from settings.json.
 */
using Microsoft.Win32;

namespace DrasaLin.Tests;

/// <summary>
/// The tray client itself, under the test run's Xvfb display.
/// </summary>
public class TrayClientTests
{
    [Fact]
    public void SmokeRunStartsTheTrayAndExitsCleanly()
    {
        ClientProcess client = new();
        (int exitCode, string output) = client.Run("--tray-smoke-test", timeoutSeconds: 60);
        Assert.True(exitCode == 0, output);
        Assert.Contains("client_started", client.Log);
        Assert.Contains("client_stopped", client.Log);
    }

    [Fact]
    public void SecondCopyExitsWithTwoWhileOneRuns()
    {
        ClientProcess client = new();
        using System.Diagnostics.Process first = client.Start("--background");
        try
        {
            // Polls up to 300 times at 100 ms, about 30 seconds, so the second copy starts only
            // after the first is running.
            for (int wait = 0; wait < 300 && !client.Log.Contains("client_started"); wait++)
                Thread.Sleep(100);
            Assert.Contains("client_started", client.Log);
            Assert.Equal(2, client.Run("--background", timeoutSeconds: 60).ExitCode);
            Assert.Contains("duplicate_instance_blocked", client.Log);
        }
        finally
        {
            first.Kill();
        }
    }

    [Fact]
    public void CtrlF8HotkeyTogglesMuteOncePerPress()
    {
        ClientProcess client = new();
        Directory.CreateDirectory(client.DataDirectory);
        string settings = Path.Combine(client.DataDirectory, "settings.json");
        // The mute hotkey under test is stored as key 119 with modifier flag 1.
        File.WriteAllText(settings, "{\"schemaVersion\":9,\"muteHotkeyKey\":119,\"muteHotkeyModifiers\":1}");
        string keys = Path.Combine(client.Home, "keys-down");
        client.Environment["DRASALIN_KEYS_DOWN_FILE"] = keys;
        using System.Diagnostics.Process running = client.Start("--background");
        try
        {
            for (int wait = 0; wait < 300 && !client.Log.Contains("client_started"); wait++)
                Thread.Sleep(100);
            // Holds the keys for a full second, releases them, then reads Muted from the saved
            // settings, so a press that toggled on every poll would show up here.
            bool MutedAfterHolding(string held)
            {
                File.WriteAllText(keys, held);
                Thread.Sleep(1000);
                File.WriteAllText(keys, string.Empty);
                Thread.Sleep(300);
                return System.Text.Json.JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(settings), JsonConfiguration.Options)!.Muted;
            }

            // Key 119 alone lacks the modifier, so mute stays off. Adding 17 toggles it on, and
            // 0x11 0x77, the same two codes in hex, toggles it back off.
            Assert.False(MutedAfterHolding("119"));
            Assert.True(MutedAfterHolding("17 119"));
            Assert.False(MutedAfterHolding("0x11 0x77"));
        }
        finally
        {
            running.Kill();
        }
    }

    [Fact]
    public void StartWithWindowsWritesTheRunValue()
    {
        StartupRegistration.SetEnabled(true);
        Assert.True(StartupRegistration.IsEnabled());
        using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.EndsWith("\" --background", key?.GetValue("DrasaLin") as string);
        StartupRegistration.SetEnabled(false);
        Assert.False(StartupRegistration.IsEnabled());
    }
}
