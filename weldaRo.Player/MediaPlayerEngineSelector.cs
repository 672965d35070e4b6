using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;

namespace weldaRo.Player;

/// <summary>
/// The app's one player: it forwards every call to the engine Settings name and relays that
/// engine's state. Engines are resolved only when first selected, so one that cannot start on this
/// machine (FFmpeg without its libraries) fails that selection alone, never the program's start.
/// Engines create WPF elements, so SelectAsync is called on the UI thread, as the view models do.
/// </summary>
public sealed class MediaPlayerEngineSelector : IMediaPlayerEngine
{
    private readonly IServiceProvider _services;
    private readonly ILogger<MediaPlayerEngineSelector> _logger;
    private readonly List<IMediaPlayerEngine> _created = [];
    private IMediaPlayerEngine? _current;
    private bool _disposed;

    public MediaPlayerEngineSelector(IServiceProvider services, ILogger<MediaPlayerEngineSelector> logger)
    {
        _services = services;
        _logger = logger;
    }

    /// <summary>
    /// Until the first selection this is the engine the default settings name, so a view can bind
    /// the player view before anything has been played.
    /// </summary>
    private IMediaPlayerEngine Current => _current ??= Use(Resolve(new AppSettings().MediaPlayer));

    public object View => Current.View;
    public bool IsPlaying => Current.IsPlaying;
    public int Volume { get => Current.Volume; set => Current.Volume = value; }
    public event EventHandler<PlayerStateChangedEventArgs>? StateChanged;

    /// <summary>
    /// Switches to the engine the settings name and applies its settings. The same engine keeps
    /// playing, so the player page can adopt a running preview; a different one starts only after
    /// the old one has stopped, so two never play at once.
    /// </summary>
    public async Task SelectAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Resolved before any await, so the engine and its view are built on the caller's UI thread.
        var engine = Resolve(settings.MediaPlayer);
        if (_current is { } previous && !ReferenceEquals(previous, engine))
        {
            await previous.StopAsync(cancellationToken).ConfigureAwait(false);
            previous.StateChanged -= Relay;
            _logger.LogInformation("Player engine switched to {Engine}", settings.MediaPlayer);
        }
        Configure(engine, settings);
        // A muted preview is heard again once the player page adopts it; settings keep 0..1 and
        // engines take 0..100, so 0.75 becomes 75.
        engine.Volume = (int)Math.Round(Math.Clamp(settings.Volume, 0, 1) * 100);
        _current = Use(engine);
    }

    /// <summary>
    /// The Live TV preview: a live stream, silent when asked. The volume is set before the play, so
    /// not a moment of sound escapes.
    /// </summary>
    public Task PlayAsync(Uri source, bool muted, CancellationToken cancellationToken = default)
    {
        if (muted) Current.Volume = 0;
        return Current.PlayAsync(source, isLive: true, cancellationToken);
    }

    Task IMediaPlayerEngine.PlayAsync(Uri source, bool isLive, CancellationToken cancellationToken)
        => Current.PlayAsync(source, isLive, cancellationToken);

    public Task PauseAsync(CancellationToken cancellationToken = default) => Current.PauseAsync(cancellationToken);
    public Task StopAsync(CancellationToken cancellationToken = default) => Current.StopAsync(cancellationToken);
    public Task SetAudioTrackAsync(int trackId, CancellationToken cancellationToken = default) => Current.SetAudioTrackAsync(trackId, cancellationToken);
    public Task SetSubtitleTrackAsync(int trackId, CancellationToken cancellationToken = default) => Current.SetSubtitleTrackAsync(trackId, cancellationToken);
    public Task SetAspectRatioAsync(string ratio, CancellationToken cancellationToken = default) => Current.SetAspectRatioAsync(ratio, cancellationToken);
    public Task SetAspectModeAsync(AspectMode mode, CancellationToken cancellationToken = default) => Current.SetAspectModeAsync(mode, cancellationToken);
    public Task<IReadOnlyList<PlayerTrackOption>> GetAudioTracksAsync(CancellationToken cancellationToken = default) => Current.GetAudioTracksAsync(cancellationToken);
    public Task<IReadOnlyList<PlayerTrackOption>> GetSubtitleTracksAsync(CancellationToken cancellationToken = default) => Current.GetSubtitleTracksAsync(cancellationToken);
    public Task SetSubtitleAppearanceAsync(SubtitleAppearance appearance, CancellationToken cancellationToken = default) => Current.SetSubtitleAppearanceAsync(appearance, cancellationToken);
    public Task<PlaybackBitstreamInfo> GetBitstreamInfoAsync(CancellationToken cancellationToken = default) => Current.GetBitstreamInfoAsync(cancellationToken);
    public Task<PlaybackProgress> GetProgressAsync(CancellationToken cancellationToken = default) => Current.GetProgressAsync(cancellationToken);
    public Task SeekAsync(double normalizedPosition, CancellationToken cancellationToken = default) => Current.SeekAsync(normalizedPosition, cancellationToken);

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        if (_current is not null) _current.StateChanged -= Relay;
        foreach (var engine in _created) await engine.DisposeAsync().ConfigureAwait(false);
    }

    private IMediaPlayerEngine Resolve(MediaPlayerKind kind)
    {
        IMediaPlayerEngine engine = kind switch
        {
            MediaPlayerKind.FFmpeg => _services.GetRequiredService<FfmpegPlayerEngine>(),
            MediaPlayerKind.External => _services.GetRequiredService<ExternalPlayerEngine>(),
            _ => _services.GetRequiredService<LibMpvPlayerEngine>()
        };
        if (!_created.Contains(engine)) _created.Add(engine);
        return engine;
    }

    /// <summary>Wires the relay once per engine that becomes current.</summary>
    private IMediaPlayerEngine Use(IMediaPlayerEngine engine)
    {
        if (!ReferenceEquals(engine, _current)) engine.StateChanged += Relay;
        return engine;
    }

    private static void Configure(IMediaPlayerEngine engine, AppSettings settings)
    {
        switch (engine)
        {
            case LibMpvPlayerEngine libMpv:
                libMpv.Configure(settings.HardwareDecoding, settings.NetworkCachingMs, settings.AdaptivePlayback, settings.AspectMode, settings.VodCachingSeconds);
                break;
            case FfmpegPlayerEngine ffmpeg:
                ffmpeg.Configure(settings.HardwareDecoding, settings.NetworkCachingMs, settings.AdaptivePlayback, settings.AspectMode);
                break;
            case ExternalPlayerEngine external:
                external.Configure(settings.ExternalPlayerPath, settings.ExternalPlayerArguments, settings.ExternalPlayerMode);
                break;
        }
    }

    // Engines raise on their own threads; subscribers dispatch to the UI themselves.
    private void Relay(object? sender, PlayerStateChangedEventArgs args) => StateChanged?.Invoke(this, args);
}
