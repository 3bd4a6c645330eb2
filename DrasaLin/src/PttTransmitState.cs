/// <summary>
/// Snapshot of the push-to-talk key state, release tail, effective transmit gate and overlay
/// indicator.
/// </summary>
internal sealed record PttTransmitState(
    bool PttHeld,
    bool ReleaseTailActive,
    bool EffectiveTransmitGate,
    bool OverlayTransmitting);
