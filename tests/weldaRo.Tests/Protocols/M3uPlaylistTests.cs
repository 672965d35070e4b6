/*
 * Tests M3uProviderClient and M3uParser. It covers testing and loading a playlist from a local
 * file and from a provider URL, the messages for empty, missing and refused playlists, and the
 * order in which Classify picks a media kind. TestAsync reports problems in its result, while
 * LoadCatalogAsync throws on an HTTP error.
 */
using weldaRo.Core.Domain;
using weldaRo.Protocols.M3u;

namespace weldaRo.Tests.Protocols;

[Collection(ProviderServerCollection.Name)]
public sealed class M3uPlaylistTests(ProviderServerFixture server)
{
    /// <summary>
    /// Built per test instance on a fixture client and a new parser.
    /// </summary>
    private readonly M3uProviderClient _client = new(server.CreateClient(), new M3uParser());

    private static ProviderProfile Profile(Uri endpoint) => new(Guid.NewGuid(), "Playlist", ProviderKind.M3U, endpoint);

    [Fact]
    public async Task LocalFileIsTestedAndLoadedWithTvgIdLogoAndNumber()
    {
        var file = Path.GetTempFileName();
        try
        {
            // Five entries: one live channel with tvg-id, channel number and logo, one film ending
            // in .mkv, and three names with season and episode numbers, one of them in the News
            // group.
            await File.WriteAllTextAsync(file, """
                #EXTM3U
                #EXTINF:-1 tvg-id="news.example" tvg-chno="7" tvg-logo="http://img.example/news.png" group-title="News",News, Live
                http://tv.example/news.ts
                #EXTINF:-1 group-title="Films",The Film
                http://tv.example/film.mkv
                #EXTINF:-1 group-title="Shows",A Show S01E02
                http://tv.example/show.mp4
                #EXTINF:-1 group-title="News",Newsroom S01E01
                http://tv.example/newsroom.mp4
                #EXTINF:-1 group-title="Shows",A Show S01E03
                http://tv.example/show3.mp4
                """);
            var profile = Profile(new Uri(file));

            var test = await _client.TestAsync(profile, new ProviderCredentials());
            Assert.True(test.IsSuccess);
            // The summary counts 1 live, 1 movie and 3 series, so Newsroom S01E01 counts as a
            // series although its group is News.
            Assert.Equal("5 entries · 1 live · 1 movies · 3 series.", test.Message);

            var catalog = await _client.LoadCatalogAsync(profile, new ProviderCredentials());
            var news = Assert.Single(catalog.Items, item => item.Kind == MediaKind.Live);
            // The name keeps its own comma, and tvg-chno becomes the number 7.
            Assert.Equal(("News, Live", "news.example", 7, "http://img.example/news.png"), (news.Name, news.EpgChannelId, news.Number, news.ArtworkUri?.AbsoluteUri));
            // One category per group and kind, numbered in playlist order.
            Assert.Equal([("News", MediaKind.Live, 0), ("Films", MediaKind.Movie, 1), ("Shows", MediaKind.Series, 2), ("News", MediaKind.Series, 3)],
                catalog.Categories.Select(category => (category.Name, category.Kind, category.SortOrder)));
            // The container extension is taken from the stream URL's file name.
            Assert.Equal("mkv", catalog.Items.Single(item => item.Kind == MediaKind.Movie).ContainerExtension);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task EmptyOrMissingFileGivesItsMessage()
    {
        var file = Path.GetTempFileName();
        try
        {
            // GetTempFileName leaves an empty file, which has its own message; a file with only
            // comment lines is not a success either.
            Assert.Equal("That playlist file is empty.", (await _client.TestAsync(Profile(new Uri(file)), new ProviderCredentials())).Message);
            await File.WriteAllTextAsync(file, "#EXTM3U\n# nothing playable\n");
            Assert.False((await _client.TestAsync(Profile(new Uri(file)), new ProviderCredentials())).IsSuccess);
        }
        finally
        {
            File.Delete(file);
        }

        // The file is deleted by now, so the missing-file message is checked.
        Assert.StartsWith("No playlist file at", (await _client.TestAsync(Profile(new Uri(file)), new ProviderCredentials())).Message);
    }

    [Fact]
    public async Task ProviderPlaylistUrlIsTestedAndLoaded()
    {
        var profile = Profile(new Uri(server.BaseUri, "get.php?type=m3u_plus"));
        var credentials = new ProviderCredentials("demo", "secret");

        Assert.True((await _client.TestAsync(profile, credentials)).IsSuccess);
        var catalog = await _client.LoadCatalogAsync(profile, credentials);
        // The fixture playlist holds 4 live, 3 movie and 3 series entries.
        Assert.Equal((4, 3, 3), (
            catalog.Items.Count(item => item.Kind == MediaKind.Live),
            catalog.Items.Count(item => item.Kind == MediaKind.Movie),
            catalog.Items.Count(item => item.Kind == MediaKind.Series)));
        var news = catalog.Items.Single(item => item.Name == "World News");
        Assert.Equal("worldnews.example", news.EpgChannelId);
        // The stream address is built from the provider's live path with the given credentials.
        Assert.EndsWith("/live/demo/secret/101.ts", news.StreamUri!.AbsoluteUri);
    }

    [Fact]
    public async Task BadPlaylistUrlGivesItsMessage()
    {
        // A wrong password comes back as a failure quoting HTTP 401, and a missing playlist quotes
        // 404.
        var refused = await _client.TestAsync(Profile(new Uri(server.BaseUri, "get.php?type=m3u_plus")), new ProviderCredentials("demo", "wrong"));
        Assert.Equal((false, "Playlist returned HTTP 401."), (refused.IsSuccess, refused.Message));
        var missing = Profile(new Uri(server.BaseUri, "no-such-playlist.m3u"));
        Assert.Equal("Playlist returned HTTP 404.", (await _client.TestAsync(missing, new ProviderCredentials())).Message);
        // Loading the missing playlist throws instead of returning a message.
        await Assert.ThrowsAsync<HttpRequestException>(() => _client.LoadCatalogAsync(missing, new ProviderCredentials()));
    }

    [Fact]
    public void ClassifyReadsThePathThenTheNameThenTheGroupThenTheExtension()
    {
        // A /series/ path wins over the group "Movies", and a /movie/ path decides when there is
        // no group.
        Assert.Equal(MediaKind.Series, M3uParser.Classify("Movies", "Anything", new Uri("http://tv.example/series/u/p/1.mkv")));
        Assert.Equal(MediaKind.Movie, M3uParser.Classify(null, "Anything", new Uri("http://tv.example/movie/u/p/1.mp4")));
        // A name with S02E10 wins over the group "Movies". The groups "TV Series" and "VOD |
        // Action" decide when path and name say nothing.
        Assert.Equal(MediaKind.Series, M3uParser.Classify("Movies", "Show S02E10", new Uri("http://tv.example/1.mkv")));
        Assert.Equal(MediaKind.Series, M3uParser.Classify("TV Series", "Show", new Uri("http://tv.example/1")));
        Assert.Equal(MediaKind.Movie, M3uParser.Classify("VOD | Action", "Film", new Uri("http://tv.example/1")));
        // With no group and a plain name, the .avi extension makes it a movie.
        Assert.Equal(MediaKind.Movie, M3uParser.Classify(null, "Film", new Uri("http://tv.example/film.avi")));
        // A /live/ path with .m3u8 is live even in a group named Sports.
        Assert.Equal(MediaKind.Live, M3uParser.Classify("Sports", "Goal TV", new Uri("http://tv.example/live/1.m3u8")));
    }
}
