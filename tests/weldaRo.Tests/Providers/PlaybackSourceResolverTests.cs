/*
 * Checks how PlaybackSourceResolver finds a stream for each provider kind. Xtream paths are built
 * from the section, the login and the id with a container extension, Stalker links are minted per
 * play and can be renewed, and M3U entries play their own StreamUri. The resume position in the
 * temporary catalogue store decides which episode a series resolves to. Each test builds its own
 * ProviderServices, so saved profiles and resume positions do not carry over between tests.
 */
using weldaRo.Core.Domain;
using weldaRo.Core.Playback;

namespace weldaRo.Tests.Providers;

[Collection(ProviderServerCollection.Name)]
public sealed class PlaybackSourceResolverTests(ProviderServerFixture server)
{
    private static readonly MediaItem Channel = new("101", "World News", MediaKind.Live, "1");
    private static readonly MediaItem Movie = new("5002", "Amélie en Ville", MediaKind.Movie, "11");
    private static readonly MediaItem Series = new("7001", "Harbour Lights", MediaKind.Series, "20");

    [Fact]
    public async Task XtreamStreamsAreAddressedByFolderAccountAndId()
    {
        using var services = new ProviderServices(server);
        var resolver = services.Resolver;
        // Only the path is compared, because the host and port come from the free port the server
        // was given.
        string? PathOf(PlaybackSource? source) => source?.Uri.AbsolutePath;

        Assert.Equal("/live/demo/secret/101.ts", PathOf(await resolver.ResolveAsync(services.Xtream, Channel)));
        // A movie listed without its container asks the panel's movie details.
        Assert.Equal("/movie/demo/secret/5002.mkv", PathOf(await resolver.ResolveAsync(services.Xtream, Movie)));
        // With no resume entry saved, the series resolves to episode 70011, and the description
        // joins the series and episode names.
        var series = await resolver.ResolveAsync(services.Xtream, Series);
        Assert.Equal(("/series/demo/secret/70011.mkv", "Harbour Lights - Arrival"), (PathOf(series), series?.Description));
        // After 70021 is saved as the last episode, the next resolve picks it, with that episode's
        // mp4 container.
        await services.Resume.SetLastEpisodeAsync(services.Xtream.Id, "7001", "70021");
        Assert.Equal("/series/demo/secret/70021.mp4", PathOf(await resolver.ResolveAsync(services.Xtream, Series)));
    }

    [Fact]
    public async Task SeriesDetailsAndTheStreamLimitComeFromTheProvider()
    {
        using var services = new ProviderServices(server);
        var details = await services.Resolver.GetSeriesDetailsAsync(services.Xtream, Series);

        // Each tuple is a season's number, name and episode count. Every episode carries the
        // series id as its CategoryId.
        Assert.Equal([(1, "Season 1", 2), (2, "Season 2", 1)], details!.Seasons.Select(season => (season.Number, season.Name, season.Episodes.Count)));
        Assert.All(details.Seasons.SelectMany(season => season.Episodes), episode => Assert.Equal((MediaKind.Episode, "7001"), (episode.Kind, episode.CategoryId)));
        Assert.Equal(("70012", "Low Tide", 2, "mkv"), details.Seasons[0].Episodes[1] is var episode ? (episode.Id, episode.Name, episode.Number, episode.ContainerExtension) : default);

        // The Xtream account reports a limit of 2 streams, while a portal profile yields null,
        // meaning no limit is known.
        Assert.Equal(2, await services.Resolver.GetConcurrentStreamLimitAsync(services.Xtream));
        Assert.Null(await services.Resolver.GetConcurrentStreamLimitAsync(services.Stalker));
    }

    [Fact]
    public async Task PortalMintsALinkForEachPlayAndRefusesAnUnboundMac()
    {
        using var services = new ProviderServices(server);
        var resolver = services.Resolver;

        var first = await resolver.ResolveAsync(services.Stalker, Channel);
        var second = await resolver.ResolveAsync(services.Stalker, Channel);
        Assert.Equal("/live/demo/secret/101.ts", first?.Uri.AbsolutePath);
        // Two plays of the same channel must give different URIs, since the portal issues a fresh
        // link for each request.
        Assert.NotEqual(first!.Uri, second!.Uri);
        // The renewal mints yet another link for the same channel.
        var renewed = await StreamHeaderRegistry.RenewalFor(first.Uri)!(CancellationToken.None);
        Assert.Equal(first.Uri.AbsolutePath, renewed?.AbsolutePath);
        Assert.NotEqual(first.Uri, renewed);

        Assert.Equal("/movie/demo/secret/5002.mkv", (await resolver.ResolveAsync(services.Stalker, Movie))?.Uri.AbsolutePath);
        // The portal's resume value joins an id and an episode number with a colon. Here
        // "700101:2" resolves to stream 70012.
        await services.Resume.SetLastEpisodeAsync(services.Stalker.Id, "7001", "700101:2");
        Assert.Equal("/series/demo/secret/70012.mkv", (await resolver.ResolveAsync(services.Stalker, Series))?.Uri.AbsolutePath);
        // The Unbound profile's MAC is not accepted by the portal, so resolving yields null rather
        // than throwing.
        Assert.Null(await resolver.ResolveAsync(services.Unbound, Channel));
    }

    [Fact]
    public async Task PlaylistEntriesPlayTheirOwnStream()
    {
        using var services = new ProviderServices(server);
        var m3u = new ProviderProfile(Guid.NewGuid(), "M3U", ProviderKind.M3U, new Uri(server.BaseUri, "get.php"));
        var stream = new Uri("http://tv.example/news.m3u8");

        Assert.Equal(stream, (await services.Resolver.ResolveAsync(m3u, Channel with { StreamUri = stream }))?.Uri);
        // Without a StreamUri, an M3U entry has nothing to play and resolves to null. M3U profiles
        // have no series details either.
        Assert.Null(await services.Resolver.ResolveAsync(m3u, Channel));
        Assert.Null(await services.Resolver.GetSeriesDetailsAsync(m3u, Series));
    }
}
