/*
 * Stores provider profiles, saving each together with its credentials. One profile can be set
 * active, and GetActiveAsync may return null.
 */
using weldaRo.Core.Domain;

namespace weldaRo.Core.Abstractions;

public interface IProviderRepository {
	Task<IReadOnlyList<ProviderProfile>> GetAllAsync(CancellationToken cancellationToken = default);
	Task<ProviderProfile?> GetActiveAsync(CancellationToken cancellationToken = default);
	Task SaveAsync(ProviderProfile profile, ProviderCredentials credentials, CancellationToken cancellationToken = default);
	/// <summary>
	/// Credentials are read apart from the profile, by provider id, and the result may be null.
	/// </summary>
	Task<ProviderCredentials?> GetCredentialsAsync(Guid providerId, CancellationToken cancellationToken = default);
	Task SetActiveAsync(Guid providerId, CancellationToken cancellationToken = default);
	Task DeleteAsync(Guid providerId, CancellationToken cancellationToken = default);
}
