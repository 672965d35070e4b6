// Stand-in for the FlyleafLib media library, which no package registry here serves. It holds only
// the types and members weldaRo's FfmpegPlayerEngine calls, written from those calls; it decodes
// and renders nothing.
using System.Globalization;

namespace FlyleafLib;

/// <summary>
/// The process-wide FFmpeg loader. Like the library it stands in for, it refuses to start when the
/// FFmpeg folder holds no FFmpeg libraries.
/// </summary>
public static class Engine
{
    public static bool IsLoaded { get; private set; }

    public static void Start(EngineConfig? config = null)
    {
        var path = (config ?? new EngineConfig()).FFmpegPath;
        // avcodec is the library every FFmpeg build ships, so its absence means the folder is not
        // an FFmpeg installation.
        if (!Directory.Exists(path) || !Directory.EnumerateFiles(path, "avcodec*").Any())
            throw new DllNotFoundException($"Loading FFmpeg libraries from '{path}' failed.");
        IsLoaded = true;
    }
}

public sealed class EngineConfig
{
    public string FFmpegPath { get; set; } = "FFmpeg";
    public string PluginsPath { get; set; } = "Plugins";
}

public sealed class Config
{
    public PlayerConfig Player { get; } = new();
    public DecoderConfig Decoder { get; } = new();
    public VideoConfig Video { get; } = new();
    public SubtitlesConfig Subtitles { get; } = new();

    public sealed class PlayerConfig
    {
        /// <summary>Ticks buffered before playback starts.</summary>
        public long MinBufferDuration { get; set; } = TimeSpan.FromMilliseconds(500).Ticks;
    }

    public sealed class DecoderConfig
    {
        public bool LowDelay { get; set; }
    }

    public sealed class VideoConfig
    {
        public bool VideoAcceleration { get; set; } = true;
        public AspectRatio AspectRatio { get; set; } = AspectRatio.Keep;
    }

    public sealed class SubtitlesConfig
    {
        public bool Enabled { get; set; } = true;
    }
}

/// <summary>
/// A display ratio; the negative numerators mark the two modes that are not ratios.
/// </summary>
public readonly struct AspectRatio
{
    public static readonly AspectRatio Keep = new(-1, 1);
    public static readonly AspectRatio Fill = new(-2, 1);

    public AspectRatio(double num, double den) { Num = num; Den = den; }

    /// <summary>Reads "21:9", "16/9" or a plain ratio such as "2.35".</summary>
    public AspectRatio(string value)
    {
        var parts = value.Split(':', '/');
        Num = double.Parse(parts[0], CultureInfo.InvariantCulture);
        Den = parts.Length > 1 ? double.Parse(parts[1], CultureInfo.InvariantCulture) : 1;
    }

    public double Num { get; }
    public double Den { get; }
}

public sealed class Language(string englishName)
{
    public override string ToString() => englishName;
}
