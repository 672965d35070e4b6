using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using weldaRo.Core.Abstractions;

namespace weldaRo.Security;

/// <summary>
/// Keeps each secret as a DPAPI blob (CurrentUser scope) in its own file under
/// %LOCALAPPDATA%\weldaRo\credentials, so only the signed-in Windows user can read it back.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiCredentialVault : ICredentialVault
{
    private readonly string _directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "weldaRo", "credentials");

    public async Task SaveAsync(string key, ReadOnlyMemory<byte> secret, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_directory);
        var protectedBytes = ProtectedData.Protect(secret.ToArray(), null, DataProtectionScope.CurrentUser);
        var target = PathFor(key);
        var temporary = target + ".tmp";
        await File.WriteAllBytesAsync(temporary, protectedBytes, cancellationToken).ConfigureAwait(false);
        File.Move(temporary, target, overwrite: true);
    }

    /// <summary>
    /// A key that was never saved, or was deleted, reads as an empty secret.
    /// </summary>
    public async Task<byte[]> ReadAsync(string key, CancellationToken cancellationToken = default)
    {
        var path = PathFor(key);
        if (!File.Exists(path)) return [];
        var protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        return ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        File.Delete(PathFor(key));
        return Task.CompletedTask;
    }

    // Keys may hold characters a file name cannot, so the file is named after the key's hash.
    private string PathFor(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        return Path.Combine(_directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".bin");
    }
}
