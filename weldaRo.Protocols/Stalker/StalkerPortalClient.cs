using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using weldaRo.Core.Epg;
using weldaRo.Core.Playback;
using static weldaRo.Protocols.JsonFields;

namespace weldaRo.Protocols.Stalker;

/// <summary>
/// Talks to a Stalker (Ministra) portal as a MAG set-top box: the profile's endpoint is the portal's
/// API script, the MAC travels in a cookie and a handshake token in the Authorization header. One
/// session, with its genres and channel table, is kept in memory for the playlist in use.
/// </summary>
public sealed class StalkerPortalClient : IProviderClient, IOnDemandCatalogClient
{
    private const string SetTopBoxAgent = "Mozilla/5.0 (QtEmbedded; U; Linux; C) AppleWebKit/533.3 (KHTML, like Gecko) MAG200 stbapp ver: 2 rev: 250 Safari/533.3";

    private readonly HttpClient _http;
    private readonly SemaphoreSlim _sessionGate = new(1, 1);
    private PortalSession? _session;
    private int _unboundNoticed;

    /// <summary>
    /// The app registers this client as a plain singleton, so DI hands it the default HttpClient
    /// that AddHttpClient registers; it keeps that client for its whole life.
    /// </summary>
    public StalkerPortalClient(HttpClient httpClient)
    {
        _http = httpClient;
    }

    /// <summary>
    /// Raised with the portal's host when a session opens under a MAC that is bound to no account;
    /// at most once until ResetUnboundNotices.
    /// </summary>
    public event EventHandler<string>? UnboundProfileDetected;

    public ProviderKind Kind => ProviderKind.Stalker;

    /// <summary>
    /// MAG boxes use the 00:1A:79 vendor prefix, which portals expect; the rest is random.
    /// </summary>
    public static string GenerateMac() =>
        "00:1A:79:" + string.Join(':', RandomNumberGenerator.GetBytes(3).Select(part => part.ToString("X2")));

    public void ResetUnboundNotices() => Interlocked.Exchange(ref _unboundNoticed, 0);

    public async Task<ProviderTestResult> TestAsync(
        ProviderProfile profile,
        ProviderCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(credentials);

        // The test opens its own session and keeps none, so the playlist in use is not disturbed.
        var (_, bound) = await HandshakeAsync(profile, credentials, cancellationToken).ConfigureAwait(false);
        return bound
            ? new(true, "The portal opened a session, and this MAC address is bound to an account.")
            : new(false, $"The portal at {profile.Endpoint.Host} answered, but this MAC address is not bound to an account. Check the MAC with your provider.");
    }

    /// <summary>
    /// Opens a fresh session and loads genres and the whole channel table, so Live TV opens from
    /// memory. One attempt; the caller treats a failure as "connect on entry instead".
    /// </summary>
    public async Task WarmUpAsync(ProviderProfile profile, ProviderCredentials credentials, CancellationToken cancellationToken = default)
    {
        var session = await SessionAsync(profile, credentials, fresh: true, cancellationToken).ConfigureAwait(false);
        await ChannelTableAsync(session, profile, credentials, cancellationToken).ConfigureAwait(false);
    }

    public async Task<CatalogSnapshot> LoadCatalogAsync(
        ProviderProfile profile,
        ProviderCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        var session = await SessionAsync(profile, credentials, fresh: false, cancellationToken).ConfigureAwait(false);
        var (genres, channels) = await ChannelTableAsync(session, profile, credentials, cancellationToken).ConfigureAwait(false);
        List<Category> categories = [.. genres];
        List<MediaItem> items = [.. channels];
        foreach (var kind in new[] { MediaKind.Movie, MediaKind.Series })
        {
            foreach (var category in await LoadCategoriesAsync(profile, credentials, kind, cancellationToken).ConfigureAwait(false))
            {
                categories.Add(category);
                items.AddRange(await LoadCategoryItemsAsync(profile, credentials, kind, category.Id, cancellationToken).ConfigureAwait(false));
            }
        }

        return new CatalogSnapshot(categories, items, DateTimeOffset.UtcNow);
    }

    public async Task<IReadOnlyList<Category>> LoadCategoriesAsync(
        ProviderProfile profile,
        ProviderCredentials credentials,
        MediaKind kind,
        CancellationToken cancellationToken = default)
    {
        var session = await SessionAsync(profile, credentials, fresh: false, cancellationToken).ConfigureAwait(false);
        return kind == MediaKind.Live && session.Genres is { } warm
            ? warm
            : await CategoriesAsync(session, profile, credentials, kind, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<MediaItem>> LoadCategoryItemsAsync(
        ProviderProfile profile,
        ProviderCredentials credentials,
        MediaKind kind,
        string categoryId,
        CancellationToken cancellationToken = default)
    {
        var session = await SessionAsync(profile, credentials, fresh: false, cancellationToken).ConfigureAwait(false);
        if (kind == MediaKind.Live && session.Channels is { } warm)
        {
            return warm.Where(channel => channel.CategoryId == categoryId).ToArray();
        }

        var filter = kind == MediaKind.Live ? "genre" : "category";
        var entries = await PagesAsync(profile, credentials, session, new() { ["type"] = Type(kind), ["action"] = "get_ordered_list", [filter] = categoryId }, cancellationToken).ConfigureAwait(false);
        return entries.Select(entry => kind == MediaKind.Live ? Channel(session, entry) : new MediaItem(
                Text(entry, "id") ?? string.Empty,
                Text(entry, "name") ?? string.Empty,
                kind,
                categoryId,
                ArtworkUri: Link(entry, "screenshot_uri"),
                Summary: Text(entry, "description"),
                Year: Year(entry, "year"),
                Rating: Number(entry, "rating_imdb")))
            .ToArray();
    }

    /// <summary>
    /// Seasons list their episode numbers; an episode's id is its season's id and number, which is
    /// what create_link needs to play it.
    /// </summary>
    public async Task<SeriesDetails> LoadSeriesDetailsAsync(
        ProviderProfile profile,
        ProviderCredentials credentials,
        MediaItem series,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(series);
        var session = await SessionAsync(profile, credentials, fresh: false, cancellationToken).ConfigureAwait(false);
        var seasons = await PagesAsync(profile, credentials, session, new()
        {
            ["type"] = "series",
            ["action"] = "get_ordered_list",
            ["movie_id"] = series.Id,
            ["season_id"] = "0",
            ["episode_id"] = "0"
        }, cancellationToken).ConfigureAwait(false);
        return new SeriesDetails(seasons.Select((season, index) => new SeriesSeason(
                index + 1,
                Text(season, "name"),
                (season.TryGetProperty("series", out var numbers) && numbers.ValueKind == JsonValueKind.Array ? numbers.EnumerateArray() : [])
                    .Select(number => number.ToString())
                    .Select(number => new MediaItem($"{Text(season, "id")}:{number}", $"Episode {number}", MediaKind.Episode, series.Id, Number: int.TryParse(number, out var value) ? value : null))
                    .ToArray()))
            .ToArray());
    }

    /// <summary>
    /// Mints a stream link for one play: a channel's command comes from the channel table, a movie
    /// or season is named by its media id. Null when the portal gives no link.
    /// </summary>
    public async Task<Uri?> CreateLinkAsync(
        ProviderProfile profile,
        ProviderCredentials credentials,
        MediaItem item,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        var session = await SessionAsync(profile, credentials, fresh: false, cancellationToken).ConfigureAwait(false);
        var kind = item.Kind == MediaKind.Live ? StalkerCommandKind.Live : StalkerCommandKind.Vod;
        var parameters = new Dictionary<string, string?> { ["type"] = kind == StalkerCommandKind.Live ? "itv" : "vod", ["action"] = "create_link" };
        if (kind == StalkerCommandKind.Live)
        {
            if (!session.Commands.ContainsKey(item.Id))
            {
                await ChannelTableAsync(session, profile, credentials, cancellationToken).ConfigureAwait(false);
            }

            if (!session.Commands.TryGetValue(item.Id, out var command))
            {
                return null;
            }

            parameters["cmd"] = command;
        }
        else if (item.Kind == MediaKind.Episode && item.Id.LastIndexOf(':') is var split and > 0)
        {
            parameters["cmd"] = $"/media/{item.Id[..split]}.mpg";
            parameters["series"] = item.Id[(split + 1)..];
        }
        else
        {
            parameters["cmd"] = $"/media/{item.Id}.mpg";
        }

        var answer = await CallAsync(profile, credentials, session.Token, parameters, cancellationToken).ConfigureAwait(false);
        // Commands carry a player prefix such as "ffmpeg " before the address.
        var link = Text(answer, "cmd")?.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        return Uri.TryCreate(link, UriKind.Absolute, out var uri) ? uri : null;
    }

    /// <summary>
    /// The portal's guide for one channel, asked by its portal id; the times are Unix seconds.
    /// </summary>
    public async Task<IReadOnlyList<EpgEntry>> LoadShortEpgAsync(ProviderProfile profile, ProviderCredentials credentials, string channelId, CancellationToken cancellationToken = default)
    {
        var session = await SessionAsync(profile, credentials, fresh: false, cancellationToken).ConfigureAwait(false);
        var answer = await CallAsync(profile, credentials, session.Token, new() { ["type"] = "itv", ["action"] = "get_short_epg", ["ch_id"] = channelId }, cancellationToken).ConfigureAwait(false);
        return (answer.ValueKind == JsonValueKind.Array ? answer.EnumerateArray() : [])
            .Where(entry => Number(entry, "start_timestamp") is not null && Number(entry, "stop_timestamp") is not null)
            .Select(entry => new EpgEntry(
                Text(entry, "name") ?? string.Empty,
                Text(entry, "descr"),
                DateTimeOffset.FromUnixTimeSeconds((long)Number(entry, "start_timestamp")!),
                DateTimeOffset.FromUnixTimeSeconds((long)Number(entry, "stop_timestamp")!)))
            .ToArray();
    }

    /// <summary>
    /// The session for this portal and MAC, opened when none is held or a fresh one is asked for.
    /// Opening raises the unbound notice once until it is re-armed.
    /// </summary>
    private async Task<PortalSession> SessionAsync(ProviderProfile profile, ProviderCredentials credentials, bool fresh, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(credentials);
        await _sessionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!fresh && _session is { } held && held.Endpoint == profile.Endpoint && held.Mac == Mac(credentials))
            {
                return held;
            }

            var (session, bound) = await HandshakeAsync(profile, credentials, cancellationToken).ConfigureAwait(false);
            _session = session;
            if (!bound && Interlocked.Exchange(ref _unboundNoticed, 1) == 0)
            {
                UnboundProfileDetected?.Invoke(this, profile.Endpoint.Host);
            }

            return session;
        }
        finally
        {
            _sessionGate.Release();
        }
    }

    /// <summary>
    /// Handshake for a token, then the profile. An unbound MAC still gets a token, but its profile
    /// names no account.
    /// </summary>
    private async Task<(PortalSession Session, bool Bound)> HandshakeAsync(ProviderProfile profile, ProviderCredentials credentials, CancellationToken cancellationToken)
    {
        var handshake = await CallAsync(profile, credentials, null, new() { ["type"] = "stb", ["action"] = "handshake", ["token"] = "" }, cancellationToken).ConfigureAwait(false);
        var token = Text(handshake, "token") ?? throw new InvalidOperationException("The portal did not open a session.");
        var account = await CallAsync(profile, credentials, token, new()
        {
            ["type"] = "stb",
            ["action"] = "get_profile",
            ["hd"] = "1",
            ["stb_type"] = "MAG250",
            ["sn"] = credentials.SerialNumber,
            ["device_id"] = credentials.DeviceId,
            ["device_id2"] = credentials.DeviceId2,
            ["signature"] = credentials.Signature
        }, cancellationToken).ConfigureAwait(false);
        return (new PortalSession(profile.Endpoint, Mac(credentials), token), Text(account, "id") is not null);
    }

    /// <summary>
    /// Genres and every channel, kept with the session; the commands are what create_link needs.
    /// </summary>
    private async Task<(IReadOnlyList<Category> Genres, IReadOnlyList<MediaItem> Channels)> ChannelTableAsync(
        PortalSession session, ProviderProfile profile, ProviderCredentials credentials, CancellationToken cancellationToken)
    {
        var genres = await CategoriesAsync(session, profile, credentials, MediaKind.Live, cancellationToken).ConfigureAwait(false);
        var answer = await CallAsync(profile, credentials, session.Token, new() { ["type"] = "itv", ["action"] = "get_all_channels" }, cancellationToken).ConfigureAwait(false);
        var channels = Data(answer).Select(entry => Channel(session, entry)).ToArray();
        session.Genres = genres;
        session.Channels = channels;
        return (genres, channels);
    }

    private async Task<IReadOnlyList<Category>> CategoriesAsync(
        PortalSession session, ProviderProfile profile, ProviderCredentials credentials, MediaKind kind, CancellationToken cancellationToken)
    {
        var action = kind == MediaKind.Live ? "get_genres" : "get_categories";
        var answer = await CallAsync(profile, credentials, session.Token, new() { ["type"] = Type(kind), ["action"] = action }, cancellationToken).ConfigureAwait(false);
        // "*" is the portal's own "All" entry, not a category of its own.
        return answer.EnumerateArray()
            .Where(entry => Text(entry, "id") is { } id && id != "*")
            .Select(entry => new Category(Text(entry, "id")!, Text(entry, "title") ?? string.Empty, kind))
            .ToArray();
    }

    private static MediaItem Channel(PortalSession session, JsonElement entry)
    {
        var item = new MediaItem(
            Text(entry, "id") ?? string.Empty,
            Text(entry, "name") ?? string.Empty,
            MediaKind.Live,
            Text(entry, "tv_genre_id") ?? string.Empty,
            ArtworkUri: Link(entry, "logo"),
            Number: (int?)Number(entry, "number"),
            EpgChannelId: Text(entry, "xmltv_id"));
        if (Text(entry, "cmd") is { } command)
        {
            session.Commands[item.Id] = command;
        }

        return item;
    }

    /// <summary>
    /// Walks get_ordered_list page by page until total_items are in or a page comes back empty.
    /// </summary>
    private async Task<IReadOnlyList<JsonElement>> PagesAsync(
        ProviderProfile profile, ProviderCredentials credentials, PortalSession session, Dictionary<string, string?> parameters, CancellationToken cancellationToken)
    {
        List<JsonElement> entries = [];
        for (var page = 1; ; page++)
        {
            parameters["p"] = page.ToString();
            var answer = await CallAsync(profile, credentials, session.Token, parameters, cancellationToken).ConfigureAwait(false);
            var data = Data(answer).ToArray();
            entries.AddRange(data);
            if (data.Length == 0 || entries.Count >= (Number(answer, "total_items") ?? 0))
            {
                return entries;
            }
        }
    }

    private static IEnumerable<JsonElement> Data(JsonElement answer) =>
        answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array ? data.EnumerateArray() : [];

    /// <summary>
    /// One portal call; the answer is the "js" member of the reply.
    /// </summary>
    private async Task<JsonElement> CallAsync(
        ProviderProfile profile, ProviderCredentials credentials, string? token, Dictionary<string, string?> parameters, CancellationToken cancellationToken)
    {
        parameters["JsHttpRequest"] = "1-xml";
        using var request = new HttpRequestMessage(HttpMethod.Get, ProviderUrl.WithQuery(profile.Endpoint, parameters));
        request.Headers.TryAddWithoutValidation("User-Agent", profile.UserAgent ?? SetTopBoxAgent);
        request.Headers.TryAddWithoutValidation("X-User-Agent", "Model: MAG250; Link: WiFi");
        request.Headers.TryAddWithoutValidation("Cookie", $"mac={Uri.EscapeDataString(Mac(credentials))}; stb_lang=en; timezone=UTC");
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var reply = await JsonDocument.ParseAsync(body, cancellationToken: cancellationToken).ConfigureAwait(false);
        return reply.RootElement.TryGetProperty("js", out var js) ? js.Clone() : default;
    }

    private static string Mac(ProviderCredentials credentials) => credentials.PortalMac ?? string.Empty;

    private static string Type(MediaKind kind) => kind switch
    {
        MediaKind.Live => "itv",
        MediaKind.Movie => "vod",
        MediaKind.Series => "series",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Portals list live channels, movies and series.")
    };

    private sealed class PortalSession(Uri endpoint, string mac, string token)
    {
        public Uri Endpoint { get; } = endpoint;
        public string Mac { get; } = mac;
        public string Token { get; } = token;
        public IReadOnlyList<Category>? Genres { get; set; }
        public IReadOnlyList<MediaItem>? Channels { get; set; }
        public ConcurrentDictionary<string, string> Commands { get; } = new(StringComparer.Ordinal);
    }
}
