using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using weldaRo.Core.Domain;

namespace weldaRo.Protocols.Tmdb;

/// <summary>
/// Fills the gaps in a title's details from TMDB (API v3) and lists the discovery shelves of the
/// home screen. The key comes from the TMDB_API_KEY environment variable, read each time it is
/// needed, so without it the resolver changes nothing and asks nothing.
/// </summary>
public sealed class TmdbMetadataResolver
{
    private const string KeyVariable = "TMDB_API_KEY";
    private static readonly Uri PublicApi = new("https://api.themoviedb.org/3/");
    private const string ImageBase = "https://image.tmdb.org/t/p/";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private static readonly string[] Placeholders = ["n/a", "na", "none", "null", "no description", "no plot", "-", "..."];

    private readonly HttpClient _http;

    public TmdbMetadataResolver(HttpClient httpClient)
    {
        _http = httpClient;
    }

    public static bool IsConfigured => !string.IsNullOrWhiteSpace(ApiKey);

    private static string? ApiKey => Environment.GetEnvironmentVariable(KeyVariable)?.Trim();

    /// <summary>
    /// Providers often send a stand-in text such as "N/A" where they have no plot; those count as
    /// missing so TMDB's overview can take their place.
    /// </summary>
    public static bool IsMissing(string? summary) =>
        string.IsNullOrWhiteSpace(summary) || Placeholders.Contains(summary.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the same instance when there is nothing to fill or TMDB has no matching title, so
    /// callers can tell a change by comparing with the item they passed.
    /// </summary>
    public async Task<MediaItem> EnrichAsync(MediaItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!IsConfigured || item.Kind is not (MediaKind.Movie or MediaKind.Series) ||
            !(IsMissing(item.Summary) || item.ArtworkUri is null || item.BackdropUri is null || item.Year is null || item.Rating is null))
        {
            return item;
        }

        var query = TmdbTitle.Clean(item.Name);
        if (query.Length == 0)
        {
            return item;
        }

        var keys = TmdbTitle.MatchKeys(item.Name).ToHashSet(StringComparer.Ordinal);
        var path = item.Kind == MediaKind.Movie ? "search/movie" : "search/tv";
        var yearParameter = item.Kind == MediaKind.Movie ? "year" : "first_air_date_year";
        var request = $"{path}?query={Uri.EscapeDataString(query)}" +
            (item.Year is { } year ? $"&{yearParameter}={year.ToString(CultureInfo.InvariantCulture)}" : string.Empty);

        var page = await GetAsync(request).ConfigureAwait(false);
        // TMDB ranks by relevance; the first result whose title cleans to one of the item's keys
        // is taken, so a loose search hit never lends its artwork to another title.
        var match = page?.Results.FirstOrDefault(result =>
            TmdbTitle.MatchKeys(result.DisplayTitle).Concat(TmdbTitle.MatchKeys(result.OriginalDisplayTitle)).Any(keys.Contains));
        if (match is null)
        {
            return item;
        }

        var metadata = match.ToMetadata();
        var enriched = item with
        {
            Summary = IsMissing(item.Summary) ? metadata.Overview ?? item.Summary : item.Summary,
            Year = item.Year ?? metadata.Year,
            Rating = item.Rating ?? metadata.Rating,
            ArtworkUri = item.ArtworkUri ?? Absolute(metadata.PosterUrl),
            BackdropUri = item.BackdropUri ?? Absolute(metadata.BackdropUrl)
        };
        return enriched == item ? item : enriched;
    }

    /// <summary>
    /// This week's trending movies and series; discovery is optional, so an unreachable TMDB
    /// gives no shelves rather than an error on the home screen.
    /// </summary>
    public async Task<IReadOnlyList<TmdbDiscoveryShelf>> DiscoverCinemaAsync()
    {
        if (!IsConfigured)
        {
            return [];
        }

        try
        {
            var movies = await GetAsync("trending/movie/week").ConfigureAwait(false);
            var series = await GetAsync("trending/tv/week").ConfigureAwait(false);
            return
            [
                Shelf("trending-movies", "Trending movies", "Popular on TMDB this week", MediaKind.Movie, movies),
                Shelf("trending-series", "Trending series", "Popular on TMDB this week", MediaKind.Series, series)
            ];
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException)
        {
            return [];
        }
    }

    private static TmdbDiscoveryShelf Shelf(string key, string title, string subtitle, MediaKind kind, TmdbPage? page) =>
        new(key, title, subtitle, kind,
            (page?.Results ?? []).Select(result => new TmdbDiscoveryTitle(result.DisplayTitle, result.OriginalDisplayTitle, result.ToMetadata())).ToArray());

    private async Task<TmdbPage?> GetAsync(string pathAndQuery)
    {
        var separator = pathAndQuery.Contains('?') ? '&' : '?';
        var uri = new Uri(_http.BaseAddress ?? PublicApi, $"{pathAndQuery}{separator}api_key={Uri.EscapeDataString(ApiKey ?? string.Empty)}");
        return await _http.GetFromJsonAsync<TmdbPage>(uri, Json).ConfigureAwait(false);
    }

    private static Uri? Absolute(string? value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri : null;

    private sealed record TmdbPage(IReadOnlyList<TmdbResult> Results);

    /// <summary>Movies carry title and release_date, series name and first_air_date.</summary>
    private sealed record TmdbResult(
        string? Title,
        string? Name,
        string? OriginalTitle,
        string? OriginalName,
        string? Overview,
        string? PosterPath,
        string? BackdropPath,
        string? ReleaseDate,
        string? FirstAirDate,
        double? VoteAverage)
    {
        public string DisplayTitle => Title ?? Name ?? string.Empty;

        public string OriginalDisplayTitle => OriginalTitle ?? OriginalName ?? DisplayTitle;

        // A vote average of 0 means nobody has voted yet, not a rating of zero.
        public TmdbMetadata ToMetadata() => new(
            Image("w500", PosterPath),
            Image("w1280", BackdropPath),
            string.IsNullOrWhiteSpace(Overview) ? null : Overview,
            DateOnly.TryParse(ReleaseDate ?? FirstAirDate, CultureInfo.InvariantCulture, out var date) ? date.Year : null,
            VoteAverage is > 0 ? VoteAverage : null);

        private static string? Image(string size, string? path) =>
            string.IsNullOrWhiteSpace(path) ? null : $"{ImageBase}{size}/{path.TrimStart('/')}";
    }
}
