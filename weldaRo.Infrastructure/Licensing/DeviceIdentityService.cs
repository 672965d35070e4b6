using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;

namespace weldaRo.Infrastructure.Licensing;

/// <summary>
/// Keeps this installation's identity in device.json under %LOCALAPPDATA%\weldaRo: an installation
/// id, the hardware addresses the portal knows the device by, and the device code the portal
/// issued, if any.
/// </summary>
public sealed class DeviceIdentityService : IDeviceIdentityService
{
    private const string DerivedSource = "derived";
    private const string ServerSource = "server";

    // Digits and capitals without 0/O and 1/I, so a code read off the screen is typed back
    // unambiguously; 32 symbols map one byte to one symbol without bias.
    private const string CodeAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const int CodeLength = 6;

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _path;
    private StoredIdentity? _stored;

    public DeviceIdentityService(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "weldaRo", "device.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    public async Task<DeviceIdentity> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stored = await LoadAsync(cancellationToken).ConfigureAwait(false);
            return stored.ServerDeviceCode is { } serverCode
                ? new DeviceIdentity(stored.InstallationId, serverCode, ServerSource, stored.Aliases)
                : new DeviceIdentity(stored.InstallationId, DeriveCode(stored.InstallationId), DerivedSource, stored.Aliases);
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task StoreServerDeviceCodeAsync(string deviceCode, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceCode);
        return UpdateAsync(stored => stored with { ServerDeviceCode = deviceCode.Trim() }, cancellationToken);
    }

    public Task ResetToDerivedDeviceCodeAsync(CancellationToken cancellationToken = default) =>
        UpdateAsync(stored => stored with { ServerDeviceCode = null }, cancellationToken);

    private async Task UpdateAsync(Func<StoredIdentity, StoredIdentity> change, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var updated = change(await LoadAsync(cancellationToken).ConfigureAwait(false));
            await SaveAsync(updated, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<StoredIdentity> LoadAsync(CancellationToken cancellationToken)
    {
        if (_stored is not null) return _stored;
        if (File.Exists(_path))
        {
            await using var stream = File.OpenRead(_path);
            _stored = await JsonSerializer.DeserializeAsync<StoredIdentity>(stream, Options, cancellationToken).ConfigureAwait(false);
        }

        if (_stored is null)
        {
            // The addresses are taken once and kept, so the identity the portal knows survives an
            // adapter being added, removed or listed in another order.
            var installationId = Guid.NewGuid().ToString("N");
            await SaveAsync(new StoredIdentity(installationId, ReadAliases(installationId), null), cancellationToken).ConfigureAwait(false);
        }

        return _stored!;
    }

    private async Task SaveAsync(StoredIdentity stored, CancellationToken cancellationToken)
    {
        var temporary = _path + ".tmp";
        await using (var stream = File.Create(temporary))
            await JsonSerializer.SerializeAsync(stream, stored, Options, cancellationToken).ConfigureAwait(false);
        File.Move(temporary, _path, overwrite: true);
        _stored = stored;
    }

    private static IReadOnlyList<string> ReadAliases(string installationId)
    {
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .OrderBy(adapter => adapter.OperationalStatus == OperationalStatus.Up ? 0 : 1)
            .Select(adapter => adapter.GetPhysicalAddress().GetAddressBytes())
            .Where(bytes => bytes.Length == 6 && bytes.Any(part => part != 0))
            .Select(FormatMac)
            .Distinct()
            .ToList();
        if (addresses.Count > 0) return addresses;

        // Without a readable adapter the address comes from the installation id, marked locally
        // administered and unicast as such addresses must be.
        var derived = SHA256.HashData(Encoding.UTF8.GetBytes(installationId)).AsSpan(0, 6).ToArray();
        derived[0] = (byte)((derived[0] | 0x02) & 0xFE);
        return [FormatMac(derived)];
    }

    private static string FormatMac(byte[] bytes) => string.Join(':', bytes.Select(part => part.ToString("x2")));

    private static string DeriveCode(string installationId)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(installationId));
        return string.Concat(hash.Take(CodeLength).Select(part => CodeAlphabet[part % CodeAlphabet.Length]));
    }

    private sealed record StoredIdentity(string InstallationId, IReadOnlyList<string> Aliases, string? ServerDeviceCode);
}
