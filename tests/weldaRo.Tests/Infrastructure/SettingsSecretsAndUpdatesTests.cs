using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using weldaRo.Core.Domain;
using weldaRo.Infrastructure.Playback;
using weldaRo.Infrastructure.Settings;
using weldaRo.Infrastructure.Updates;
using weldaRo.Security;

namespace weldaRo.Tests.Infrastructure;

public sealed class SettingsSecretsAndUpdatesTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("weldaRo-settings-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task SettingsAreSavedAndLoadedBack()
    {
        var store = new JsonSettingsStore(Path.Combine(_directory, "settings.json"));
        Assert.Equal(new AppSettings(), await store.LoadAsync());
        var changed = new AppSettings() with { Theme = "Cinema", M3uSource = M3uSource.LiveCache, ReconnectAttempts = 7, ParentalPinHash = "h" };
        await store.SaveAsync(changed);
        Assert.Equal(changed, await new JsonSettingsStore(Path.Combine(_directory, "settings.json")).LoadAsync());

        // An external player without a path falls back to the recommended engine.
        await store.SaveAsync(changed with { MediaPlayer = MediaPlayerKind.External, ExternalPlayerPath = "" });
        Assert.Equal(MediaPlayerKind.LibMpv, (await store.LoadAsync()).MediaPlayer);
    }

    [Fact]
    public void CredentialsAreRedactedFromTheDebugLogAndStartupText()
    {
        var log = new LiveDebugService { IsEnabled = true };
        log.Write(LiveDebugLevel.Info, "PROXY", "OPEN", "Authorization: Bearer abc.DEF-123 accepted; Cookie: mac=00:1A:79:12:34:56; stb_lang=en",
            new Uri("http://host.example/live/alice/s3cret/42.ts?token=T0K3N&x=1"));
        var entry = log.Snapshot().Last();
        Assert.Equal("http://host.example/live/[USER]/[PASSWORD]/42.ts?token=[REDACTED]&x=1", entry.Url);
        Assert.Equal("Authorization: Bearer [REDACTED] accepted; Cookie: mac=[REDACTED]; stb_lang=en", entry.Message);
        log.Write(LiveDebugLevel.Info, "M3U", "LOAD", "Reading http://bob:pw@tv.example/list.m3u", new Uri("http://bob:p%40ss@tv.example/list.m3u"));
        entry = log.Snapshot().Last();
        Assert.Equal(("Reading http://[REDACTED]@tv.example/list.m3u", "http://[REDACTED]@tv.example/list.m3u"), (entry.Message, entry.Url));

        var text = SecretRedactor.Redact("GET /get.php?username=alice&password=p%40ss&type=m3u failed; body {\"token\": \"xyz\", \"name\": \"News\"} api_key=k1");
        Assert.Equal("GET /get.php?username=[REDACTED]&password=[REDACTED]&type=m3u failed; body {\"token\": \"[REDACTED]\", \"name\": \"News\"} api_key=[REDACTED]", text);
    }

    [Fact]
    public async Task SignedManifestIsAcceptedAlteredOneAndWrongPackageAreRefused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var package = Encoding.UTF8.GetBytes("weldaRo update package");
        var hash = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();
        string Manifest(string version, string sha256, string? signedVersion = null)
        {
            // The signer signs the same canonical object UpdateClient rebuilds from the fields.
            var canonical = JsonSerializer.SerializeToUtf8Bytes(new { version = signedVersion ?? version, packageUrl = "/package.zip", sha256, minimumVersion = (string?)null, channel = "stable" });
            return JsonSerializer.Serialize(new { version, packageUrl = "/package.zip", sha256, channel = "stable", signature = Convert.ToBase64String(key.SignData(canonical, HashAlgorithmName.SHA256)) });
        }
        var manifests = new Dictionary<string, string>
        {
            ["signed"] = Manifest("2.0.0", hash),
            ["altered"] = Manifest("9.0.0", hash, signedVersion: "2.0.0"),
            ["wronghash"] = Manifest("2.0.1", new string('0', 64)),
        };

        await using var app = WebApplication.CreateSlimBuilder(["--urls", "http://127.0.0.1:0"]).Build();
        app.MapGet("/{name}.json", (string name) => Results.Text(manifests[name], "application/json"));
        app.MapGet("/package.zip", () => Results.Bytes(package, "application/zip"));
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        using var http = new HttpClient { BaseAddress = new Uri(address) };
        var client = new UpdateClient(http);
        var pem = key.ExportSubjectPublicKeyInfoPem();

        var manifest = await client.CheckAsync(new Uri("/signed.json", UriKind.Relative), new Version(1, 5), pem);
        Assert.Equal("2.0.0", manifest!.Version);
        Assert.Null(await client.CheckAsync(new Uri("/signed.json", UriKind.Relative), new Version(2, 0, 0), pem));
        await Assert.ThrowsAsync<CryptographicException>(() => client.CheckAsync(new Uri("/altered.json", UriKind.Relative), new Version(1, 5), pem));

        var downloaded = await client.DownloadAsync(manifest, _directory);
        Assert.Equal(package, await File.ReadAllBytesAsync(downloaded));
        var wrong = await client.CheckAsync(new Uri("/wronghash.json", UriKind.Relative), new Version(1, 5), pem);
        await Assert.ThrowsAsync<CryptographicException>(() => client.DownloadAsync(wrong!, _directory));
        Assert.False(File.Exists(Path.Combine(_directory, "weldaRo-2.0.1.zip")));

        // An RSA key is accepted as well as an ECDSA one.
        using var rsa = RSA.Create(2048);
        var data = Encoding.UTF8.GetBytes("{}");
        Assert.True(UpdateVerifier.VerifyManifest(data, rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), rsa.ExportSubjectPublicKeyInfoPem()));
        Assert.False(UpdateVerifier.VerifyManifest(Encoding.UTF8.GetBytes("{ }"), rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), rsa.ExportSubjectPublicKeyInfoPem()));
    }
}
