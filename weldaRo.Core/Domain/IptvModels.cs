/*
 * Shared enums for media item kinds, provider protocols and license states, each with explicit
 * numeric values.
 */
namespace weldaRo.Core.Domain;

public enum MediaKind
{
    Live = 0,
    Movie = 1,
    Series = 2,
    Episode = 3
}

public enum ProviderKind
{
    Xtream = 0,
    Stalker = 1,
    M3U = 2
}

public enum LicenseStatus
{
    Unknown = 0,
    Trial = 1,
    Paid = 2,
    Expired = 3,
    OfflineGrace = 4
}
