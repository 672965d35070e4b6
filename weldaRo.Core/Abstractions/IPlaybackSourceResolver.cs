using weldaRo.Core.Domain;

namespace weldaRo.Core.Abstractions;

/// <summary>
/// Turns a catalog item into a playable source; series details and stream limit come from the same
/// provider. A null source or null details mean the provider gave none.
/// </summary>
public interface IPlaybackSourceResolver
{
    Task<PlaybackSource?> ResolveAsync(ProviderProfile provider, MediaItem item, CancellationToken cancellationToken = default);
    Task<SeriesDetails?> GetSeriesDetailsAsync(ProviderProfile provider, MediaItem series, CancellationToken cancellationToken = default);
    /// <summary>
    /// Null means the provider gives no stream limit.
    /// </summary>
    Task<int?> GetConcurrentStreamLimitAsync(ProviderProfile provider, CancellationToken cancellationToken = default);
}
