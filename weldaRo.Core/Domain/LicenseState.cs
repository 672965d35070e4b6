/*
 * Holds a license check result and decides from status, expiry and block flag whether playback is
 * allowed.
 */
namespace weldaRo.Core.Domain;

public sealed record LicenseState(
    LicenseStatus Status,
    DateTimeOffset CheckedAtUtc,
    DateTimeOffset? ExpiresAtUtc,
    DateTimeOffset? OfflineGraceUntilUtc,
    string? SignedPayload = null,
    string? DeviceCode = null,
    bool Authenticated = true,
    IReadOnlyList<PortalPlaylist>? Playlists = null,
    bool Blocked = false,
    string? BlockMessage = null)
{
    public bool AllowsPlayback(DateTimeOffset now)
    {
        // Blocked overrides any status; a Trial without expiry plays, but OfflineGrace with no
        // grace end denies, since null > now is false.
        return !Blocked && Status switch
        {
            LicenseStatus.Paid => true,
            LicenseStatus.Trial => ExpiresAtUtc is null || ExpiresAtUtc > now,
            LicenseStatus.OfflineGrace => OfflineGraceUntilUtc > now,
            _ => false
        };
    }
}

public sealed record ActivationResult(bool IsSuccess, string Message);
