/*
 * Runs the client under mono with two fake devices: a spoken recording as the only microphone and
 * an empty wave file as the only speaker. The tests check the self-test device counts and the
 * sound the loopback writes to the speaker file.
 */
using NAudio.Wave;

namespace DrasaLin.Tests;

/// <summary>
/// The jobs that need a microphone and speakers, on the device-folder stand-in.
/// </summary>
public class AudioDeviceTests
{
    [Fact]
    public void SelfTestFindsTheMicrophoneAndPlaybackDevice()
    {
        ClientProcess client = new();
        client.UseSpeechDevices();
        (int exitCode, string output) result = client.Run("--self-test");
        ClientProcess.AssertPassed(result, "CLIENT_ALPHA_SELF_TEST");
        Assert.Contains("capture_device_count=1", result.output);
        Assert.Contains("playback_device_count=1", result.output);
    }

    [Fact]
    public void UdpAudioLoopbackPlaysTheSpokenMicrophone()
    {
        ClientProcess client = new();
        string playback = client.UseSpeechDevices();
        ClientProcess.AssertPassed(client.Run("--udp-audio-loopback-self-test"), "PRIVATE_VOICE_UDP_AUDIO_LOOPBACK_SELF_TEST");
        Assert.True(PeakOf(playback) > 0.1f);
    }

    /// <summary>
    /// Reads the whole file as float samples in 4800-sample blocks and keeps the largest absolute
    /// value, so 0.1 is a tenth of full scale; an empty or silent file gives 0.
    /// </summary>
    internal static float PeakOf(string wavePath)
    {
        using WaveFileReader reader = new(wavePath);
        ISampleProvider samples = reader.ToSampleProvider();
        float[] buffer = new float[4800];
        float peak = 0;
        for (int read; (read = samples.Read(buffer, 0, buffer.Length)) > 0;)
            for (int index = 0; index < read; index++)
                peak = Math.Max(peak, Math.Abs(buffer[index]));
        return peak;
    }
}
