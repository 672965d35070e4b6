// Stand-in for the FlyleafLib media library, which no package registry here serves. This player
// keeps the state machine FfmpegPlayerEngine observes but has no decoder: every open fails with
// an error naming what could not be opened.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using FlyleafLib.MediaFramework.MediaStream;

namespace FlyleafLib.MediaPlayer;

public enum Status { Opening, Failed, Stopped, Paused, Playing, Ended }

public sealed class OpeningArgs : EventArgs { public bool IsSubtitles; }
public sealed class OpenCompletedArgs : EventArgs { public bool IsSubtitles; public string? Error; }
public sealed class BufferingCompletedArgs : EventArgs { public string? Error { get; } }
public sealed class PlaybackStoppedArgs : EventArgs;

public sealed class Player : INotifyPropertyChanged, IDisposable
{
    private Status _status = Status.Stopped;
    private long _curTime;
    private bool _disposed;

    public Player(Config? config = null)
    {
        Config = config ?? new Config();
        Video = new Video(Config);
    }

    public Config Config { get; }
    public Audio Audio { get; } = new();
    public Video Video { get; }
    public Subtitles Subtitles { get; } = new();
    public Status Status
    {
        get => _status;
        private set { if (_status == value) return; _status = value; OnPropertyChanged(); }
    }
    public bool IsPlaying => Status == Status.Playing;
    /// <summary>Ticks; setting it seeks within the known duration.</summary>
    public long CurTime
    {
        get => _curTime;
        set { _curTime = Math.Clamp(value, 0, Duration); OnPropertyChanged(); }
    }
    public long Duration { get; }
    public long BufferedDuration { get; }
    public double BitRate { get; }

    public event EventHandler<OpeningArgs>? Opening;
    public event EventHandler<OpenCompletedArgs>? OpenCompleted;
    // Buffering follows a successful open, which needs a decoder the stand-in lacks, so these two
    // are never raised.
#pragma warning disable CS0067
    public event EventHandler? BufferingStarted;
    public event EventHandler<BufferingCompletedArgs>? BufferingCompleted;
#pragma warning restore CS0067
    public event EventHandler<PlaybackStoppedArgs>? PlaybackStopped;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Opens on a worker thread and reports through the events, as the library does.</summary>
    public void OpenAsync(string url, bool defaultPlaylistItem = true, bool defaultVideo = true, bool defaultAudio = true, bool defaultSubtitles = true)
        => _ = Task.Run(() => Open(url, isSubtitles: false));

    public void OpenAsync(StreamBase stream, bool resync = true, bool defaultAudio = true)
        => _ = Task.Run(() => Open($"stream {stream.StreamIndex}", stream is SubtitlesStream));

    private void Open(string what, bool isSubtitles)
    {
        // A disposed player reports nothing more.
        if (_disposed) return;
        if (!isSubtitles) Status = Status.Opening;
        Opening?.Invoke(this, new OpeningArgs { IsSubtitles = isSubtitles });
        var error = $"The FlyleafLib stand-in has no FFmpeg decoder, so {what} cannot be opened.";
        if (!isSubtitles) Status = Status.Failed;
        OpenCompleted?.Invoke(this, new OpenCompletedArgs { IsSubtitles = isSubtitles, Error = error });
    }

    public void Play() { if (Status == Status.Paused) Status = Status.Playing; }
    public void Pause() { if (Status == Status.Playing) Status = Status.Paused; }

    public void Stop()
    {
        Status = Status.Stopped;
        CurTime = 0;
        PlaybackStopped?.Invoke(this, new PlaybackStoppedArgs());
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class Audio
{
    public int Volume { get; set; } = 100;
    public ObservableCollection<AudioStream> Streams { get; } = [];
    public string? Codec { get; }
    public int SampleRate { get; }
    public int Channels { get; }
}

public sealed class Video(Config config)
{
    /// <summary>Follows the configuration, since nothing is decoded that could fall back.</summary>
    public bool VideoAcceleration => config.Video.VideoAcceleration;
    public string? Codec { get; }
    public int Width { get; }
    public int Height { get; }
    public double FPS { get; }
    public double BitRate { get; }
}

public sealed class Subtitles
{
    public ObservableCollection<SubtitlesStream> Streams { get; } = [];
}
