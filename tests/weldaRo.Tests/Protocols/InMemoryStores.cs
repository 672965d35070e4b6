using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;

namespace weldaRo.Tests.Protocols;

/// <summary>
/// Stands in for JsonSettingsStore and SqliteStore until Infrastructure builds; holds what is
/// saved in memory.
/// </summary>
internal sealed class InMemoryStores(AppSettings settings) : ISettingsStore, IProviderRepository
{
    private readonly Dictionary<Guid, (ProviderProfile Profile, ProviderCredentials Credentials)> _providers = [];

    public AppSettings Settings { get; set; } = settings;

    public Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Settings);

    public Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default) => Task.FromResult(Settings = settings);

    public Task<IReadOnlyList<ProviderProfile>> GetAllAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<ProviderProfile>>(_providers.Values.Select(entry => entry.Profile).ToArray());

    public Task<ProviderProfile?> GetActiveAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(_providers.Values.Select(entry => entry.Profile).FirstOrDefault(profile => profile.IsActive));

    public Task SaveAsync(ProviderProfile profile, ProviderCredentials credentials, CancellationToken cancellationToken = default) =>
        Task.FromResult(_providers[profile.Id] = (profile, credentials));

    public Task<ProviderCredentials?> GetCredentialsAsync(Guid providerId, CancellationToken cancellationToken = default) =>
        Task.FromResult(_providers.TryGetValue(providerId, out var entry) ? entry.Credentials : null);

    public Task SetActiveAsync(Guid providerId, CancellationToken cancellationToken = default)
    {
        foreach (var (id, entry) in _providers.ToArray()) _providers[id] = (entry.Profile with { IsActive = id == providerId }, entry.Credentials);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(Guid providerId, CancellationToken cancellationToken = default) => Task.FromResult(_providers.Remove(providerId));
}
