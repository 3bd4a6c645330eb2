using NAudio.CoreAudioApi;
using NAudio.Wave;

/// <summary>
/// DeviceNumber is the WaveOutEvent device number.
/// </summary>
internal sealed record PlaybackDevice(int DeviceNumber, string Name);

internal static class AudioDevices
{
    /// <summary>
    /// Friendly names of the active capture endpoints, the names LiveMicrophoneCapture matches.
    /// </summary>
    public static IReadOnlyList<string> GetActiveCaptureDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        var endpoints = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
        var names = new List<string>();
        for (var index = 0; index < endpoints.Count; index++)
            using (var endpoint = endpoints[index])
                names.Add(endpoint.FriendlyName);
        return names;
    }

    public static IReadOnlyList<PlaybackDevice> GetActivePlaybackDevices()
    {
        var devices = new List<PlaybackDevice>();
        for (var number = 0; number < WaveOut.DeviceCount; number++)
            devices.Add(new PlaybackDevice(number, WaveOut.GetCapabilities(number).ProductName));
        return devices;
    }

    /// <summary>
    /// An empty or unknown name gives -1, the default playback device.
    /// </summary>
    public static int ResolvePlaybackDevice(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return -1;
        return GetActivePlaybackDevices()
            .FirstOrDefault(device => string.Equals(device.Name, name, StringComparison.OrdinalIgnoreCase))?.DeviceNumber ?? -1;
    }
}
