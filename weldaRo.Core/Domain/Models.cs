/*
 * Immutable domain records: stream details with a one-line summary, playback progress, guide
 * programmes that report elapsed fraction, seasons holding episodes, and records pairing setting
 * enum values with display text.
 */
namespace weldaRo.Core.Domain;

/// <summary>
/// Every field defaults to "Unknown", so a partly probed stream still yields a complete Summary.
/// </summary>
public sealed record PlaybackBitstreamInfo(
    string Container = "Unknown",
    string VideoCodec = "Unknown",
    string AudioCodec = "Unknown",
    string Resolution = "Unknown",
    string FrameRate = "Unknown",
    string SourceBitrate = "Unknown",
    string NetworkBitrate = "Unknown",
    string AudioFormat = "Unknown")
{
    /// <summary>
    /// Joins the container, video, audio and network groups with pipes and separates values inside
    /// a group with middle dots.
    /// </summary>
    public string Summary => $"{Container}  |  Video {VideoCodec} · {Resolution} · {FrameRate} · {SourceBitrate}  |  Audio {AudioCodec} · {AudioFormat}  |  Network {NetworkBitrate}";
}

/// <summary>Runtime playback progress.</summary>
public sealed record PlaybackProgress(TimeSpan Position, TimeSpan Duration, TimeSpan Buffered = default);

/// <summary>
/// Each choice record pairs one enum value with a display name and description.
/// </summary>
public sealed record MediaPlayerChoice(MediaPlayerKind Kind, string Name, string Description);

public sealed record ExternalPlayerModeChoice(ExternalPlayerMode Mode, string Name, string Description);

public sealed record ApplicationLayoutChoice(ApplicationLayout Layout, string Name, string Description);

public sealed record PosterGridChoice(PosterGridMode Mode, string Name, string Description);

public sealed record CatalogBrowsingChoice(CatalogBrowsing Browsing, string Name, string Description);

public sealed record MultiScreenModeChoice(MultiScreenMode Mode, string Name, string Description);

public sealed record M3uSourceChoice(M3uSource Source, string Name, string Description);

public sealed record EpgSourceChoice(EpgSource Source, string Name, string Description);

public sealed record LiveStreamFormatChoice(LiveStreamFormat Format, string Name, string Description);

public sealed record Programme(string ChannelId, string Title, DateTimeOffset Start, DateTimeOffset End, string? Description = null)
{
    /// <summary>
    /// Returns the elapsed fraction clamped to 0..1, or 0 when End is not after Start, which avoids
    /// dividing by a zero or negative span; e.g. 20:00–21:00 at 20:15 gives 900/3600 = 0.25.
    /// </summary>
    public double Progress(DateTimeOffset now) => End <= Start ? 0 : Math.Clamp((now - Start).TotalSeconds / (End - Start).TotalSeconds, 0, 1);
}

/// <summary>
/// Carries its episodes as a read-only list alongside its number and name.
/// </summary>
public sealed record Season(string Id, int Number, string Name, IReadOnlyList<Episode> Episodes);
