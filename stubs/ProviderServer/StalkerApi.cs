// Stand-in for a Stalker (Ministra) portal API at /stalker_portal/server/load.php and /portal.php,
// as StalkerPortalClient calls it: a handshake mints a token for the MAC cookie, get_profile reports
// whether the MAC is bound, lists and a channel's short guide are computed from catalog.json and
// create_link mints a fresh stream link on the shared URL scheme per request.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace weldaRo.Stubs.ProviderServer;

public static partial class StalkerApi
{
    private const int PageSize = 1;

    public static void MapStalker(this WebApplication app, Catalog catalog)
    {
        var tokens = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        foreach (var path in new[] { "/stalker_portal/server/load.php", "/portal.php" })
        {
            app.MapGet(path, (HttpRequest request) => Answer(request, catalog, tokens));
        }
    }

    private static IResult Answer(HttpRequest request, Catalog catalog, ConcurrentDictionary<string, string> tokens)
    {
        var query = request.Query;
        var mac = Uri.UnescapeDataString(request.Cookies["mac"] ?? "");
        var call = $"{query["type"]}/{query["action"]}";
        if (mac.Length == 0)
        {
            return Results.Text("Authorization failed.", statusCode: 401);
        }

        if (call == "stb/handshake")
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            tokens[token] = mac;
            return Js(new { token });
        }

        // Every other call needs a token that a handshake gave to this same MAC.
        var bearer = request.Headers.Authorization.ToString();
        if (!bearer.StartsWith("Bearer ", StringComparison.Ordinal) || !tokens.TryGetValue(bearer[7..], out var owner) || owner != mac)
        {
            return Results.Text("Authorization failed.", statusCode: 401);
        }

        var bound = catalog.Stalker.BoundMacs.Contains(mac, StringComparer.OrdinalIgnoreCase);
        var origin = $"{request.Scheme}://{request.Host}";
        var page = int.TryParse(query["p"], out var number) && number > 0 ? number : 1;
        var category = query["category"].ToString();
        var genre = query["genre"].ToString();
        return call switch
        {
            // An unbound MAC still gets a session, but no account: the portal asks for authentication.
            "stb/get_profile" => bound
                ? Js(new { id = (catalog.Stalker.BoundMacs.ToList().FindIndex(item => item.Equals(mac, StringComparison.OrdinalIgnoreCase)) + 1).ToString(CultureInfo.InvariantCulture), name = mac, status = 0 })
                : Js(new { status = 2, msg = "Authentication request" }),
            "itv/get_genres" => Genres(catalog, "live"),
            "vod/get_categories" => Genres(catalog, "movie"),
            "series/get_categories" => Genres(catalog, "series"),
            "itv/get_all_channels" => Js(new { total_items = catalog.Channels.Count, data = catalog.Channels.Select(channel => Channel(channel, origin)) }),
            "itv/get_ordered_list" => Page(catalog.Channels.Where(channel => genre is "*" || channel.CategoryId == genre).Select(channel => Channel(channel, origin)), page),
            "vod/get_ordered_list" => Page(catalog.Movies.Where(movie => category is "*" || movie.CategoryId == category).Select(movie => new
            {
                id = movie.Id,
                name = movie.Name,
                cmd = $"/media/{movie.Id}.mpg",
                year = movie.Year?.ToString(CultureInfo.InvariantCulture) ?? "",
                rating_imdb = movie.Rating?.ToString(CultureInfo.InvariantCulture) ?? "",
                description = movie.Plot ?? "",
                screenshot_uri = movie.Poster is null ? "" : origin + movie.Poster,
                category_id = movie.CategoryId
            }), page),
            "series/get_ordered_list" when query["movie_id"].ToString() is { Length: > 0 } seriesId => Page(catalog.Series
                .Where(show => show.Id == seriesId)
                .SelectMany(show => show.Seasons.Select(season => new
                {
                    id = SeasonId(show, season),
                    name = season.Name ?? $"Season {season.Number}",
                    is_season = true,
                    series = season.Episodes.Select(episode => episode.Number),
                    cmd = $"/media/{SeasonId(show, season)}.mpg"
                })), page),
            "series/get_ordered_list" => Page(catalog.Series.Where(show => category is "*" || show.CategoryId == category).Select(show => new
            {
                id = show.Id,
                name = show.Name,
                year = show.Year?.ToString(CultureInfo.InvariantCulture) ?? "",
                rating_imdb = show.Rating?.ToString(CultureInfo.InvariantCulture) ?? "",
                description = show.Plot ?? "",
                screenshot_uri = show.Poster is null ? "" : origin + show.Poster,
                category_id = show.CategoryId
            }), page),
            "itv/get_short_epg" => Js(ShortEpg(catalog, query["ch_id"].ToString())),
            // An unbound MAC is refused a stream: the link comes back empty.
            "itv/create_link" or "vod/create_link" => Js(new { cmd = bound && StreamPath(catalog, query["type"] == "itv", query["cmd"].ToString(), query["series"].ToString()) is { } path
                ? $"ffmpeg {origin}{path}?play_token={Convert.ToHexString(RandomNumberGenerator.GetBytes(8))}"
                : "" }),
            _ => Js(Array.Empty<object>())
        };
    }

    /// <summary>
    /// The stream on the shared scheme that a portal command names: <c>/ch/{id}</c> for a channel,
    /// <c>/media/{id}.mpg</c> for a movie, or a season's media id plus the episode number.
    /// </summary>
    private static string? StreamPath(Catalog catalog, bool live, string command, string episodeNumber)
    {
        var account = $"{catalog.Xtream.Username}/{catalog.Xtream.Password}";
        if (live)
        {
            var channel = ChannelCommand().Match(command);
            return channel.Success && catalog.Channels.Any(item => item.Id == channel.Groups[1].Value) ? $"/live/{account}/{channel.Groups[1].Value}.ts" : null;
        }

        var media = MediaCommand().Match(command);
        if (!media.Success)
        {
            return null;
        }

        if (catalog.Movies.FirstOrDefault(movie => movie.Id == media.Groups[1].Value) is { } found)
        {
            return $"/movie/{account}/{found.Id}.{found.Extension}";
        }

        var episode = catalog.Series
            .SelectMany(show => show.Seasons.Where(season => SeasonId(show, season) == media.Groups[1].Value))
            .SelectMany(season => season.Episodes)
            .FirstOrDefault(item => item.Number.ToString(CultureInfo.InvariantCulture) == episodeNumber);
        return episode is null ? null : $"/series/{account}/{episode.Id}.{episode.Extension}";
    }

    private static object Channel(CatalogChannel channel, string origin) => new
    {
        id = channel.Id,
        name = channel.Name,
        number = channel.Number.ToString(CultureInfo.InvariantCulture),
        tv_genre_id = channel.CategoryId,
        cmd = $"ffmpeg http://localhost/ch/{channel.Id}_",
        logo = channel.Logo is null ? "" : origin + channel.Logo,
        xmltv_id = channel.EpgId
    };

    /// <summary>
    /// The guide's programmes of one channel, named by its portal id, that have not ended; the
    /// guide's minutes from now become Unix seconds.
    /// </summary>
    private static IEnumerable<object> ShortEpg(Catalog catalog, string channelId)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var epgId = catalog.Channels.FirstOrDefault(channel => channel.Id == channelId)?.EpgId;
        return catalog.Guide
            .Where(programme => programme.Channel == epgId && programme.StartMinutes + programme.DurationMinutes > 0)
            .Select(programme => new
            {
                ch_id = channelId,
                name = programme.Title,
                descr = programme.Description ?? "",
                start_timestamp = now + programme.StartMinutes * 60,
                stop_timestamp = now + (programme.StartMinutes + programme.DurationMinutes) * 60
            });
    }

    /// <summary>A season's media id: the series id followed by the two-digit season number.</summary>
    private static string SeasonId(CatalogSeries show, CatalogSeason season) => $"{show.Id}{season.Number:D2}";

    private static IResult Genres(Catalog catalog, string kind) => Js(new[] { new { id = "*", title = "All" } }
        .Concat(catalog.Categories.Where(category => category.Kind == kind).Select(category => new { id = category.Id, title = category.Name })));

    private static IResult Page<T>(IEnumerable<T> items, int page)
    {
        var all = items.ToList();
        return Js(new { total_items = all.Count, max_page_items = PageSize, data = all.Skip((page - 1) * PageSize).Take(PageSize) });
    }

    private static IResult Js(object value) => Results.Json(new { js = value });

    [GeneratedRegex(@"/ch/(\d+)")]
    private static partial Regex ChannelCommand();

    [GeneratedRegex(@"/media/(\d+)\.mpg")]
    private static partial Regex MediaCommand();
}
