/*
 * Checks that a named audio capture device is present by listing active capture endpoints through
 * NAudio's Core Audio wrapper and matching their friendly names case-insensitively.
 */
using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;

internal static class PrivateVoiceMicrophones
{
    public static string Resolve(string preferredMicrophone)
    {
        if (string.IsNullOrWhiteSpace(preferredMicrophone))
        {
            throw new InvalidOperationException("Preferred microphone was empty.");
        }

        using var enumerator = new MMDeviceEnumerator();
        var endpoints = enumerator.EnumerateAudioEndPoints(
            DataFlow.Capture,
            DeviceState.Active);
        var friendlyNames = new List<string>();
        for (var index = 0; index < endpoints.Count; index++)
        {
            // Each endpoint is disposed once its name has been compared.
            using var device = endpoints[index];
            if (string.Equals(
                device.FriendlyName,
                preferredMicrophone,
                StringComparison.OrdinalIgnoreCase))
            {
                friendlyNames.Add(device.FriendlyName);
            }
        }
        // Zero matches and several endpoints sharing the name both throw; the returned string uses
        // the device's own casing, not the caller's.
        if (friendlyNames.Count != 1)
        {
            throw new InvalidOperationException(
                "Exactly one preferred microphone endpoint was required.");
        }

        return friendlyNames[0];
    }
}
