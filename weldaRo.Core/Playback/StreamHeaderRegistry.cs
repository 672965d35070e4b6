using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace weldaRo.Core.Playback;

/// <summary>
/// Per-provider request headers the player must present when opening url list streams.
/// </summary>
/// <remarks>
/// The host is the key, so sibling URLs on the same host resolve the same headers without the
/// source having to thread the map through every consumer.
/// </remarks>
public static class StreamHeaderRegistry
{
    /// <summary>
    /// Host lookups ignore case, so "CDN.host" and "cdn.host" share one header set.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> Hosts =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Renewals are keyed by the exact absolute URI with ordinal comparison, so a renewal applies
    /// to one stream link, not to its host.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Func<CancellationToken, Task<Uri?>>> Renewals =
        new(StringComparer.Ordinal);

    public static void Set(string host, IReadOnlyDictionary<string, string> headers)
    {
        // A blank host or an empty header map is ignored rather than stored, so an existing entry
        // for that host is never cleared by an empty set.
        if (string.IsNullOrWhiteSpace(host) || headers.Count == 0)
        {
            return;
        }

        // A later call for the same host replaces the earlier headers wholesale; maps are never
        // merged.
        Hosts[host] = headers;
    }

    public static IReadOnlyDictionary<string, string>? For(Uri? uri) =>
        uri is not null && Hosts.TryGetValue(uri.Host, out var headers) ? headers : null;

    /// <summary>
    /// Recovery that mints a fresh link for an expired stream.
    /// </summary>
    /// <remarks>
    /// Returns null when the provider cannot produce one.
    /// </remarks>
    public static void SetRenewal(Uri stream, Func<CancellationToken, Task<Uri?>> renewal)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(renewal);
        Renewals[stream.AbsoluteUri] = renewal;
    }

    public static Func<CancellationToken, Task<Uri?>>? RenewalFor(Uri? uri) =>
        uri is not null && Renewals.TryGetValue(uri.AbsoluteUri, out var renewal) ? renewal : null;

    /// <summary>
    /// Drops both header sets and renewals together so a source switch leaves nothing stale behind.
    /// </summary>
    public static void Clear()
    {
        Hosts.Clear();
        Renewals.Clear();
    }
}
