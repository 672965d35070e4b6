/*
 * Cache for live catalogs: switched on or off, invalidated, preloaded per provider, with load
 * states per key.
 */
namespace weldaRo.Core.Abstractions;

public interface ILiveCatalogCache {
	bool IsEnabled { get; }
	void Configure(bool enabled, Guid? activeProviderId = null);
	void Invalidate(Guid? providerId = null);
	Task PreloadAsync(Guid providerId, CancellationToken cancellationToken = default);
	IReadOnlyDictionary<string, CatalogLoadState> LoadingStates { get; }
}
