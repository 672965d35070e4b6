using System.Text.Json;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using weldaRo.Core.Playback;
using weldaRo.Protocols.Stalker;
using weldaRo.Protocols.Xtream;
using static weldaRo.Protocols.JsonFields;

namespace weldaRo.Protocols.Playback;

/// <summary>
/// Finds the stream to play for a catalog item: Xtream streams are addressed by folder, account and
/// id, a Stalker portal mints a link for each play, and an M3U entry already names its stream.
/// </summary>
public sealed class PlaybackSourceResolver : IPlaybackSourceResolver
{
    private readonly HttpClient _http;
    private readonly IProviderRepository _providers;
    private readonly IResumeRepository _resume;
    private readonly StalkerPortalClient _stalker;

    public PlaybackSourceResolver(HttpClient httpClient, IProviderRepository providers, IResumeRepository resume, StalkerPortalClient stalker)
    {
        _http = httpClient;
        _providers = providers;
        _resume = resume;
        _stalker = stalker;
    }

    public async Task<PlaybackSource?> ResolveAsync(ProviderProfile provider, MediaItem item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(item);
        if (provider.Kind == ProviderKind.M3U)
        {
            return item.StreamUri is null ? null : new PlaybackSource(item.StreamUri, item.Name);
        }

        if (item.Kind == MediaKind.Series)
        {
            // A series plays the episode autoplay last moved on to, else its first episode.
            var details = await GetSeriesDetailsAsync(provider, item, cancellationToken).ConfigureAwait(false);
            var episodes = details?.Seasons.SelectMany(season => season.Episodes).ToArray() ?? [];
            var last = await _resume.GetLastEpisodeAsync(provider.Id, item.Id, cancellationToken).ConfigureAwait(false);
            var episode = episodes.FirstOrDefault(candidate => candidate.Id == last) ?? episodes.FirstOrDefault();
            return episode is null || await ResolveAsync(provider, episode, cancellationToken).ConfigureAwait(false) is not { } source
                ? null
                : source with { Description = $"{item.Name} - {episode.Name}" };
        }

        var credentials = await CredentialsAsync(provider, cancellationToken).ConfigureAwait(false);
        if (provider.Kind == ProviderKind.Stalker)
        {
            var link = await _stalker.CreateLinkAsync(provider, credentials, item, cancellationToken).ConfigureAwait(false);
            if (link is null)
            {
                return null;
            }

            // Portal links expire, so the player can ask for a fresh one for the same item.
            StreamHeaderRegistry.SetRenewal(link, token => _stalker.CreateLinkAsync(provider, credentials, item, token));
            return new PlaybackSource(link, item.Name);
        }

        var extension = item.ContainerExtension ?? item.Kind switch
        {
            MediaKind.Live => "ts",
            MediaKind.Movie => await MovieExtensionAsync(provider, credentials, item, cancellationToken).ConfigureAwait(false),
            _ => null
        };
        if (extension is null)
        {
            return null;
        }

        var folder = item.Kind switch { MediaKind.Live => "live", MediaKind.Movie => "movie", _ => "series" };
        var path = $"{folder}/{Uri.EscapeDataString(credentials.Username ?? string.Empty)}/{Uri.EscapeDataString(credentials.Password ?? string.Empty)}/{item.Id}.{extension}";
        return new PlaybackSource(new Uri(provider.Endpoint, path), item.Name);
    }

    public async Task<SeriesDetails?> GetSeriesDetailsAsync(ProviderProfile provider, MediaItem series, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(series);
        switch (provider.Kind)
        {
            case ProviderKind.Stalker:
                return await _stalker.LoadSeriesDetailsAsync(provider, await CredentialsAsync(provider, cancellationToken).ConfigureAwait(false), series, cancellationToken).ConfigureAwait(false);
            case ProviderKind.Xtream:
                break;
            default:
                // An M3U series entry is a single stream; the playlist names no seasons.
                return null;
        }

        var credentials = await CredentialsAsync(provider, cancellationToken).ConfigureAwait(false);
        using var answer = await XtreamClient.QueryAsync(_http, provider, credentials, new() { ["action"] = "get_series_info", ["series_id"] = series.Id }, cancellationToken).ConfigureAwait(false);
        var root = answer.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("episodes", out var bySeason) || bySeason.ValueKind != JsonValueKind.Object)
        {
            return new SeriesDetails([]);
        }

        var named = root.TryGetProperty("seasons", out var seasons) && seasons.ValueKind == JsonValueKind.Array ? seasons.EnumerateArray().ToArray() : [];
        // Episodes are keyed by season number; each carries CategoryId = the series id, which
        // playback uses to remember the last episode of the series.
        return new SeriesDetails(bySeason.EnumerateObject()
            .Select(season => (Number: int.TryParse(season.Name, out var number) ? number : 0, Episodes: season.Value))
            .OrderBy(season => season.Number)
            .Select(season => new SeriesSeason(
                season.Number,
                Text(named.FirstOrDefault(entry => Number(entry, "season_number") == season.Number), "name"),
                XtreamClient.List(season.Episodes).Select(episode => new MediaItem(
                        Text(episode, "id") ?? string.Empty,
                        Text(episode, "title") ?? string.Empty,
                        MediaKind.Episode,
                        series.Id,
                        Number: (int?)Number(episode, "episode_num"),
                        Duration: episode.TryGetProperty("info", out var info) && Number(info, "duration_secs") is { } seconds ? TimeSpan.FromSeconds(seconds) : null,
                        ContainerExtension: Text(episode, "container_extension")))
                    .ToArray()))
            .ToArray());
    }

    /// <summary>
    /// Xtream reports max_connections with the account; the other kinds give no limit.
    /// </summary>
    public async Task<int?> GetConcurrentStreamLimitAsync(ProviderProfile provider, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(provider);
        if (provider.Kind != ProviderKind.Xtream)
        {
            return null;
        }

        var credentials = await CredentialsAsync(provider, cancellationToken).ConfigureAwait(false);
        using var answer = await XtreamClient.QueryAsync(_http, provider, credentials, [], cancellationToken).ConfigureAwait(false);
        return answer.RootElement.ValueKind == JsonValueKind.Object && answer.RootElement.TryGetProperty("user_info", out var user)
            ? (int?)Number(user, "max_connections")
            : null;
    }

    /// <summary>
    /// Movies listed without a container ask the panel's movie details for one.
    /// </summary>
    private async Task<string?> MovieExtensionAsync(ProviderProfile provider, ProviderCredentials credentials, MediaItem movie, CancellationToken cancellationToken)
    {
        using var answer = await XtreamClient.QueryAsync(_http, provider, credentials, new() { ["action"] = "get_vod_info", ["vod_id"] = movie.Id }, cancellationToken).ConfigureAwait(false);
        return answer.RootElement.ValueKind == JsonValueKind.Object && answer.RootElement.TryGetProperty("movie_data", out var data)
            ? Text(data, "container_extension")
            : null;
    }

    private async Task<ProviderCredentials> CredentialsAsync(ProviderProfile provider, CancellationToken cancellationToken) =>
        await _providers.GetCredentialsAsync(provider.Id, cancellationToken).ConfigureAwait(false)
        ?? throw new InvalidOperationException("Provider credentials are unavailable.");
}
