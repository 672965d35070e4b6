// Stand-in for an Xtream Codes panel's player_api.php, as XtreamClient and PlaybackSourceResolver
// call it. The account is checked against catalog.json and every list is computed from its data.
using System.Globalization;

namespace weldaRo.Stubs.ProviderServer;

public static class XtreamApi
{
    public static void MapXtream(this WebApplication app, Catalog catalog) =>
        app.MapGet("/player_api.php", (HttpRequest request) => Answer(request, catalog));

    private static IResult Answer(HttpRequest request, Catalog catalog)
    {
        var query = request.Query;
        var account = catalog.Xtream;
        // Like a real panel, wrong credentials get HTTP 200 with auth 0 rather than an error status.
        if (query["username"] != account.Username || query["password"] != account.Password)
        {
            return Results.Json(new { user_info = new { auth = 0 } });
        }

        var origin = $"{request.Scheme}://{request.Host}";
        var category = query["category_id"].ToString();
        var movies = catalog.Movies.Where(movie => category.Length == 0 || movie.CategoryId == category);
        var series = catalog.Series.Where(show => category.Length == 0 || show.CategoryId == category);
        return query["action"].ToString() switch
        {
            "" => Results.Json(new
            {
                user_info = new
                {
                    username = account.Username,
                    auth = 1,
                    status = "Active",
                    exp_date = account.ExpiresUtc.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
                    max_connections = account.MaxConnections.ToString(CultureInfo.InvariantCulture),
                    active_cons = "0"
                },
                server_info = new { url = request.Host.Host, port = request.Host.Port, server_protocol = request.Scheme, timestamp_now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }
            }),
            "get_live_categories" => Categories(catalog, "live"),
            "get_vod_categories" => Categories(catalog, "movie"),
            "get_series_categories" => Categories(catalog, "series"),
            "get_live_streams" => Results.Json(catalog.Channels.Where(channel => category.Length == 0 || channel.CategoryId == category).Select(channel => new
            {
                num = channel.Number,
                name = channel.Name,
                stream_type = "live",
                stream_id = int.Parse(channel.Id, CultureInfo.InvariantCulture),
                stream_icon = channel.Logo is null ? "" : origin + channel.Logo,
                epg_channel_id = channel.EpgId,
                category_id = channel.CategoryId
            })),
            "get_vod_streams" => Results.Json(movies.Select((movie, index) => new
            {
                num = index + 1,
                name = movie.Name,
                stream_type = "movie",
                stream_id = int.Parse(movie.Id, CultureInfo.InvariantCulture),
                stream_icon = movie.Poster is null ? "" : origin + movie.Poster,
                rating = movie.Rating?.ToString(CultureInfo.InvariantCulture) ?? "",
                year = movie.Year?.ToString(CultureInfo.InvariantCulture) ?? "",
                category_id = movie.CategoryId,
                container_extension = movie.Extension
            })),
            "get_series" => Results.Json(series.Select((show, index) => new
            {
                num = index + 1,
                name = show.Name,
                series_id = int.Parse(show.Id, CultureInfo.InvariantCulture),
                cover = show.Poster is null ? "" : origin + show.Poster,
                plot = show.Plot ?? "",
                releaseDate = show.Year is { } year ? $"{year}-01-01" : "",
                rating = show.Rating?.ToString(CultureInfo.InvariantCulture) ?? "",
                category_id = show.CategoryId
            })),
            "get_series_info" when catalog.Series.FirstOrDefault(show => show.Id == query["series_id"]) is { } show => Results.Json(new
            {
                info = new { name = show.Name, plot = show.Plot ?? "", category_id = show.CategoryId },
                seasons = show.Seasons.Select(season => new { season_number = season.Number, name = season.Name, episode_count = season.Episodes.Count }),
                episodes = show.Seasons.ToDictionary(
                    season => season.Number.ToString(CultureInfo.InvariantCulture),
                    season => season.Episodes.Select(episode => new
                    {
                        id = episode.Id,
                        episode_num = episode.Number,
                        title = episode.Title,
                        container_extension = episode.Extension,
                        season = season.Number
                    }))
            }),
            "get_vod_info" when catalog.Movies.FirstOrDefault(movie => movie.Id == query["vod_id"]) is { } movie => Results.Json(new
            {
                info = new { name = movie.Name, plot = movie.Plot ?? "", rating = movie.Rating?.ToString(CultureInfo.InvariantCulture) ?? "" },
                movie_data = new { stream_id = int.Parse(movie.Id, CultureInfo.InvariantCulture), name = movie.Name, category_id = movie.CategoryId, container_extension = movie.Extension }
            }),
            // Panels answer an unknown action or id with an empty list.
            _ => Results.Json(Array.Empty<object>())
        };
    }

    private static IResult Categories(Catalog catalog, string kind) => Results.Json(catalog.Categories
        .Where(category => category.Kind == kind)
        .Select(category => new { category_id = category.Id, category_name = category.Name, parent_id = 0 }));
}
