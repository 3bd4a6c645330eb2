/*
 * Server-reported voice mute status, with an optional Unix expiry; Unmuted is the default.
 */
using System.Text.Json.Serialization;
internal sealed record ServerVoiceMuteState(
    bool Active,
    long? ExpiresUnix,
    bool AuthorityUnavailable)
{
    public static ServerVoiceMuteState Unmuted { get; } = new(false, null, false);
}
