using System.Text.Json;
using System.Xml;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using weldaRo.Core.Epg;
using weldaRo.Protocols.Stalker;
using weldaRo.Protocols.XmlTv;

namespace weldaRo.Protocols.Epg;

/// <summary>
/// Reads one XMLTV guide, the provider's or a custom one, once until <see cref="Clear"/>, and
/// answers each channel from it by the channel's tvg-id; a Stalker portal is asked for each
/// channel's guide instead. A guide that cannot be read gives no entries, because missing guide
/// data is normal and never an error.
/// </summary>
public sealed class EpgService : IEpgService
{
    private readonly HttpClient _http;
    private readonly ISettingsStore _settings;
    private readonly IProviderRepository _providers;
    private readonly StalkerPortalClient _portal;
    private readonly XmlTvParser _parser = new();
    private readonly Lock _sync = new();
    private Uri? _source;
    private Task<IReadOnlyDictionary<string, IReadOnlyList<EpgEntry>>>? _guide;

    public EpgService(HttpClient httpClient, ISettingsStore settings, IProviderRepository providers, StalkerPortalClient portal)
    {
        _http = httpClient;
        _settings = settings;
        _providers = providers;
        _portal = portal;
    }

    public async Task<IReadOnlyList<EpgEntry>> GetAsync(ProviderProfile provider, MediaItem channel, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(channel);

        var settings = await _settings.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (!settings.EnableEpg)
        {
            return [];
        }

        // A portal knows its channels by their own id; many send no tvg-id at all.
        if (settings.EpgSource == EpgSource.Provider && provider.Kind == ProviderKind.Stalker)
        {
            return await PortalGuideAsync(provider, channel, cancellationToken).ConfigureAwait(false);
        }

        if (string.IsNullOrWhiteSpace(channel.EpgChannelId))
        {
            return [];
        }

        var source = await SourceAsync(settings, provider, cancellationToken).ConfigureAwait(false);
        if (source is null)
        {
            return [];
        }

        try
        {
            // The read is shared and not cancelled with one channel's request, so switching
            // channels while a large guide downloads does not start the download again.
            var guide = await GuideFor(source).WaitAsync(cancellationToken).ConfigureAwait(false);
            return guide.TryGetValue(channel.EpgChannelId, out var entries) ? entries : [];
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or XmlException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return [];
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _source = null;
            _guide = null;
        }
    }

    /// <summary>
    /// A custom URL falls back to the one set on the provider; the provider's own guide is
    /// <c>xmltv.php</c> with the stored credentials for Xtream, and the provider's URL otherwise.
    /// </summary>
    private async Task<Uri?> SourceAsync(AppSettings settings, ProviderProfile provider, CancellationToken cancellationToken)
    {
        if (settings.EpgSource == EpgSource.Xmltv)
        {
            return Absolute(settings.CustomEpgUrl) ?? Absolute(provider.EpgUrl);
        }

        if (provider.Kind != ProviderKind.Xtream)
        {
            return Absolute(provider.EpgUrl);
        }

        var credentials = await _providers.GetCredentialsAsync(provider.Id, cancellationToken).ConfigureAwait(false);
        return ProviderUrl.WithQuery(new Uri(provider.Endpoint, "xmltv.php"), new Dictionary<string, string?>
        {
            ["username"] = credentials?.Username,
            ["password"] = credentials?.Password
        });
    }

    private async Task<IReadOnlyList<EpgEntry>> PortalGuideAsync(ProviderProfile provider, MediaItem channel, CancellationToken cancellationToken)
    {
        try
        {
            var credentials = await _providers.GetCredentialsAsync(provider.Id, cancellationToken).ConfigureAwait(false);
            return credentials is null ? [] : await _portal.LoadShortEpgAsync(provider, credentials, channel.Id, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or InvalidOperationException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return [];
        }
    }

    private static Uri? Absolute(string? value) =>
        Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? uri : null;

    private Task<IReadOnlyDictionary<string, IReadOnlyList<EpgEntry>>> GuideFor(Uri source)
    {
        lock (_sync)
        {
            // A failed read is not kept, so the next channel tries the guide again.
            if (_guide is null || _guide.IsFaulted || _guide.IsCanceled || _source != source)
            {
                _source = source;
                _guide = ReadAsync(source);
            }

            return _guide;
        }
    }

    private async Task<IReadOnlyDictionary<string, IReadOnlyList<EpgEntry>>> ReadAsync(Uri source)
    {
        using var response = await _http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);

        // XMLTV ids are matched without regard to case, since playlists and guides often differ in
        // how they spell the same id.
        var guide = new Dictionary<string, List<EpgEntry>>(StringComparer.OrdinalIgnoreCase);
        await foreach (var programme in _parser.ParseAsync(body).ConfigureAwait(false))
        {
            if (!guide.TryGetValue(programme.ChannelId, out var entries))
            {
                guide[programme.ChannelId] = entries = [];
            }

            entries.Add(new EpgEntry(programme.Title, programme.Description, programme.Start.ToUniversalTime(), programme.End.ToUniversalTime()));
        }

        return guide.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<EpgEntry>)pair.Value, StringComparer.OrdinalIgnoreCase);
    }
}
