/*
 * Count, size, timing and loudness figures from a tray voice send.
 */
namespace DrasaLin.Tray;

internal sealed record TrayVoiceSendResult(
    int Frames,
    int MicrophoneFrames,
    int SilenceFallbackFrames,
    int MaximumEncodedBytes,
    double MeanIntervalMilliseconds,
    double MaximumSourceRms,
    double MeanSourceRms);
