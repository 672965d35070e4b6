using weldaRo.Core.Domain;

namespace weldaRo.Protocols.M3u;

/// <summary>One <c>#EXTINF</c> entry in a playlist.</summary>
public sealed record M3uEntry(
    string Name,
    string? Group,
    string? Logo,
    string? TvgId,
    int? Number,
    Uri StreamUri);

/// <summary>Catalog rows and items extracted from a playlist.</summary>
public sealed record CatalogSnapshotData(IReadOnlyList<Category> Categories, IReadOnlyList<MediaItem> Items);
