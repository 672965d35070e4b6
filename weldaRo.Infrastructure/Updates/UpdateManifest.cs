/*
 * Fetches a JSON update manifest, rebuilds its fields into a fixed JSON shape and checks the
 * signature against a PEM public key. It returns the manifest only when its version is newer than
 * the running one. DownloadAsync streams the package from a checked manifest to disk and verifies
 * its SHA-256, deleting the file on mismatch. LaunchUpdater then starts a separate updater
 * process, so the intended order is CheckAsync, DownloadAsync, LaunchUpdater.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using weldaRo.Security;

namespace weldaRo.Infrastructure.Updates;

/// <summary>
/// Sha256 is compared with the hash of the downloaded file, and Signature keeps the base64 text as
/// read from the manifest.
/// </summary>
public sealed record UpdateManifest(
    string Version,
    string PackageUrl,
    string Sha256,
    string Signature,
    string? MinimumVersion = null,
    string Channel = "stable");

public sealed class UpdateClient
{
    private readonly HttpClient _httpClient;

    public UpdateClient(HttpClient httpClient) => _httpClient = httpClient;

    public async Task<UpdateManifest?> CheckAsync(Uri manifestUri, Version currentVersion, string publicKeyPem, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(manifestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(bytes);
        var root = document.RootElement;
        if (!root.TryGetProperty("signature", out var signatureElement)) throw new InvalidDataException("Update manifest signature is missing.");
        var signatureText = signatureElement.GetString();
        // Malformed base64 makes FromBase64String throw a FormatException before any other field
        // is read.
        var signature = Convert.FromBase64String(signatureText ?? string.Empty);
        // GetProperty throws KeyNotFoundException when version, packageUrl or sha256 is absent.
        var version = root.GetProperty("version").GetString();
        var packageUrl = root.GetProperty("packageUrl").GetString();
        var sha256 = root.GetProperty("sha256").GetString();
        var minimumVersion = root.TryGetProperty("minimumVersion", out var minimum) ? minimum.GetString() : null;
        var channelName = root.TryGetProperty("channel", out var channel) ? channel.GetString() : "stable";
        // The signed bytes come from the parsed values in the fixed order version, packageUrl,
        // sha256, minimumVersion, channel, so key order and whitespace in the served JSON do not
        // affect the check. An absent minimumVersion is serialized as null, and an absent channel
        // as "stable".
        var canonical = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version,
            packageUrl,
            sha256,
            minimumVersion,
            channel = channelName
        });
        if (!UpdateVerifier.VerifyManifest(canonical, signature, publicKeyPem))
            throw new CryptographicException("Update manifest signature validation failed.");
        var manifest = new UpdateManifest(version!, packageUrl!, sha256!, signatureText!, minimumVersion, channelName!);
        // For example, manifest 2.1.0 with current 2.0.5 returns the manifest, while 2.0.5 or an
        // unparsable version returns null.
        return Version.TryParse(manifest.Version, out var parsed) && parsed > currentVersion ? manifest : null;
    }

    public async Task<string> DownloadAsync(UpdateManifest manifest, string directory, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(directory);
        // For version 2.1.0 the file is weldaRo-2.1.0.zip, and FileMode.Create overwrites an
        // earlier file of that name.
        var target = Path.Combine(directory, $"weldaRo-{manifest.Version}.zip");
        using var response = await _httpClient.GetAsync(manifest.PackageUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
            await source.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        // Both streams are disposed before this point, so the file is fully written and closed
        // when it is hashed.
        if (!await UpdateVerifier.VerifySha256Async(target, manifest.Sha256, cancellationToken).ConfigureAwait(false))
        {
            File.Delete(target);
            throw new CryptographicException("Downloaded update hash validation failed.");
        }
        return target;
    }

    public static void LaunchUpdater(string updaterPath, string packagePath, string targetDirectory)
    {
        // The updater receives the package path, the target directory and this process's id as
        // separate arguments.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(updaterPath)
        {
            UseShellExecute = true,
            ArgumentList = { "--package", packagePath, "--target", targetDirectory, "--pid", Environment.ProcessId.ToString() }
        });
    }
}
