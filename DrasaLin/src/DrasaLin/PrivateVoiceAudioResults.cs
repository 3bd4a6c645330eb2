/*
 * Result records for private voice capture and playback, holding frames or a sequence range, RMS
 * statistics and byte counts.
 */
namespace DrasaLin;

internal sealed record PrivateVoiceCaptureResult(
    short[][]Frames,
    double MaximumRms,
    double MeanRms,
    int NativeBytes,
    int ConvertedBytes);

internal sealed record PrivateVoicePlaybackResult(
    int Frames,
    ulong FirstSequence,
    ulong LastSequence,
    double MaximumRms,
    double MeanRms,
    int PlaybackBytesQueued);
