/*
 * Runs TmdbMetadataResolver against the shared local provider server under a "3/" base path,
 * switching the TMDB_API_KEY environment variable between a valid key, a rejected key and none.
 * The expectations fix that enrichment only fills fields treated as missing and hands back the
 * same instance when there is nothing to add. They also fix that discovery returns an empty list,
 * rather than throwing, when the key is rejected or absent.
 */
using weldaRo.Core.Domain;
using weldaRo.Protocols.Tmdb;

namespace weldaRo.Tests.Protocols;

/// <summary>
/// Both tests set the process-wide TMDB_API_KEY, so they stay in one class and never run at once.
/// </summary>
[Collection(ProviderServerCollection.Name)]
public sealed class TmdbMetadataResolverTests(ProviderServerFixture server)
{
    private TmdbMetadataResolver Resolver() => new(new HttpClient { BaseAddress = new Uri(server.BaseUri, "3/") });

    [Fact]
    public async Task EnrichmentFillsGapsOnlyAndDiscoveryListsTrendingShelves()
    {
        Environment.SetEnvironmentVariable("TMDB_API_KEY", "stand-in-key");
        try
        {
            var resolver = Resolver();
            // The summary "N/A" counts as missing and is replaced, while the existing rating of
            // 7.2 is kept.
            var movie = new MediaItem("5001", "The Long Road (2019)", MediaKind.Movie, "10", Summary: "N/A", Year: 2019, Rating: 7.2);
            var enriched = await resolver.EnrichAsync(movie);
            Assert.Equal("Two drivers cross a continent against the clock.", enriched.Summary);
            Assert.Equal(7.2, enriched.Rating);
            Assert.Equal("https://image.tmdb.org/t/p/w500/long-road.jpg", enriched.ArtworkUri?.AbsoluteUri);

            var complete = new MediaItem("5002", "Amélie en Ville", MediaKind.Movie, "11", Summary: "A waitress rearranges a city.", Year: 2021, Rating: 6.8,
                ArtworkUri: new Uri("http://tv.example/posters/5002.jpg"));
            // With summary, rating and artwork all present, the resolver must return this very
            // record, as Assert.Same checks, not an equal copy.
            Assert.Same(complete, await resolver.EnrichAsync(complete));
            var unknown = new MediaItem("5003", "Night Shift", MediaKind.Movie, "10");
            Assert.Same(unknown, await resolver.EnrichAsync(unknown));

            var shelves = await resolver.DiscoverCinemaAsync();
            Assert.Equal([(MediaKind.Movie, "The Long Road"), (MediaKind.Series, "Harbour Lights")],
                shelves.SelectMany(shelf => shelf.Titles.Select(title => (shelf.Kind, title.Title))));
            Assert.True(Uri.IsWellFormedUriString(shelves[1].Titles[0].Metadata.BackdropUrl, UriKind.Absolute));

            // The same resolver now meets a rejected key, so the key is read per call rather than
            // at construction. Enrichment surfaces an HttpRequestException, while discovery
            // returns no shelves.
            Environment.SetEnvironmentVariable("TMDB_API_KEY", "wrong-key");
            await Assert.ThrowsAsync<HttpRequestException>(() => resolver.EnrichAsync(unknown));
            Assert.Empty(await resolver.DiscoverCinemaAsync());
        }
        finally
        {
            // Cleared in finally so a failed assertion cannot leave the key set for other tests in
            // the process.
            Environment.SetEnvironmentVariable("TMDB_API_KEY", null);
        }
    }

    [Fact]
    public async Task WithoutAKeyNothingIsAskedOrChanged()
    {
        Environment.SetEnvironmentVariable("TMDB_API_KEY", null);
        // Port 9 refuses connections, so any request would fail the test.
        var resolver = new TmdbMetadataResolver(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/3/") });
        var movie = new MediaItem("5001", "The Long Road", MediaKind.Movie, "10");

        Assert.False(TmdbMetadataResolver.IsConfigured);
        Assert.Same(movie, await resolver.EnrichAsync(movie));
        Assert.Empty(await resolver.DiscoverCinemaAsync());
        // Outer spaces and letter case do not matter: " n/a " counts as missing just as "N/A" did
        // in the enrichment test.
        Assert.True(TmdbMetadataResolver.IsMissing(" n/a ") && !TmdbMetadataResolver.IsMissing("A plot."));
    }
}
