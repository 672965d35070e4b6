// Stand-in for the FlyleafLib media library, which no package registry here serves: the stream
// descriptions FfmpegPlayerEngine lists as tracks.
namespace FlyleafLib.MediaFramework.MediaStream;

public abstract class StreamBase
{
    public int StreamIndex { get; init; }
    public string? Title { get; init; }
    public Language? Language { get; init; }
}

public sealed class AudioStream : StreamBase;
public sealed class SubtitlesStream : StreamBase;
