/*
 * Holds one playable episode: its stream, optional metadata and viewer progress.
 */
namespace weldaRo.Core.Domain;

public sealed record Episode(
    string Id,
    int Number,
    string Title,
    Uri StreamUri,
    Uri? ThumbnailUri,
    string? Summary,
    TimeSpan? Duration,
    double ResumeProgress,
    bool IsWatched);
