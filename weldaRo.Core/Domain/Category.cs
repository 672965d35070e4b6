/*
 * Immutable record of a media category; flags default false, sort order zero.
 */
namespace weldaRo.Core.Domain;

public sealed record Category(
    string Id,
    string Name,
    MediaKind Kind,
    bool IsHidden = false,
    bool IsLocked = false,
    int SortOrder = 0);
