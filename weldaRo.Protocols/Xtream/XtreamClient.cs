/*
 * Fetches account details and catalog listings from an Xtream Codes panel with GET requests to
 * player_api.php whose query adds an action to the username and password. QueryAsync builds and
 * sends each request and parses the JSON body, and List turns that root into entries or raises the
 * refused-login message. TestAsync reads the account object to report status, expiry and
 * connection limit. Catalog loading walks live, movie and series in turn, and each section fetches
 * categories and then items using the action names that Actions picks for the kind.
 */
using System.Text.Json;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using static weldaRo.Protocols.JsonFields;

namespace weldaRo.Protocols.Xtream;

/// <summary>
/// Talks to an Xtream Codes panel through player_api.php at the profile's endpoint, the server base
/// the user typed. Each call carries the username and password; there is no session.
/// </summary>
public sealed class XtreamClient : IProviderClient, ISectionCatalogClient, IOnDemandCatalogClient
{
    /// <summary>
    /// Shared by TestAsync and List, so a rejected login gives the same text whether testing or
    /// loading a catalog.
    /// </summary>
    private const string Refused = "The server refused this username and password.";
    /// <summary>
    /// LoadCatalogAsync walks this array in order, so live entries come first in the combined
    /// snapshot, then movies, then series.
    /// </summary>
    private static readonly MediaKind[] Sections = [MediaKind.Live, MediaKind.Movie, MediaKind.Series];

    /// <summary>
    /// Supplied by the caller and never disposed here.
    /// </summary>
    private readonly HttpClient _http;

    public XtreamClient(HttpClient httpClient)
    {
        _http = httpClient;
    }

    public ProviderKind Kind => ProviderKind.Xtream;

    public async Task<ProviderTestResult> TestAsync(
        ProviderProfile profile,
        ProviderCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(credentials);

        using var answer = await QueryAsync(_http, profile, credentials, [], cancellationToken).ConfigureAwait(false);
        // When the root is not an object or has no user_info, user is left as a default
        // JsonElement and still goes through the checks below.
        var user = answer.RootElement.ValueKind == JsonValueKind.Object && answer.RootElement.TryGetProperty("user_info", out var info) ? info : default;
        // Only an auth value equal to 1 counts as accepted.
        if (Number(user, "auth") != 1)
        {
            return new(false, Refused);
        }

        var status = Text(user, "status");
        // The comparison ignores case; a status of "Banned" gives "The account is Banned.", and a
        // missing one gives "The account is not active."
        if (!string.Equals(status, "Active", StringComparison.OrdinalIgnoreCase))
        {
            return new(false, $"The account is {status ?? "not active"}.");
        }

        // exp_date is Unix seconds; panels send null or 0 for an account that never expires.
        DateTimeOffset? expires = Number(user, "exp_date") is double seconds && seconds > 0 ? DateTimeOffset.FromUnixTimeSeconds((long)seconds) : null;
        // The cast truncates a fractional value, so 2.0 becomes 2.
        var connections = (int?)Number(user, "max_connections");
        var until = expires is { } date ? $"active until {date:d}" : "active with no expiry date";
        // 1 gives "1 connection allowed", 3 gives "3 connections allowed", and zero, a negative
        // value or null gives "no connection limit given".
        var streams = connections is > 0 ? $"{connections} connection{(connections == 1 ? "" : "s")} allowed" : "no connection limit given";
        return new(true, $"Connected: account {until}, {streams}.", expires, connections);
    }

    public async Task<CatalogSnapshot> LoadCatalogAsync(
        ProviderProfile profile,
        ProviderCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        // Sections load one after another, so an exception in any section ends the whole load.
        // Each section's own timestamp is dropped and a fresh one is taken at the end.
        List<Category> categories = [];
        List<MediaItem> items = [];
        foreach (var kind in Sections)
        {
            var section = await LoadCatalogSectionAsync(profile, credentials, kind, cancellationToken).ConfigureAwait(false);
            categories.AddRange(section.Categories);
            items.AddRange(section.Items);
        }

        return new CatalogSnapshot(categories, items, DateTimeOffset.UtcNow);
    }

    public async Task<CatalogSnapshot> LoadCatalogSectionAsync(
        ProviderProfile profile,
        ProviderCredentials credentials,
        MediaKind kind,
        CancellationToken cancellationToken = default)
    {
        // Categories and items are two separate requests. Items are fetched with no category
        // filter, so the whole section comes back.
        var categories = await LoadCategoriesAsync(profile, credentials, kind, cancellationToken).ConfigureAwait(false);
        var items = await LoadItemsAsync(profile, credentials, kind, null, cancellationToken).ConfigureAwait(false);
        return new CatalogSnapshot(categories, items, DateTimeOffset.UtcNow);
    }

    public async Task<IReadOnlyList<Category>> LoadCategoriesAsync(
        ProviderProfile profile,
        ProviderCredentials credentials,
        MediaKind kind,
        CancellationToken cancellationToken = default)
    {
        using var answer = await QueryAsync(_http, profile, credentials, new() { ["action"] = Actions(kind).Categories }, cancellationToken).ConfigureAwait(false);
        // ToArray runs before the using disposes answer, which is required because JsonElements
        // cannot be read after their document is disposed.
        return List(answer.RootElement)
            .Select(entry => new Category(Text(entry, "category_id") ?? string.Empty, Text(entry, "category_name") ?? string.Empty, kind))
            .ToArray();
    }

    public Task<IReadOnlyList<MediaItem>> LoadCategoryItemsAsync(
        ProviderProfile profile,
        ProviderCredentials credentials,
        MediaKind kind,
        string categoryId,
        CancellationToken cancellationToken = default) =>
        LoadItemsAsync(profile, credentials, kind, categoryId, cancellationToken);

    /// <summary>
    /// Calls player_api.php with the account and the given parameters; no action asks for the
    /// account and server details.
    /// </summary>
    internal static async Task<JsonDocument> QueryAsync(
        HttpClient http,
        ProviderProfile profile,
        ProviderCredentials credentials,
        Dictionary<string, string?> parameters,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(credentials);
        // The credentials go in first and the parameters are copied over them, so a parameter
        // named username or password replaces the account value.
        var query = new Dictionary<string, string?> { ["username"] = credentials.Username, ["password"] = credentials.Password };
        foreach (var (name, value) in parameters)
        {
            query[name] = value;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, ProviderUrl.WithQuery(new Uri(profile.Endpoint, "player_api.php"), query));
        if (!string.IsNullOrWhiteSpace(profile.UserAgent))
        {
            // TryAddWithoutValidation keeps an unusual user-typed agent string from throwing
            // during header parsing.
            request.Headers.TryAddWithoutValidation("User-Agent", profile.UserAgent);
        }

        // The body is streamed straight into the parser instead of being buffered first. The
        // caller owns the returned JsonDocument and must dispose it, as every caller here does
        // with using.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // A non-success status throws here before any JSON is read.
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        return await JsonDocument.ParseAsync(body, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A refused login answers every action with the user_info object instead of a list; panels
    /// send null or an empty object for an empty one.
    /// </summary>
    internal static IEnumerable<JsonElement> List(JsonElement root) => root.ValueKind switch
    {
        JsonValueKind.Array => root.EnumerateArray(),
        JsonValueKind.Object when root.TryGetProperty("user_info", out _) => throw new InvalidOperationException(Refused),
        _ => []
    };

    private async Task<IReadOnlyList<MediaItem>> LoadItemsAsync(
        ProviderProfile profile,
        ProviderCredentials credentials,
        MediaKind kind,
        string? categoryId,
        CancellationToken cancellationToken)
    {
        var parameters = new Dictionary<string, string?> { ["action"] = Actions(kind).Items };
        // category_id is sent only when filtering. A null categoryId lists the whole section.
        if (categoryId is not null)
        {
            parameters["category_id"] = categoryId;
        }

        using var answer = await QueryAsync(_http, profile, credentials, parameters, cancellationToken).ConfigureAwait(false);
        // Series are listed by series_id and cover, streams by stream_id and stream_icon.
        var series = kind == MediaKind.Series;
        return List(answer.RootElement)
            .Select(entry => new MediaItem(
                Text(entry, series ? "series_id" : "stream_id") ?? string.Empty,
                Text(entry, "name") ?? string.Empty,
                kind,
                Text(entry, "category_id") ?? categoryId ?? string.Empty,
                ArtworkUri: Link(entry, series ? "cover" : "stream_icon"),
                Summary: Text(entry, "plot"),
                Number: (int?)Number(entry, "num"),
                Year: Year(entry, "releaseDate"),
                Rating: Number(entry, "rating"),
                EpgChannelId: Text(entry, "epg_channel_id"),
                ContainerExtension: Text(entry, "container_extension")))
            .ToArray();
    }

    /// <summary>
    /// Any other kind throws before a request is sent.
    /// </summary>
    private static (string Categories, string Items) Actions(MediaKind kind) => kind switch
    {
        MediaKind.Live => ("get_live_categories", "get_live_streams"),
        MediaKind.Movie => ("get_vod_categories", "get_vod_streams"),
        MediaKind.Series => ("get_series_categories", "get_series"),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Xtream lists live channels, movies and series.")
    };
}
