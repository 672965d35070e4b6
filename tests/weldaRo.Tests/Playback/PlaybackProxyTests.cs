/*
 * Tests PcPlaybackProxy, which turns provider stream addresses into addresses the player fetches.
 * Covered are the loopback relay for live and on-demand streams, range requests, redirects, link
 * renewal, per-host headers from StreamHeaderRegistry, the M3U HTTPS compatibility switch and the
 * synthetic TS playlist mode. CreateProxyAsync saves an active profile with credentials and a user
 * agent into a SQLite file named per kind, and the settings into a matching JSON file, then builds
 * the proxy on them. ReadAsync reads a fixed number of bytes, since live streams don't end, and
 * returns the agent the fixture echoes back.
 */
using System.Net;
using System.Net.Http.Headers;
using weldaRo.Core.Domain;
using weldaRo.Core.Playback;
using weldaRo.Infrastructure.Playback;
using weldaRo.Infrastructure.Settings;
using weldaRo.Infrastructure.Storage;
using weldaRo.Stubs.CredentialVault;

namespace weldaRo.Tests.Playback;

[Collection(ProviderServerCollection.Name)]
public sealed class PlaybackProxyTests(ProviderServerFixture server) : IDisposable
{
    /// <summary>
    /// The agent set on every profile here; the fixture's echoed header is compared with it.
    /// </summary>
    private const string Agent = "weldaRo-test/1.0";
    private readonly string _folder = Directory.CreateTempSubdirectory("weldaRo-proxy-").FullName;
    /// <summary>
    /// The player doesn't follow redirects either, so a byte match on the redirect link can only
    /// come from the relay.
    /// </summary>
    private readonly HttpClient _player = new(new SocketsHttpHandler { AllowAutoRedirect = false });

    [Fact]
    public async Task LiveAndVodPlayThroughTheLoopbackRelayByteForByte()
    {
        await using var proxy = await CreateProxyAsync(ProviderKind.Xtream, new AppSettings());
        // The first 64 KiB from the loopback address must match a direct read, and the provider
        // must have seen the profile's agent.
        var live = await proxy.CreatePlaybackUriAsync(Stream("live/demo/secret/101.ts"), true);
        Assert.True(live.IsLoopback);
        var (liveBytes, liveAgent) = await ReadAsync(live, 64 * 1024);
        Assert.Equal((await ReadAsync(Stream("live/demo/secret/101.ts"), 64 * 1024)).Bytes, liveBytes);
        Assert.Equal(Agent, liveAgent);

        // The link bounces to the file; the relay follows it because its handler does not.
        var movie = await proxy.CreatePlaybackUriAsync(Stream("redirect/movie/demo/secret/5001.mp4"), false);
        var direct = await _player.GetByteArrayAsync(Stream("movie/demo/secret/5001.mp4"));
        Assert.Equal(direct, await _player.GetByteArrayAsync(movie));
        // Range 1000-1999 is inclusive, so the 206 reply holds 1000 bytes, matching
        // direct[1000..2000] whose end is exclusive.
        using var seek = new HttpRequestMessage(HttpMethod.Get, movie) { Headers = { Range = new RangeHeaderValue(1000, 1999) } };
        using var partial = await _player.SendAsync(seek);
        Assert.Equal(HttpStatusCode.PartialContent, partial.StatusCode);
        Assert.Equal(direct[1000..2000], await partial.Content.ReadAsByteArrayAsync());

        // A local file address comes back unchanged, with no relay.
        var file = new Uri(Path.Combine(_folder, "film.mp4"));
        Assert.Equal(file, await proxy.CreatePlaybackUriAsync(file, false));
    }

    [Fact]
    public async Task ExpiredLinksRenewAndHostHeadersApply()
    {
        await using var proxy = await CreateProxyAsync(ProviderKind.Xtream, new AppSettings());
        var expired = Stream("live/demo/expired/102.ts");
        // The renewal hands back the working link for the expired one, and the host header sets a
        // different agent, which must reach the provider.
        StreamHeaderRegistry.SetRenewal(expired, _ => Task.FromResult<Uri?>(Stream("live/demo/secret/102.ts")));
        StreamHeaderRegistry.Set(expired.Host, new Dictionary<string, string> { ["User-Agent"] = "PlaylistAgent/2" });
        try
        {
            var (bytes, agent) = await ReadAsync(await proxy.CreatePlaybackUriAsync(expired, true), 4096);
            Assert.Equal((await ReadAsync(Stream("live/demo/secret/102.ts"), 4096)).Bytes, bytes);
            Assert.Equal("PlaylistAgent/2", agent);
        }
        finally
        {
            // The registry is static, so it is cleared even on failure to keep its entries out of
            // other tests.
            StreamHeaderRegistry.Clear();
        }

        // A wrong-password link with no renewal reaches the player as 401 from the relay address.
        using var refused = await _player.GetAsync(await proxy.CreatePlaybackUriAsync(Stream("live/demo/wrong/102.ts"), true));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task HttpsCompatibilityArmsOnlyForM3uProviders()
    {
        var settings = new AppSettings(M3uHttpsCompatibility: true);
        // A new compatibility object per kind. With the setting on, only the M3U profile enables
        // it once an address is created.
        foreach (var (kind, armed) in new[] { (ProviderKind.M3U, true), (ProviderKind.Xtream, false) })
        {
            var compatibility = new M3uHttpsCompatibility();
            await using var proxy = await CreateProxyAsync(kind, settings, compatibility);
            await proxy.CreatePlaybackUriAsync(Stream("live/demo/secret/101.ts"), true);
            Assert.Equal(armed, compatibility.IsEnabled);
        }
    }

    [Fact]
    public async Task SyntheticTsServesTheLiveStreamAsALocalPlaylist()
    {
        // SyntheticTs with one-second segments makes the proxy return a playlist instead of the
        // raw stream.
        await using var proxy = await CreateProxyAsync(ProviderKind.Xtream, new AppSettings(LiveStreamFormat: LiveStreamFormat.SyntheticTs, SyntheticTsSeconds: 1));
        var playlistUri = await proxy.CreatePlaybackUriAsync(Stream("live/demo/secret/201.ts"), true);
        var playlist = await _player.GetStringAsync(playlistUri);
        Assert.StartsWith("#EXTM3U", playlist);
        // The first segment line is resolved against the playlist address.
        var first = playlist.Split('\n').First(line => line.EndsWith(".ts"));
        var segment = await _player.GetByteArrayAsync(new Uri(playlistUri, first));
        // MPEG-TS packets are 188 bytes, so the segment must hold whole packets and match the same
        // count of bytes read from the stream's start.
        Assert.True(segment.Length > 0 && segment.Length % 188 == 0);
        Assert.Equal((await ReadAsync(Stream("live/demo/secret/201.ts"), segment.Length)).Bytes, segment);
    }

    private Uri Stream(string path) => new(server.BaseUri, path);

    private async Task<PcPlaybackProxy> CreateProxyAsync(ProviderKind kind, AppSettings settings, M3uHttpsCompatibility? compatibility = null)
    {
        // Database and settings files are named per kind, so the two proxies in the compatibility
        // loop use separate files.
        var store = new SqliteStore(new MemoryCredentialVault(), Path.Combine(_folder, kind + ".db"));
        var profile = new ProviderProfile(Guid.NewGuid(), "Stand-in", kind, server.BaseUri, UserAgent: Agent);
        await store.SaveAsync(profile, new ProviderCredentials("demo", "secret"));
        await store.SetActiveAsync(profile.Id);
        var settingsStore = new JsonSettingsStore(Path.Combine(_folder, kind + ".json"));
        await settingsStore.SaveAsync(settings);
        return new PcPlaybackProxy(new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }), new LiveDebugService(), settingsStore, store,
            compatibility ?? new M3uHttpsCompatibility());
    }

    /// <summary>Reads the first bytes of a stream, live ones being endless, and the agent the server saw.</summary>
    private async Task<(byte[] Bytes, string? Agent)> ReadAsync(Uri uri, int count)
    {
        using var response = await _player.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync();
        var bytes = new byte[count];
        await body.ReadExactlyAsync(bytes);
        // The header is absent when the fixture didn't echo one, giving null.
        return (bytes, response.Headers.TryGetValues("X-Request-User-Agent", out var agents) ? agents.Single() : null);
    }

    public void Dispose()
    {
        // The player goes first, so nothing holds the folder's files when it is deleted.
        _player.Dispose();
        Directory.Delete(_folder, true);
    }
}
