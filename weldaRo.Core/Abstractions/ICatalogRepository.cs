/*
 * Stores each provider's catalog, keyed by provider id: ReplaceAsync takes a full set of
 * categories and items, and the getters read them back by media kind and, for items, an optional
 * category id. User choices sit beside the catalog data: hidden and locked flags, favorites,
 * recently viewed times and a custom category order per kind, with resets for access and order.
 * ClearAsync, GetCacheStatusAsync and UpdateMetadataAsync work on one provider or one item.
 */
using weldaRo.Core.Domain;

namespace weldaRo.Core.Abstractions;

public interface ICatalogRepository {
	Task ReplaceAsync(
		Guid providerId,
		IReadOnlyList<Category> categories,
		IReadOnlyList<MediaItem> items,
		CancellationToken cancellationToken = default);
 
	Task <IReadOnlyList<Category>> GetCategoriesAsync(
		Guid providerId,
		MediaKind kind,
		CancellationToken cancellationToken = default);

	Task <IReadOnlyList<MediaItem>> GetItemsAsync(
		Guid providerId,
		MediaKind kind,
		string? categoryId = null,
		CancellationToken cancellationToken = default);

	Task SetCategoryAccessAsync(
		Guid providerId,
		string categoryId,
		MediaKind kind,
		bool hidden,
		bool locked,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Unlike SetCategoryAccessAsync, this takes no media kind or category id, only the provider
	/// id.
	/// </summary>
	Task ResetCategoryAccessAsync(Guid providerId, CancellationToken cancellationToken = default);

	/// <summary>
	/// Takes no media kind, unlike SetRecentlyViewedAsync, so favorites are keyed by provider and
	/// item id only.
	/// </summary>
	Task SetFavoriteAsync(
		Guid providerId,
		string itemId,
		bool favorite,
		CancellationToken cancellationToken = default);

	Task SetRecentlyViewedAsync(
		Guid providerId,
		string itemId,
		MediaKind kind,
		DateTimeOffset viewedAtUtc,
		CancellationToken cancellationToken = default);

	Task SetCategoryOrderAsync(
		Guid providerId,
		MediaKind kind,
		IReadOnlyList<string> orderedCategoryIds,
		CancellationToken cancellationToken = default);

	Task ResetCategoryOrderAsync(
		Guid providerId,
		MediaKind kind,
		CancellationToken cancellationToken = default);

	Task ClearAsync(Guid providerId, CancellationToken cancellationToken = default);

	Task <CatalogCacheStatus> GetCacheStatusAsync(
		Guid providerId,
		CancellationToken cancellationToken = default);

	Task UpdateMetadataAsync(
		Guid providerId,
		MediaItem item,
		CancellationToken cancellationToken = default);
}
