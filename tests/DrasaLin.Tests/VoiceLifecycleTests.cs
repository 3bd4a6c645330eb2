using System.Diagnostics;
using DrasaLin.Client.Voice;

namespace DrasaLin.Tests;

using Process = System.Diagnostics.Process;

/// <summary>
/// Sign-in and session requests of the client's own VoiceLifecycleCoordinator, in the test
/// process, against the voice service stand-in: the process gets the stand-in's proxy, its CA in a
/// Mono trust store of its own, and data folders of its own.
/// </summary>
[Collection("voice service")]
public class VoiceLifecycleTests(VoiceServiceFixture voice)
{
    [Fact]
    public async Task SignInThenConnectReachesConnected()
    {
        voice.UseInThisProcess();
        ClientProcess devices = new();
        devices.UseSpeechDevices();
        Environment.SetEnvironmentVariable("DRASALIN_AUDIO_DEVICES", devices.Environment["DRASALIN_AUDIO_DEVICES"]);
        string game = Path.Combine(devices.Home, "TheIsleClient-Win64-Shipping");
        File.Copy("/bin/sleep", game);
        using Process running = Process.Start(game, "300");
        string foreground = Path.Combine(devices.Home, "foreground-pid");
        File.WriteAllText(foreground, running.Id.ToString());
        Environment.SetEnvironmentVariable("DRASALIN_FOREGROUND_PID_FILE", foreground);
        try
        {
            await using VoiceLifecycleCoordinator lifecycle = new(new AlphaVoiceController(new ClientSettings { PreferredMicrophone = "Speech Microphone" }));
            Assert.Equal("Sign in required", lifecycle.Status);
            await lifecycle.BeginEnrollmentAsync();
            await Until(() => lifecycle.Status != "Complete Steam sign-in in your browser");
            Assert.Equal("Waiting for The Isle", lifecycle.Status);
            Assert.True(lifecycle.IsEnrolled);

            await lifecycle.TickAsync(autoConnect: false, force: true);
            await Until(() => lifecycle.Status.StartsWith("Connected"));
            Assert.StartsWith("Connected", lifecycle.Status);

            // A manual disconnect holds automatic connects off; forgetting the device signs out.
            await lifecycle.DisconnectAsync();
            await lifecycle.TickAsync(autoConnect: true);
            Assert.Equal("Disconnected", lifecycle.Status);
            await lifecycle.ForgetDeviceAsync();
            Assert.Equal(("Sign in required", false), (lifecycle.Status, lifecycle.IsEnrolled));
        }
        finally
        {
            running.Kill();
        }
    }

    private static async Task Until(Func<bool> condition)
    {
        for (int wait = 0; wait < 300 && !condition(); wait++)
            await Task.Delay(100);
    }
}
