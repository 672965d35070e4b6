/*
 * Immutable records hold optional artwork, synopsis, year and rating for a title, and group such
 * titles into keyed shelves of one media kind.
 */
using weldaRo.Core.Domain;

namespace weldaRo.Protocols.Tmdb;

public sealed record TmdbMetadata(
    string? PosterUrl,
    string? BackdropUrl,
    string? Overview,
    int? Year,
    double? Rating)
{
    public static readonly TmdbMetadata None = new(null, null, null, null, null);
    /// <summary>
    /// Year and Rating are not checked, so metadata with only those set still counts as empty.
    /// </summary>
    public bool IsEmpty => PosterUrl is null && BackdropUrl is null && Overview is null;
}

public sealed record TmdbDiscoveryTitle(
    string Title,
    string OriginalTitle,
    TmdbMetadata Metadata);

public sealed record TmdbDiscoveryShelf(
    string Key,
    string Title,
    string Subtitle,
    MediaKind Kind,
    IReadOnlyList<TmdbDiscoveryTitle> Titles);
