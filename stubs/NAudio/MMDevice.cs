// Stand-in for NAudio.Wasapi's MMDeviceEnumerator / MMDeviceCollection / MMDevice, which wrap the
// Windows Core Audio (MMDevice API) COM endpoints and cannot run on Linux. Here the endpoints are
// the files described in FileAudioEndpoints.cs: capture/*.wav are the active capture endpoints,
// playback/*.wav the active render endpoints; every endpoint is Active. Only the members the
// client uses exist.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace NAudio.CoreAudioApi;

public enum DataFlow
{
    Render,
    Capture,
    All
}

[Flags]
public enum DeviceState
{
    Active = 1,
    Disabled = 2,
    NotPresent = 4,
    Unplugged = 8,
    All = 15
}

public class MMDeviceEnumerator : IDisposable
{
    public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
    {
        var devices = new List<MMDevice>();
        if ((dwStateMask & DeviceState.Active) == 0)
            return new MMDeviceCollection(devices);
        if (dataFlow != DataFlow.Capture)
            devices.AddRange(FileAudioEndpoints.List("playback").Select(path => new MMDevice(path, DataFlow.Render)));
        if (dataFlow != DataFlow.Render)
            devices.AddRange(FileAudioEndpoints.List("capture").Select(path => new MMDevice(path, DataFlow.Capture)));
        return new MMDeviceCollection(devices);
    }

    /// <summary>Like Windows, an unknown id fails with E_NOTFOUND (0x80070490).</summary>
    public MMDevice GetDevice(string id)
    {
        foreach (var device in EnumerateAudioEndPoints(DataFlow.All, DeviceState.All))
            if (device.ID == id)
                return device;
        throw new COMException("Element not found.", unchecked((int)0x80070490));
    }

    public void Dispose()
    {
    }
}

public class MMDeviceCollection : IEnumerable<MMDevice>
{
    private readonly List<MMDevice> devices;

    internal MMDeviceCollection(List<MMDevice> devices) => this.devices = devices;

    public int Count => devices.Count;

    /// <summary>A fresh object each time, as the real collection does, so callers may dispose it.</summary>
    public MMDevice this[int index] => new(devices[index].FilePath, devices[index].DataFlow);

    public IEnumerator<MMDevice> GetEnumerator()
    {
        for (var index = 0; index < devices.Count; index++)
            yield return this[index];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class MMDevice : IDisposable
{
    internal MMDevice(string filePath, DataFlow dataFlow)
    {
        FilePath = filePath;
        DataFlow = dataFlow;
    }

    internal string FilePath { get; }

    public DataFlow DataFlow { get; }

    public DeviceState State => DeviceState.Active;

    /// <summary>The file name without ".wav".</summary>
    public string FriendlyName => FileAudioEndpoints.Name(FilePath);

    /// <summary>Shaped like a Windows endpoint id ("{0.0.1.00000000}.{...}" for capture).</summary>
    public string ID => (DataFlow == DataFlow.Capture ? "{0.0.1.00000000}.{" : "{0.0.0.00000000}.{") + FriendlyName + "}";

    public override string ToString() => FriendlyName;

    public void Dispose()
    {
    }
}
