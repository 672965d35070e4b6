/*
 * Loads a provider's categories for one media kind, then a single category's items, so a catalog
 * can be fetched in parts.
 */
using weldaRo.Core.Domain;

namespace weldaRo.Core.Abstractions;

public interface IOnDemandCatalogClient {
	Task<IReadOnlyList<Category>> LoadCategoriesAsync(ProviderProfile profile, ProviderCredentials credentials, MediaKind kind, CancellationToken cancellationToken = default);
	Task<IReadOnlyList<MediaItem>> LoadCategoryItemsAsync(ProviderProfile profile, ProviderCredentials credentials, MediaKind kind, string categoryId, CancellationToken cancellationToken = default);
}
