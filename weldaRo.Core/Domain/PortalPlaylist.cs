/*
 * Immutable playlist record with required URL and type; credentials and device identifiers default
 * to null, flags to false.
 */
namespace weldaRo.Core.Domain;

public sealed record PortalPlaylist(
    string Id,
    string Name,
    string Url,
    string PlaylistType,
    string? User = null,
    string? Pass = null,
    string? Mac = null,
    string? DeviceId = null,
    string? DeviceId2 = null,
    string? SerialNumber = null,
    bool HideSmartCategories = false,
    bool IsLocked = false);
