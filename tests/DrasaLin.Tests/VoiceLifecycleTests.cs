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
        await WithGameInForeground(async () =>
        {
            AlphaVoiceController controller = new(new ClientSettings { PreferredMicrophone = "Speech Microphone" });
            await using VoiceLifecycleCoordinator lifecycle = new(controller);
            Assert.Equal("Sign in required", lifecycle.Status);
            await SignInAndConnect(lifecycle);

            // A second connect is refused and leaves the running session as it was.
            await controller.ConnectAsync(new AlphaSessionInput("127.0.0.1", 1, default));
            Assert.True(controller.IsSessionActive);
            Assert.StartsWith("Connected", lifecycle.Status);

            // A manual disconnect holds automatic connects off; forgetting the device signs out.
            await lifecycle.DisconnectAsync();
            await lifecycle.TickAsync(autoConnect: true);
            Assert.Equal("Disconnected", lifecycle.Status);

            // A revoked device gets a 401 with no body, which clears the credential.
            voice.Operator("revoke " + System.Text.Encoding.UTF8.GetString(new CredentialManagerStore().Read("device-id")!));
            await lifecycle.TickAsync(autoConnect: true, force: true);
            Assert.Equal(("Sign in required", false), (lifecycle.Status, lifecycle.IsEnrolled));
            await lifecycle.ForgetDeviceAsync();
            Assert.Equal(("Sign in required", false), (lifecycle.Status, lifecycle.IsEnrolled));
        });
    }

    [Fact]
    public async Task PushToTalkSendsMicrophoneFramesOnlyWhileF9IsHeld()
    {
        await WithGameInForeground(async () =>
        {
            string keys = Path.Combine(voice.Data, "keys-down");
            File.WriteAllText(keys, string.Empty);
            Environment.SetEnvironmentVariable("DRASALIN_KEYS_DOWN_FILE", keys);
            ClientSettings settings = new() { PreferredMicrophone = "Speech Microphone", PushToTalkEnabled = true, PushToTalkKey = System.Windows.Forms.Keys.F9 };
            await using VoiceLifecycleCoordinator lifecycle = new(new AlphaVoiceController(settings));
            await SignInAndConnect(lifecycle);

            long released = await UplinkFramesInOneSecond();
            File.WriteAllText(keys, "120");
            await Task.Delay(200);
            long held = await UplinkFramesInOneSecond();
            File.WriteAllText(keys, string.Empty);
            await Task.Delay(settings.PushToTalkReleaseTailMilliseconds + 200);
            long afterTail = await UplinkFramesInOneSecond();
            // 50 frames a second while held; at most one idle keepalive otherwise.
            Assert.True(released <= 1 && held >= 40 && afterTail <= 1, $"released {released}, held {held}, after the tail {afterTail}");
            await lifecycle.ForgetDeviceAsync();
        });
    }

    /// <summary>
    /// Signs this device in through the browser stand-in, then connects at once.
    /// </summary>
    private static async Task SignInAndConnect(VoiceLifecycleCoordinator lifecycle)
    {
        await lifecycle.BeginEnrollmentAsync();
        await Until(() => lifecycle.Status != "Complete Steam sign-in in your browser");
        Assert.Equal("Waiting for The Isle", lifecycle.Status);
        Assert.True(lifecycle.IsEnrolled);

        await lifecycle.TickAsync(autoConnect: false, force: true);
        await Until(() => lifecycle.Status.StartsWith("Connected"));
        Assert.StartsWith("Connected", lifecycle.Status);
    }

    /// <summary>
    /// Runs the body with the stand-in's environment, a spoken microphone and a running game
    /// process that has the foreground.
    /// </summary>
    private async Task WithGameInForeground(Func<Task> body)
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
            await body();
        }
        finally
        {
            running.Kill();
        }
    }

    /// <summary>
    /// How many uplink datagrams the stand-in's live sessions received in one second.
    /// </summary>
    private async Task<long> UplinkFramesInOneSecond()
    {
        long before = UplinkFrames();
        await Task.Delay(1000);
        return UplinkFrames() - before;
    }

    private long UplinkFrames()
    {
        using System.Text.Json.JsonDocument status = System.Text.Json.JsonDocument.Parse(voice.Operator("status"));
        return status.RootElement.GetProperty("sessions").EnumerateArray().Sum(session => session.GetProperty("uplink_frames").GetInt64());
    }

    private static async Task Until(Func<bool> condition)
    {
        for (int wait = 0; wait < 300 && !condition(); wait++)
            await Task.Delay(100);
    }
}
