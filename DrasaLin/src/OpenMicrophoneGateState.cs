/// <summary>
/// An immutable positional record with value equality, grouping three gate flags and a level in
/// dBFS.
/// </summary>
internal sealed record OpenMicrophoneGateState(
    bool EffectiveTransmitGate,
    bool AttackPending,
    bool ReleaseHoldActive,
    double LevelDbfs);
