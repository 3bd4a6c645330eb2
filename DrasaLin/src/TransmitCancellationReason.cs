/// <summary>
/// The values are explicit, so adding or reordering members keeps the existing numbers.
/// </summary>
internal enum TransmitCancellationReason
{
    Mute = 0,
    AuthorityIneligible = 1,
    Disconnect = 2,
    SessionLoss = 3,
    Shutdown = 4,
    DeviceReplacement = 5,
    SettingsChanged = 6,
    GameFocusLost = 7,
    ServerMute = 8,
}
