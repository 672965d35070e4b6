using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using weldaRo.Core.Domain;

namespace weldaRo.Protocols.M3u;

/// <summary>
/// Streams <c>#EXTINF</c> entries from an M3U/M3U8 playlist and turns them into catalog rows; it
/// never touches the network, so the caller decides where the text comes from.
/// </summary>
public sealed partial class M3uParser
{
    private static readonly string[] MovieExtensions = [".mp4", ".mkv", ".avi", ".mov", ".m4v", ".wmv"];

    /// <summary>
    /// Reads one entry at a time, so playlists of hundreds of megabytes never sit in memory whole.
    /// </summary>
    public async IAsyncEnumerable<M3uEntry> ParseAsync(
        TextReader reader,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reader);

        string? info = null;
        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } raw)
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
            {
                info = line;
                continue;
            }

            // Other directives (#EXTM3U, #EXTGRP, #EXTVLCOPT…) carry nothing the catalog uses.
            if (line.StartsWith('#'))
            {
                continue;
            }

            // A URL without a preceding #EXTINF, or one that is not absolute, is not an entry.
            if (info is null || !Uri.TryCreate(line, UriKind.Absolute, out var stream))
            {
                info = null;
                continue;
            }

            yield return ToEntry(info, stream);
            info = null;
        }
    }

    /// <summary>
    /// One category per group and kind, in playlist order; each entry becomes a MediaItem keyed by
    /// its stream URL so favourites and resume points survive a reload.
    /// </summary>
    public async Task<CatalogSnapshotData> ToCatalogAsync(TextReader reader, CancellationToken cancellationToken = default)
    {
        var categories = new Dictionary<string, Category>(StringComparer.Ordinal);
        var items = new List<MediaItem>();
        await foreach (var entry in ParseAsync(reader, cancellationToken).ConfigureAwait(false))
        {
            var kind = Classify(entry.Group, entry.Name, entry.StreamUri);
            var group = string.IsNullOrWhiteSpace(entry.Group) ? "Uncategorized" : entry.Group.Trim();
            var categoryId = $"{kind}:{group}";
            if (!categories.ContainsKey(categoryId))
            {
                categories[categoryId] = new Category(categoryId, group, kind, SortOrder: categories.Count);
            }

            Uri? logo = Uri.TryCreate(entry.Logo, UriKind.Absolute, out var parsed) ? parsed : null;
            items.Add(new MediaItem(
                ItemId(entry.StreamUri),
                entry.Name,
                kind,
                categoryId,
                StreamUri: entry.StreamUri,
                ArtworkUri: logo,
                Number: entry.Number,
                EpgChannelId: string.IsNullOrWhiteSpace(entry.TvgId) ? null : entry.TvgId,
                ContainerExtension: kind == MediaKind.Live ? null : Extension(entry.StreamUri)));
        }

        return new CatalogSnapshotData(categories.Values.ToArray(), items);
    }

    /// <summary>
    /// The stream path of an Xtream-style playlist is the surest sign, then an episode marker in
    /// the name, then the group's wording, then a file extension; everything else is live.
    /// </summary>
    public static MediaKind Classify(string? group, string name, Uri streamUri)
    {
        ArgumentNullException.ThrowIfNull(streamUri);
        var path = streamUri.IsAbsoluteUri ? streamUri.AbsolutePath : streamUri.OriginalString;
        if (path.Contains("/series/", StringComparison.OrdinalIgnoreCase))
        {
            return MediaKind.Series;
        }

        if (path.Contains("/movie/", StringComparison.OrdinalIgnoreCase))
        {
            return MediaKind.Movie;
        }

        if (EpisodeMarker().IsMatch(name ?? string.Empty))
        {
            return MediaKind.Series;
        }

        if (!string.IsNullOrWhiteSpace(group))
        {
            if (SeriesGroup().IsMatch(group))
            {
                return MediaKind.Series;
            }

            if (MovieGroup().IsMatch(group))
            {
                return MediaKind.Movie;
            }
        }

        return MovieExtensions.Any(extension => path.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            ? MediaKind.Movie
            : MediaKind.Live;
    }

    private static M3uEntry ToEntry(string info, Uri stream)
    {
        // The display name follows the first comma that is not inside a quoted attribute value.
        var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in Attribute().Matches(info))
        {
            attributes[match.Groups["key"].Value] = match.Groups["value"].Value.Trim();
        }

        var withoutAttributes = Attribute().Replace(info, string.Empty);
        var comma = withoutAttributes.IndexOf(',');
        var name = comma >= 0 ? withoutAttributes[(comma + 1)..].Trim() : string.Empty;
        if (name.Length == 0)
        {
            name = attributes.GetValueOrDefault("tvg-name") ?? stream.Segments.LastOrDefault() ?? stream.Host;
        }

        // tvg-chno is the provider's channel number; playlists without it leave the number unset.
        int? number = int.TryParse(attributes.GetValueOrDefault("tvg-chno"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var chno)
            ? chno
            : null;

        return new M3uEntry(
            name,
            NullIfBlank(attributes.GetValueOrDefault("group-title")),
            NullIfBlank(attributes.GetValueOrDefault("tvg-logo")),
            NullIfBlank(attributes.GetValueOrDefault("tvg-id")),
            number,
            stream);
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    private static string ItemId(Uri stream) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(stream.AbsoluteUri)))[..16];

    private static string? Extension(Uri stream)
    {
        var extension = Path.GetExtension(stream.AbsolutePath).TrimStart('.');
        return extension.Length == 0 ? null : extension;
    }

    [GeneratedRegex(@"(?<key>[\w-]+)=""(?<value>[^""]*)""")]
    private static partial Regex Attribute();

    [GeneratedRegex(@"(?i)\bS\d{1,2}\s*E\d{1,3}\b")]
    private static partial Regex EpisodeMarker();

    [GeneratedRegex(@"(?i)\b(series|serie|séries|shows?)\b")]
    private static partial Regex SeriesGroup();

    [GeneratedRegex(@"(?i)\b(movies?|films?|vod|cinema)\b")]
    private static partial Regex MovieGroup();
}
