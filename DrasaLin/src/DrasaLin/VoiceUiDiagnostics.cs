/*
 * Holds one snapshot of voice audio levels, playback buffering, uplink counters and game-focus
 * state for display.
 */
namespace DrasaLin;

internal sealed record VoiceUiDiagnostics(double CaptureRms, int CapturePeak, double CaptureDbfsRms, double CaptureDbfsPeak, double ReceiveRms, int ReceivePeak, double PostVolumeReceiveRms, int PostVolumeReceivePeak, int PlaybackBufferMilliseconds, long UplinkDatagramsSent, long MicrophoneFramesTransmitted, long SilenceFramesTransmitted, bool GameFocused, string GameFocusState)
{
    /// <summary>
    /// Empty shows silence: zero levels and counts, -60 dBFS readings, and no focus.
    /// </summary>
    public static VoiceUiDiagnostics Empty { get; } = new(0, 0, -60, -60, 0, 0, 0, 0, 0, 0, 0, 0, false, "THE ISLE NOT RUNNING");
}
