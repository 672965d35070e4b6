// Stand-in for an IPTV provider's M3U playlist (get.php) and XMLTV guide (xmltv.php), as
// M3uProviderClient and EpgService call them; both answer from catalog.json for the Xtream account.
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace weldaRo.Stubs.ProviderServer;

/// <summary>
/// Both endpoints answer 401 unless the username and password match the catalog's single Xtream
/// account. The playlist lists every channel, then every movie, then every episode, in catalog
/// order. It builds every URL on the request's own scheme and host. The guide places each
/// programme's minute offsets on the current UTC time, cut to whole seconds.
/// </summary>
public static class PlaylistApi
{
    public static void MapPlaylist(this WebApplication app, Catalog catalog)
    {
        app.MapGet("/get.php", (HttpRequest request, string? username, string? password, string? output) =>
        {
            if (username != catalog.Xtream.Username || password != catalog.Xtream.Password)
            {
                return Results.Unauthorized();
            }

            var root = $"{request.Scheme}://{request.Host}/";
            var account = $"{Uri.EscapeDataString(username)}/{Uri.EscapeDataString(password)}";
            var liveExtension = output == "m3u8" ? "m3u8" : "ts";
            var playlist = new StringBuilder("#EXTM3U\n");
            foreach (var channel in catalog.Channels)
            {
                playlist.Append($"#EXTINF:-1 tvg-id=\"{channel.EpgId}\" tvg-name=\"{channel.Name}\" tvg-logo=\"{Absolute(root, channel.Logo)}\" tvg-chno=\"{channel.Number}\" group-title=\"{CategoryName(catalog, channel.CategoryId)}\",{channel.Name}\n");
                playlist.Append($"{root}live/{account}/{channel.Id}.{liveExtension}\n");
            }

            foreach (var movie in catalog.Movies)
            {
                playlist.Append($"#EXTINF:-1 tvg-id=\"\" tvg-name=\"{movie.Name}\" tvg-logo=\"{Absolute(root, movie.Poster)}\" group-title=\"{CategoryName(catalog, movie.CategoryId)}\",{movie.Name}\n");
                playlist.Append($"{root}movie/{account}/{movie.Id}.{movie.Extension}\n");
            }

            foreach (var series in catalog.Series)
            {
                foreach (var season in series.Seasons)
                {
                    foreach (var episode in season.Episodes)
                    {
                        var name = $"{series.Name} S{season.Number:00}E{episode.Number:00}";
                        playlist.Append($"#EXTINF:-1 tvg-id=\"\" tvg-name=\"{name}\" tvg-logo=\"{Absolute(root, series.Poster)}\" group-title=\"{CategoryName(catalog, series.CategoryId)}\",{name}\n");
                        playlist.Append($"{root}series/{account}/{episode.Id}.{episode.Extension}\n");
                    }
                }
            }

            return Results.Text(playlist.ToString(), "audio/x-mpegurl", Encoding.UTF8);
        });

        app.MapGet("/xmltv.php", (HttpRequest request, string? username, string? password) =>
        {
            if (username != catalog.Xtream.Username || password != catalog.Xtream.Password)
            {
                return Results.Unauthorized();
            }

            // Whole seconds, as XMLTV times carry no fractions.
            var now = DateTimeOffset.UtcNow;
            now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
            var root = $"{request.Scheme}://{request.Host}/";
            var guide = new XElement("tv",
                catalog.Channels.Select(channel => new XElement("channel",
                    new XAttribute("id", channel.EpgId),
                    new XElement("display-name", channel.Name),
                    channel.Logo is null ? null : new XElement("icon", new XAttribute("src", Absolute(root, channel.Logo))))),
                catalog.Guide.Select(programme => new XElement("programme",
                    new XAttribute("start", XmlTvTime(now.AddMinutes(programme.StartMinutes))),
                    new XAttribute("stop", XmlTvTime(now.AddMinutes(programme.StartMinutes + programme.DurationMinutes))),
                    new XAttribute("channel", programme.Channel),
                    new XElement("title", programme.Title),
                    programme.Description is null ? null : new XElement("desc", programme.Description))));
            return Results.Text(new XDocument(new XDeclaration("1.0", "utf-8", null), guide).ToString(), "application/xml", Encoding.UTF8);
        });
    }

    private static string CategoryName(Catalog catalog, string categoryId) =>
        catalog.Categories.FirstOrDefault(category => category.Id == categoryId)?.Name ?? string.Empty;

    private static string Absolute(string root, string? path) => path is null ? string.Empty : root + path.TrimStart('/');

    private static string XmlTvTime(DateTimeOffset time) => time.ToString("yyyyMMddHHmmss +0000", CultureInfo.InvariantCulture);
}
