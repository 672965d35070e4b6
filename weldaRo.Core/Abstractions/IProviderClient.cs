/*
 * Per-kind provider client. TestAsync checks credentials and may report expiry and a connection
 * limit. LoadCatalogAsync returns a full snapshot stamped with its load time.
 */
using weldaRo.Core.Domain;

namespace weldaRo.Core.Abstractions;

public sealed record ProviderTestResult(bool IsSuccess, string Message, DateTimeOffset? ExpiresAt = null, int? MaxConnections = null);
public sealed record CatalogSnapshot(IReadOnlyList<Category> Categories, IReadOnlyList<MediaItem> Items, DateTimeOffset LoadedAtUtc);

public interface IProviderClient {
	/// <summary>
	/// Names the provider kind this client serves.
	/// </summary>
	ProviderKind Kind { get; }
	Task<ProviderTestResult> TestAsync(ProviderProfile profile, ProviderCredentials credentials, CancellationToken cancellationToken = default);
	Task<CatalogSnapshot> LoadCatalogAsync(ProviderProfile profile, ProviderCredentials credentials, CancellationToken cancellationToken = default);
}
