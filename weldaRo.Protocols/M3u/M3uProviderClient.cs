/*
 * Tests and loads M3U playlists that come either from a local file or over HTTP. For local files,
 * TestAsync checks that the file exists, is not empty and is not too large, then counts a sample
 * of entries through the parser; for remote playlists it only looks at the response status.
 * LoadCatalogAsync and CountAsync both go through OpenAsync, which returns a PlaylistReader. That
 * reader owns the StreamReader and, for HTTP, the response, so disposing it releases both.
 * SendAsync builds every HTTP request, adding credentials as query parameters and an optional
 * User-Agent.
 */
using System.Text;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;

namespace weldaRo.Protocols.M3u;

/// <summary>Reads M3U/M3U8 playlists over HTTPS or from a local file; no session.</summary>
public sealed class M3uProviderClient : IProviderClient
{
    private readonly HttpClient _http;
    private readonly M3uParser _parser;
    /// <summary>
    /// TestAsync checks this limit against the file length before counting.
    /// </summary>
    private const long MaxLocalBytes = 256L * 1024 * 1024; // 256 MB guard
    /// <summary>
    /// CountAsync stops as soon as live, movie and series counts together reach this number.
    /// </summary>
    private const int SampleSize = 5000;

    public M3uProviderClient(HttpClient httpClient, M3uParser parser)
    {
        _http = httpClient;
        _parser = parser;
    }

    public ProviderKind Kind => ProviderKind.M3U;

    public async Task<ProviderTestResult> TestAsync(
        ProviderProfile profile,
        ProviderCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);

        if (IsLocalFile(profile.Endpoint))
        {
            var file = new FileInfo(profile.Endpoint.LocalPath);
            if (!file.Exists)
            {
                return new(false, $"No playlist file at {file.FullName}.");
            }

            if (file.Length == 0)
            {
                return new(false, "That playlist file is empty.");
            }

            if (file.Length > MaxLocalBytes)
            {
                // Integer division truncates: a 300,000,000-byte file is reported as 286 MB.
                return new(false, $"That file is {file.Length / 1024 / 1024} MB, which is too large to be a playlist.");
            }

            var counted = await CountAsync(profile, cancellationToken).ConfigureAwait(false);
            var total = counted.Live + counted.Movies + counted.Series;
            if (total == 0)
            {
                return new(false, "That file has no playable entries — is it an M3U playlist?");
            }

            // When Sampled is true, counting stopped at exactly SampleSize entries, so the total
            // is shown with a "+" suffix.
            var detail = counted.Sampled
                ? $"Looks good — {total:N0}+ entries so far ({counted.Live:N0} live · {counted.Movies:N0} movies · {counted.Series:N0} series). The rest is read when you save."
                : $"{total:N0} entries · {counted.Live:N0} live · {counted.Movies:N0} movies · {counted.Series:N0} series.";

            return new(true, detail);
        }

        // Because of ResponseHeadersRead in SendAsync, this returns once the headers arrive and
        // never downloads the body. A missing Content-Length header is reported as "unknown".
        using var response = await SendAsync(profile, credentials, cancellationToken).ConfigureAwait(false);
        return response.IsSuccessStatusCode
            ? new(true, $"Playlist is available ({response.Content.Headers.ContentLength?.ToString() ?? "unknown"} bytes).")
            : new(false, $"Playlist returned HTTP {(int)response.StatusCode}.");
    }

    public async Task<CatalogSnapshot> LoadCatalogAsync(
        ProviderProfile profile,
        ProviderCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);

        using var reader = await OpenAsync(profile, credentials, cancellationToken).ConfigureAwait(false);
        // The using declaration keeps the stream and any HTTP response open until the parser has
        // finished reading.
        var catalog = await _parser.ToCatalogAsync(reader.Reader, cancellationToken).ConfigureAwait(false);
        return new CatalogSnapshot(catalog.Categories, catalog.Items, DateTimeOffset.UtcNow);
    }

    // Stops after SampleSize entries so the check stays fast on large files.
    private async Task<(int Live, int Movies, int Series, bool Sampled)> CountAsync(
        ProviderProfile profile, CancellationToken cancellationToken)
    {
        // Only the local-file branch of TestAsync calls this method, and OpenAsync ignores
        // credentials for files, so empty credentials are enough.
        using var reader = await OpenAsync(
            profile,
            new ProviderCredentials(),
            cancellationToken).ConfigureAwait(false);

        var live = 0;
        var movies = 0;
        var series = 0;
        await foreach (var entry in _parser.ParseAsync(reader.Reader, cancellationToken).ConfigureAwait(false))
        {
            // Any kind other than Movie or Series, including unrecognised ones, is counted as
            // live.
            switch (M3uParser.Classify(entry.Group, entry.Name, entry.StreamUri))
            {
                case MediaKind.Movie: movies++; break;
                case MediaKind.Series: series++; break;
                default: live++; break;
            }

            // The check runs after each increment, so the early return happens at exactly
            // SampleSize entries.
            if (live + movies + series >= SampleSize)
            {
                return (live, movies, series, Sampled: true);
            }
        }

        return (live, movies, series, Sampled: false);
    }

    /// <summary>
    /// IsAbsoluteUri is checked first because Uri.IsFile throws on a relative URI.
    /// </summary>
    private static bool IsLocalFile(Uri endpoint) => endpoint.IsAbsoluteUri && endpoint.IsFile;

    private async Task<PlaylistReader> OpenAsync(
        ProviderProfile profile,
        ProviderCredentials credentials,
        CancellationToken cancellationToken)
    {
        if (IsLocalFile(profile.Endpoint))
        {
            // FileShare.ReadWrite lets the playlist be read while another process still has it
            // open for writing.
            var stream = new FileStream(
                profile.Endpoint.LocalPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite,
                bufferSize: 64 * 1024,
                useAsync: true);

            // There is no HTTP response here, so null is passed. A byte order mark, if present,
            // overrides the UTF-8 default.
            return new PlaylistReader(new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true), null);
        }

        var response = await SendAsync(profile, credentials, cancellationToken).ConfigureAwait(false);
        // Throws on a non-success status; the response is then never wrapped in a PlaylistReader,
        // so it is disposed here.
        try
        {
            response.EnsureSuccessStatusCode();
        }
        catch
        {
            response.Dispose();
            throw;
        }
        // From here on, the returned PlaylistReader owns the response and disposes it.
        var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

        return new PlaylistReader(new StreamReader(body, Encoding.UTF8, detectEncodingFromByteOrderMarks: true), response);
    }

    private async Task<HttpResponseMessage> SendAsync(
        ProviderProfile profile,
        ProviderCredentials credentials,
        CancellationToken cancellationToken)
    {
        var uri = profile.Endpoint;
        // Credentials are appended only when a non-blank username is given; the password is passed
        // along with it as is.
        if (!string.IsNullOrWhiteSpace(credentials.Username))
        {
            uri = ProviderUrl.WithQuery(uri, new Dictionary<string, string?>
            {
                ["username"] = credentials.Username,
                ["password"] = credentials.Password
            });
        }

        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (!string.IsNullOrWhiteSpace(profile.UserAgent))
        {
            // TryAddWithoutValidation stops user-agent strings that the header parser would reject
            // from throwing.
            request.Headers.TryAddWithoutValidation("User-Agent", profile.UserAgent);
        }

        // The caller owns the returned response and must dispose it; the body is streamed later
        // rather than buffered.
        return await _http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Ties the HTTP response's lifetime to the reader over its body, so one using statement frees
    /// both.
    /// </summary>
    private sealed class PlaylistReader : IDisposable
    {
        public PlaylistReader(StreamReader reader, HttpResponseMessage? response)
        {
            Reader = reader;
            _response = response;
        }

        public StreamReader Reader { get; }
        private readonly HttpResponseMessage? _response;

        public void Dispose()
        {
            // The reader is disposed before the response whose content stream it wraps.
            Reader.Dispose();
            _response?.Dispose();
        }
    }
}
