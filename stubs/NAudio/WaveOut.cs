// Stand-in for the static device queries of NAudio.WinMM's WaveOut (waveOutGetNumDevs /
// waveOutGetDevCaps), which need Windows' winmm.dll. The playback devices are the files
// playback/*.wav under DRASALIN_AUDIO_DEVICES (see FileAudioEndpoints.cs), numbered 0.. in
// ordinal file-name order; device -1 (WAVE_MAPPER, the default device) is device 0.
// ProductName is cut to 31 characters like the real WAVEOUTCAPS.szPname.
using System;

namespace NAudio.Wave;

public static class WaveOut
{
    public static int DeviceCount => FileAudioEndpoints.List("playback").Count;

    public static WaveOutCapabilities GetCapabilities(int devNumber)
    {
        var devices = FileAudioEndpoints.List("playback");
        if (devNumber == -1 && devices.Count > 0)
            return new WaveOutCapabilities("Microsoft Sound Mapper");
        if (devNumber < 0 || devNumber >= devices.Count)
            throw new MmException(MmResult.BadDeviceId, "waveOutGetDevCaps");
        var name = FileAudioEndpoints.Name(devices[devNumber]);
        return new WaveOutCapabilities(name.Length > 31 ? name.Substring(0, 31) : name);
    }

    /// <summary>The device file for a WaveOutEvent.DeviceNumber, or MmException like waveOutOpen.</summary>
    internal static string DevicePath(int devNumber)
    {
        var devices = FileAudioEndpoints.List("playback");
        if (devices.Count == 0)
            throw new MmException(MmResult.NoDriver, "waveOutOpen");
        if (devNumber == -1)
            return devices[0];
        if (devNumber < 0 || devNumber >= devices.Count)
            throw new MmException(MmResult.BadDeviceId, "waveOutOpen");
        return devices[devNumber];
    }
}

public struct WaveOutCapabilities
{
    internal WaveOutCapabilities(string productName) => ProductName = productName;

    public string ProductName { get; }
}
