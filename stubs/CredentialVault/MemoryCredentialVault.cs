// Stand-in for DpapiCredentialVault (weldaRo.Infrastructure), which needs Windows DPAPI: it keeps
// each secret in memory under its key, so SqliteStore can be tested on Linux.
using System.Collections.Concurrent;
using weldaRo.Core.Abstractions;

namespace weldaRo.Stubs.CredentialVault;

public sealed class MemoryCredentialVault : ICredentialVault
{
    private readonly ConcurrentDictionary<string, byte[]> _secrets = new(StringComparer.Ordinal);

    public Task SaveAsync(string key, ReadOnlyMemory<byte> secret, CancellationToken cancellationToken = default)
    {
        _secrets[key] = secret.ToArray();
        return Task.CompletedTask;
    }

    // Like the DPAPI vault, a key that was never saved or was deleted reads as an empty secret.
    public Task<byte[]> ReadAsync(string key, CancellationToken cancellationToken = default)
        => Task.FromResult(_secrets.TryGetValue(key, out var secret) ? secret.ToArray() : []);

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        _secrets.TryRemove(key, out _);
        return Task.CompletedTask;
    }
}
