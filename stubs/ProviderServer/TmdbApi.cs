// Stand-in for the TMDB API v3 endpoints TmdbMetadataResolver calls (search and trending), answering
// from the tmdb entries of catalog.json and checking api_key against catalog.tmdb.
using System.Globalization;

namespace weldaRo.Stubs.ProviderServer;

public static class TmdbApi
{
    public static void MapTmdb(this WebApplication app, Catalog catalog)
    {
        app.MapGet("/3/search/{kind}", (string kind, string? api_key, string? query, int? year, int? first_air_date_year) =>
        {
            if (api_key != catalog.Tmdb.ApiKey) return InvalidKey();
            var wanted = kind == "movie" ? year : first_air_date_year;
            var results = Entries(catalog, kind)
                .Where(entry => Contains(entry.Title, query) || Contains(entry.OriginalTitle, query))
                .Where(entry => wanted is null || entry.ReleaseDate?.StartsWith(wanted.Value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal) == true);
            return Page(kind, results);
        });

        app.MapGet("/3/trending/{kind}/{window}", (string kind, string window, string? api_key) =>
        {
            if (api_key != catalog.Tmdb.ApiKey) return InvalidKey();
            return window is "day" or "week" ? Page(kind, Entries(catalog, kind).Where(entry => entry.Trending)) : Results.NotFound();
        });
    }

    private static IEnumerable<TmdbEntry> Entries(Catalog catalog, string kind) => kind switch
    {
        "movie" => catalog.Movies.Select(movie => movie.Tmdb).OfType<TmdbEntry>(),
        "tv" => catalog.Series.Select(series => series.Tmdb).OfType<TmdbEntry>(),
        _ => []
    };

    // TMDB search ignores case and accents, so "amelie" finds "Amélie".
    private static bool Contains(string? title, string? query) =>
        !string.IsNullOrWhiteSpace(query) && title is not null &&
        CultureInfo.InvariantCulture.CompareInfo.IndexOf(title, query.Trim(), CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;

    /// <summary>Movies answer with title and release_date, series with name and first_air_date.</summary>
    private static IResult Page(string kind, IEnumerable<TmdbEntry> entries)
    {
        var results = entries.Select(entry => kind == "movie"
            ? (object)new Dictionary<string, object?>
            {
                ["id"] = entry.Id, ["title"] = entry.Title, ["original_title"] = entry.OriginalTitle ?? entry.Title, ["overview"] = entry.Overview,
                ["poster_path"] = entry.PosterPath, ["backdrop_path"] = entry.BackdropPath, ["release_date"] = entry.ReleaseDate, ["vote_average"] = entry.VoteAverage
            }
            : new Dictionary<string, object?>
            {
                ["id"] = entry.Id, ["name"] = entry.Title, ["original_name"] = entry.OriginalTitle ?? entry.Title, ["overview"] = entry.Overview,
                ["poster_path"] = entry.PosterPath, ["backdrop_path"] = entry.BackdropPath, ["first_air_date"] = entry.ReleaseDate, ["vote_average"] = entry.VoteAverage
            }).ToArray();
        return Results.Json(new Dictionary<string, object> { ["page"] = 1, ["results"] = results, ["total_pages"] = 1, ["total_results"] = results.Length });
    }

    private static IResult InvalidKey() => Results.Json(
        new Dictionary<string, object> { ["success"] = false, ["status_code"] = 7, ["status_message"] = "Invalid API key: You must be granted a valid key." },
        statusCode: StatusCodes.Status401Unauthorized);
}
