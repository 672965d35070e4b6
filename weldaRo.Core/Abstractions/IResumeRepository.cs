/*
 * Declares per-provider storage of playback resume points, keyed by item id and media kind, plus a
 * per-series record of the last episode id.
 */
using weldaRo.Core.Domain;

namespace weldaRo.Core.Abstractions;

public interface IResumeRepository
{
    Task<ResumePoint?> GetAsync(Guid providerId, string itemId, MediaKind kind, CancellationToken cancellationToken = default);

    /// <summary>
    /// The point is saved without a separate item id or kind, so it must carry its own key.
    /// </summary>
    Task SaveAsync(Guid providerId, ResumePoint point, CancellationToken cancellationToken = default);

    Task ClearAsync(Guid providerId, string itemId, MediaKind kind, CancellationToken cancellationToken = default);

    Task<string?> GetLastEpisodeAsync(Guid providerId, string seriesId, CancellationToken cancellationToken = default);

    Task SetLastEpisodeAsync(Guid providerId, string seriesId, string episodeId, CancellationToken cancellationToken = default);
}
