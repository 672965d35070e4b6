namespace weldaRo.Core.Epg;

/// <summary>
/// Pure queries over an already-loaded programme list.
/// </summary>
/// <remarks>
/// Kept free of I/O and UI; callers own loading, caching and invalidation.
/// </remarks>
public static class EpgGuide
{
    /// <summary>
    /// The programme airing at <paramref name="instant"/> (or nothing), and
    /// the one immediately after it.
    /// </summary>
    /// <remarks>
    /// When a programme is airing, Next is the first one starting at or after
    /// its end. When now is unknown, Next is the first programme starting from
    /// the instant.
    /// </remarks>
    public static NowNext ResolveNowNext(IEnumerable<EpgEntry>? entries, DateTimeOffset instant)
    {
        if (entries is null)
        {
            return NowNext.Empty;
        }

        // Sorting by start makes the first-match searches below pick the earliest qualifying
        // programme regardless of feed order.
        var ordered = entries.OrderBy(static entry => entry.StartUtc).ToArray();
        if (ordered.Length == 0)
        {
            return NowNext.Empty;
        }

        // When entries overlap, the one that started latest wins as now.
        var now = ordered.LastOrDefault(entry => entry.Covers(instant));
        // Next after a known programme must start at or after its stop, so an overlapping entry is
        // skipped rather than shown as next.
        var next = now is null
            ? ordered.FirstOrDefault(entry => entry.StartUtc >= instant)
            : ordered.FirstOrDefault(entry => entry.StartUtc >= now.StopUtc);

        return new NowNext(now, next);
    }

    /// <summary>
    /// Programmes not yet over at <paramref name="instant"/>, in chronological
    /// order.
    /// </summary>
    public static IReadOnlyList<EpgEntry> Upcoming(IEnumerable<EpgEntry>? entries, DateTimeOffset instant) =>
        entries?.Where(entry => entry.StopUtc > instant)
               .OrderBy(static entry => entry.StartUtc)
               .ToArray()
        ?? Array.Empty<EpgEntry>();
}
