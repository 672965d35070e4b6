/*
 * Fetches program guide entries for one channel of a provider; Clear drops held state.
 */
using weldaRo.Core.Domain;
using weldaRo.Core.Epg;

namespace weldaRo.Core.Abstractions;

public interface IEpgService
{
    Task<IReadOnlyList<EpgEntry>> GetAsync(ProviderProfile provider, MediaItem channel, CancellationToken cancellationToken = default);
    void Clear();
}
