namespace weldaRo.Core.Epg;

/// <summary>
/// One programme from an XMLTV guide: a titled interval that a channel is airing,
/// has aired, or has announced.
/// </summary>
/// <remarks>
/// Times are kept as offsets; conversion to the viewer's local zone happens only
/// when a range is formatted for display.
/// </remarks>
public sealed record EpgEntry(
    string Title,
    string? Description,
    DateTimeOffset StartUtc,
    DateTimeOffset StopUtc)
{
    /// <summary>
    /// Programmes are treated as half-open intervals, so two adjacent entries
    /// never both claim an instant on the boundary.
    /// </summary>
    public bool Covers(DateTimeOffset instant) => instant >= StartUtc && instant < StopUtc;

    /// <summary>
    /// Elapsed share of the programme, or <see langword="null"/> when not on
    /// air or the interval is degenerate. Clamped so a drifting clock cannot
    /// overfill a progress bar.
    /// </summary>
    public double? ProgressAt(DateTimeOffset instant)
    {
        // The stop instant itself is outside the interval, so progress is null there rather than
        // 1.
        if (!Covers(instant))
        {
            return null;
        }

        var total = (StopUtc - StartUtc).TotalSeconds;
        // Zero or negative lengths return null instead of dividing by zero or producing a negative
        // share.
        if (total <= 0)
        {
            return null;
        }

        var elapsed = (instant - StartUtc).TotalSeconds;
        // E.g. 15 minutes into a 60-minute programme gives 0.25.
        return Math.Clamp(elapsed / total, 0, 1);
    }

    /// <summary>
    /// Local wall-clock range, for OSD badges and guide rows.
    /// </summary>
    public string LocalTimeRange() =>
        $"{StartUtc.ToLocalTime():HH:mm} – {StopUtc.ToLocalTime():HH:mm}";
}

/// <summary>
/// What a channel is airing now and what follows, either of which may be
/// unknown. Missing guide data is normal and never an error.
/// </summary>
public sealed record NowNext(EpgEntry? Now, EpgEntry? Next)
{
    /// <summary>
    /// Shared instance for "no guide data"; compare with IsEmpty rather than by reference.
    /// </summary>
    public static readonly NowNext Empty = new(null, null);

    public bool IsEmpty => Now is null && Next is null;
}
