using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;

namespace weldaRo.Protocols;

/// <summary>
/// Hands out the registered client for a provider kind; the clients are the DI singletons, so the
/// Stalker client whose event the shell subscribes to is the one every caller gets.
/// </summary>
public sealed class ProviderClientFactory : IProviderClientFactory
{
    private readonly IReadOnlyDictionary<ProviderKind, IProviderClient> _clients;

    public ProviderClientFactory(IEnumerable<IProviderClient> clients)
    {
        ArgumentNullException.ThrowIfNull(clients);
        _clients = clients.ToDictionary(client => client.Kind);
    }

    public IProviderClient Get(ProviderKind kind) =>
        _clients.TryGetValue(kind, out var client)
            ? client
            : throw new NotSupportedException($"No client is registered for {kind} providers.");
}
