namespace weldaRo.Core.Domain;

/// <summary>
/// Playback surface used to open new channels, movies, or episodes.
/// </summary>
public enum MediaPlayerKind
{
    /// <summary>libmpv surface.</summary>
    LibMpv = 0,

    /// <summary>Separate external player window.</summary>
    External = 1,

    /// <summary>FFmpeg-based player.</summary>
    FFmpeg = 2,
}
