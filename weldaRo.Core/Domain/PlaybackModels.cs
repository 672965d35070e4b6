/*
 * Immutable records for series seasons with their MediaItem episodes, playback sources, player
 * track choices and subtitle styling.
 */
namespace weldaRo.Core.Domain;

public sealed record SeriesSeason(int Number, string? Name, IReadOnlyList<MediaItem> Episodes);
public sealed record SeriesDetails(IReadOnlyList<SeriesSeason> Seasons);
public sealed record PlaybackSource(Uri Uri, string Description);
public sealed record PlayerTrackOption(int Id, string Name, string? Language = null)
{
    /// <summary>
    /// Replaces the record's generated member listing, so a track shown as text displays only its
    /// Name.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record SubtitleAppearance(int SizePercent = 100, int OpacityPercent = 100, string Color = "White");
