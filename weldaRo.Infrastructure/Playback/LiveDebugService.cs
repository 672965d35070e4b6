/*
 * Keeps diagnostic entries in a bounded in-memory queue while capture is on, and masks credentials
 * in messages and URLs before storing them. Write builds an entry, enqueues it, drops the oldest
 * entries beyond 2,000 and then raises EntryAdded. Clear empties the queue and raises Cleared, and
 * Snapshot copies the queue for readers.
 */
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using weldaRo.Security;

namespace weldaRo.Infrastructure.Playback;

public sealed partial class LiveDebugService : ILiveDebugService
{
    private const int MaximumEntries = 2_000;
    private readonly ConcurrentQueue<LiveDebugEntry> _entries = new();
    private volatile bool _isEnabled;

    public event EventHandler<LiveDebugEntry>? EntryAdded;
    public event EventHandler? Cleared;

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // The flag is set before the notice is written because Write returns early while
            // capture is off, so the notice appears only on a change from off to on.
            if (_isEnabled == value) return;
            _isEnabled = value;
            if (value) Write(LiveDebugLevel.Info, "SYSTEM", "CAPTURE", "Live diagnostics capture enabled.");
        }
    }

    public IReadOnlyList<LiveDebugEntry> Snapshot() => _entries.ToArray();

    public void Write(LiveDebugLevel level, string area, string eventName, string message, Uri? url = null, int? statusCode = null, long? bytes = null, TimeSpan? elapsed = null)
    {
        if (!_isEnabled) return;
        var entry = new LiveDebugEntry(DateTimeOffset.Now, level, area, eventName, SanitizeText(message),
            url is null ? string.Empty : SanitizeUrl(url), statusCode, bytes, elapsed?.TotalMilliseconds is { } ms ? (long)ms : null);
        _entries.Enqueue(entry);
        while (_entries.Count > MaximumEntries) _entries.TryDequeue(out _);
        EntryAdded?.Invoke(this, entry);
    }

    public void Clear()
    {
        while (_entries.TryDequeue(out _)) { }
        Cleared?.Invoke(this, EventArgs.Empty);
    }

    private static string SanitizeUrl(Uri uri) => SanitizeText(uri.AbsoluteUri);

    private static string SanitizeText(string value)
        => SecretRedactor.Redact(XtreamCredentialsInPath().Replace(value, "$1[USER]/[PASSWORD]/"));

    [GeneratedRegex("(?i)(/(?:live|movie|series)/)[^/]+/[^/]+/")]
    private static partial Regex XtreamCredentialsInPath();
}
