using System;

namespace weldaRo.Core.Domain;

/// <summary>Aggregate counters for the cached catalog.</summary>
public sealed record CatalogCacheStatus(
    int LiveChannels,
    int Movies,
    int Series,
    int Categories,
    long DatabaseBytes,
    DateTimeOffset? LastRefreshUtc)
{
    /// <summary>All-zero status with no refresh time.</summary>
    public static readonly CatalogCacheStatus Empty = new(0, 0, 0, 0, 0, null);

    /// <summary>
    /// Categories are excluded from the total, so only channels, movies and series count; for
    /// example, 3 + 5 + 2 gives 10.
    /// </summary>
    public int TotalItems => LiveChannels + Movies + Series;
    /// <summary>
    /// Categories also count here, so a cache with zero items but some categories is not treated as
    /// empty.
    /// </summary>
    public bool IsEmpty => TotalItems == 0 && Categories == 0;
}
