/*
 * Defines an immutable media entry record in which only Id, Name, Kind and CategoryId are
 * required, and every other detail defaults to null, zero or false.
 */
namespace weldaRo.Core.Domain;

public sealed record MediaItem(
    string Id,
    string Name,
    MediaKind Kind,
    string CategoryId,
    Uri? StreamUri = null,
    Uri? ArtworkUri = null,
    Uri? BackdropUri = null,
    string? Summary = null,
    int? Number = null,
    int? Year = null,
    double? Rating = null,
    TimeSpan? Duration = null,
    double ResumeProgress = 0,
    bool IsFavorite = false,
    string? EpgChannelId = null,
    string? ContainerExtension = null,
    DateTimeOffset? LastViewedAtUtc = null);
