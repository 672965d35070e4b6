/*
 * Stores secrets as raw bytes under string keys, with save, read and delete by key.
 */
namespace weldaRo.Core.Abstractions;

public interface ICredentialVault
{
    Task SaveAsync(string key, ReadOnlyMemory<byte> secret, CancellationToken cancellationToken = default);
    Task<byte[]> ReadAsync(string key, CancellationToken cancellationToken = default);
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}
