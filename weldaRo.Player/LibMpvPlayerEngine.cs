using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;

namespace weldaRo.Player;

/// <summary>
/// In-process libmpv engine. Native mpv owns a video child HWND and renders with the GPU.
/// </summary>
public sealed class LibMpvPlayerEngine : IMediaPlayerEngine, IAsyncDisposable
{
    private readonly ILogger<LibMpvPlayerEngine> _logger;
    private readonly ILocalPlaybackProxy _proxy;
    private readonly MpvPlayerSurface _surface = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private nint _mpv;
    private CancellationTokenSource? _eventCancellation;
    private Task? _eventLoop;
    private bool _isPlaying;
    private bool _disposed;
    private bool _hardwareDecoding = true;      // default ON: GPU hardware decoding.
    private int _networkCachingMs = 1500;
    private int _vodCachingSeconds = 300;
    private bool _adaptivePlayback = true;
    private AspectMode _aspectMode;
    private int _volume = 80;
    private SubtitleAppearance? _subtitleAppearance;

    public LibMpvPlayerEngine(ILogger<LibMpvPlayerEngine> logger, ILocalPlaybackProxy proxy)
    { _logger = logger; _proxy = proxy; }

    public object View => _surface;
    public bool IsPlaying => _isPlaying;
    /// <summary>
    /// Before initialization the value is kept and handed to mpv as its "volume" option, so a pane
    /// or preview muted before its first play starts silent.
    /// </summary>
    public int Volume { get => (int)Math.Round(GetDouble("volume", _volume)); set { _volume = Math.Clamp(value, 0, 100); SetProperty("volume", _volume.ToString(CultureInfo.InvariantCulture)); } }
    public event EventHandler<PlayerStateChangedEventArgs>? StateChanged;

    /// <summary>Apply user playback preferences; call before <see cref="PlayAsync"/> (or at app launch).</summary>
    public void Configure(bool hardwareDecoding, int networkCachingMs, bool adaptivePlayback = true, AspectMode aspectMode = AspectMode.Fit, int vodCachingSeconds = 300)
    {
        _hardwareDecoding = hardwareDecoding;
        // Clamped here so the cache settings never get a zero or runaway value.
        _networkCachingMs = Math.Clamp(networkCachingMs, 100, 15000);
        _vodCachingSeconds = Math.Clamp(vodCachingSeconds, 10, 3600);
        _adaptivePlayback = adaptivePlayback;
        _aspectMode = aspectMode;
        // Before the context exists the mode is only stored; EnsureInitializedAsync applies it
        // after mpv_initialize.
        if (_mpv != nint.Zero) ApplyAspectMode(aspectMode);
    }

    public async Task PlayAsync(Uri source, bool isLive, CancellationToken cancellationToken = default)
    {
        // Route through the local playback proxy for upstream pooling instead of giving libmpv a raw provider URL.
        // Do NOT announce Opening yet — resolving the proxy (session/login) is slow and, if it throws,
        // no later state would follow Opening, leaving the UI stuck on it.
        var localSource = await _proxy.CreatePlaybackUriAsync(source, isLive, cancellationToken).ConfigureAwait(false);
        // Runs only after the proxy URI is resolved, so a failing proxy call never creates an mpv
        // context or a window handle.
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        // Applied on every play, because one context is reused for live and VOD loads that need
        // different buffer caps.
        ApplyCacheProfile(isLive);
        OnState("Opening");
        Command("loadfile", localSource.AbsoluteUri, "replace");
    }

    private void ApplyCacheProfile(bool isLive)
    {
        // Set as instance options *and* properties. Some mpv builds ignore post-init set_property for the
        // demuxer/cache layer.
        void Set(string option, string value)
        {
            // Written twice on purpose, as a property and as an "options/" property, so the value
            // takes effect on builds that ignore one of the two paths.
            SetProperty(option, value);
            SetProperty("options/" + option, value);
        }

        if (isLive)
        {
            // Example: the default 1500 ms gives "1.5" seconds of readahead; the 0.1 floor cannot
            // take effect after Configure, which clamps to at least 100 ms.
            Set("demuxer-readahead-secs", Math.Max(0.1, _networkCachingMs / 1000.0).ToString("0.###", CultureInfo.InvariantCulture));
            Set("cache-secs", "30");
        }
        else
        {
            var seconds = _vodCachingSeconds.ToString(CultureInfo.InvariantCulture);
            Set("demuxer-readahead-secs", seconds);
            Set("cache-secs", seconds);
        }
    }
    public Task PauseAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The pause state is read back from mpv rather than cached, so the toggle stays right even
        // if the pause was changed elsewhere. Before initialization GetString returns null, which
        // counts as not paused.
        var paused = GetString("pause") == "yes";
        SetProperty("pause", paused ? "no" : "yes");
        OnState(paused ? "Playing" : "Paused");
        return Task.CompletedTask;
    }
    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Keep the mpv context alive (only stop media). Shutdown is handled by DisposeAsync.
        if (_mpv != nint.Zero) Command("stop");
        _isPlaying = false;
        OnState("Stopped");
        return Task.CompletedTask;
    }

    public Task SetAudioTrackAsync(int trackId, CancellationToken cancellationToken = default)
    {
        // A zero or negative id turns audio off.
        SetProperty("aid", trackId <= 0 ? "no" : trackId.ToString());
        return Task.CompletedTask;
    }

    public Task SetSubtitleTrackAsync(int trackId, CancellationToken cancellationToken = default)
    {
        // Only a negative id turns subtitles off, matching the "Off" entry with id -1 from
        // ReadTracks.
        SetProperty("sid", trackId < 0 ? "no" : trackId.ToString());
        return Task.CompletedTask;
    }

    public Task SetAspectRatioAsync(string ratio, CancellationToken cancellationToken = default)
    {
        SetProperty("video-aspect-override", string.IsNullOrWhiteSpace(ratio) ? "no" : ratio);
        return Task.CompletedTask;
    }

    public Task SetAspectModeAsync(AspectMode mode, CancellationToken cancellationToken = default)
    {
        _aspectMode = mode;
        ApplyAspectMode(mode);
        return Task.CompletedTask;
    }

    private void ApplyAspectMode(AspectMode mode)
    {
        switch (mode)
        {
            case AspectMode.Fill:
                // Fill the whole video surface even if the source ratio must be cropped.
                SetProperty("video-aspect-override", "no");
                SetProperty("video-unscaled", "no");
                SetProperty("panscan", "1.0");
                break;
            case AspectMode.Zoom:
                // Keep native picture ratio, then crop part of the overflow.
                SetProperty("video-aspect-override", "no");
                SetProperty("video-unscaled", "no");
                SetProperty("panscan", "0.5");
                break;
            case AspectMode.Original:
                // Render 1:1 with the source frame; the window may letterbox if it is larger.
                SetProperty("video-aspect-override", "no");
                SetProperty("panscan", "0.0");
                SetProperty("video-unscaled", "yes");
                break;
            default:
                // Automatic/source: no forced aspect, no panscan crop, no unscaled 1:1 mode.
                SetProperty("video-aspect-override", "no");
                SetProperty("video-unscaled", "no");
                SetProperty("panscan", "0.0");
                break;
        }
    }

    public Task<IReadOnlyList<PlayerTrackOption>> GetAudioTracksAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<PlayerTrackOption>>(ReadTracks("audio", includeOff: false));

    public Task<IReadOnlyList<PlayerTrackOption>> GetSubtitleTracksAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<PlayerTrackOption>>(ReadTracks("sub", includeOff: true));

    public Task SetSubtitleAppearanceAsync(SubtitleAppearance appearance, CancellationToken cancellationToken = default)
    {
        // Apply customization immediately to the embedded/libass subtitle renderer; it is kept so
        // setup applies one sent before the first play.
        _subtitleAppearance = appearance;
        var scale = Math.Clamp(appearance.SizePercent, 60, 180) / 100.0;
        SetProperty("sub-scale", scale.ToString("0.##", CultureInfo.InvariantCulture));
        // mpv has no subtitle opacity of its own; it is the alpha of sub-color (#AARRGGBB), so 50 %
        // becomes the alpha 80 (hex).
        var alpha = (int)Math.Round(Math.Clamp(appearance.OpacityPercent, 20, 100) * 255 / 100.0);
        // Unknown color names fall back to white.
        var color = appearance.Color switch { "Yellow" => "FFFF00", "Cyan" => "00E5FF", "Green" => "66FF99", _ => "FFFFFF" };
        SetProperty("sub-color", $"#{alpha:X2}{color}");
        return Task.CompletedTask;
    }

    public Task<PlaybackBitstreamInfo> GetBitstreamInfoAsync(CancellationToken cancellationToken = default)
    {
        var width = GetString("width");
        var height = GetString("height");
        // Dimensions stay as mpv's strings; "Unknown" appears when either one is missing.
        var resolution = width != null && height != null ? $"{width}×{height}" : "Unknown";
        var fps = GetDouble("estimated-vf-fps", 0);
        var sampleRate = GetDouble("audio-params/samplerate", 0);
        var channels = GetString("audio-params/channel-count") ?? "?";
        var hwDec = GetString("hwdec-current") ?? "software";
        return Task.FromResult(new PlaybackBitstreamInfo($"{GetString("file-format") ?? "Stream"} · libmpv · {hwDec}", GetString("video-codec") ?? "Unknown", GetString("audio-codec-name") ?? "Unknown", resolution, fps > 0 ? $"{fps:0.##} fps" : "Unknown", "Unknown", "Async HTTP/2 proxy", sampleRate > 0 ? $"{sampleRate / 1000.0:0.#} kHz · {channels} ch" : "Unknown"));
    }


    /// <summary>Snapshot of playback position and buffered media for the transport bar.</summary>
    public Task<PlaybackProgress> GetProgressAsync(CancellationToken cancellationToken = default)
    {
        // time-pos = seconds played into the current file; demuxer-cache-time = highest timestamp buffered ahead.
        var position = TimeSpan.FromSeconds(Math.Max(0, GetDouble("time-pos", 0)));
        var duration = TimeSpan.FromSeconds(Math.Max(0, GetDouble("duration", 0)));       // 0 for live streams
        var buffered = TimeSpan.FromSeconds(Math.Max(0, GetDouble("demuxer-cache-time", 0)));
        return Task.FromResult(new PlaybackProgress(position, duration, buffered));
    }

    public Task SeekAsync(double normalizedPosition, CancellationToken cancellationToken = default)
    {
        // Absolute exact seek to a 0…1 fraction of the known duration. No-op on live (duration is 0).
        var duration = GetDouble("duration", 0);
        if (duration <= 0) return Task.CompletedTask;
        // Example: a 3600 s duration at 0.25 seeks to 900 s; values outside 0…1 are clamped to the
        // start or end.
        var targetSeconds = duration * Math.Clamp(normalizedPosition, 0.0, 1.0);
        Command("seek", targetSeconds.ToString(CultureInfo.InvariantCulture), "absolute", "exact");
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _eventCancellation?.Cancel();
        // Wakes a blocked mpv_wait_event so the event loop sees the cancellation now rather than
        // after its 0.25 s timeout.
        if (_mpv != nint.Zero) MpvNative.mpv_wakeup(_mpv);
        // The loop must finish before the context is destroyed, because it keeps passing _mpv to
        // mpv_wait_event; destroying first would leave it using a freed handle.
        if (_eventLoop is not null) await _eventLoop.ConfigureAwait(false);
        if (_mpv != nint.Zero) MpvNative.mpv_terminate_destroy(_mpv);
        _mpv = nint.Zero;
        _surface.Dispose();
        _eventCancellation?.Dispose();
        _gate.Dispose();
    }

    private async Task EnsureInitializedAsync(CancellationToken cancellationToken)
    {
        // Fast path without the gate; the event loop starts only after mpv_initialize succeeds, so
        // a play that overlaps a first play still configuring the context waits at the gate. The
        // check is repeated under the gate so two concurrent first plays create only one context.
        if (_mpv != nint.Zero && _eventLoop is not null) return;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_mpv != nint.Zero) return;
            // The surface window handle must exist before mpv_create, since "wid" can only be set
            // as an option before mpv_initialize.
            var wid = await _surface.GetHandleAsync(cancellationToken).ConfigureAwait(false);
            _mpv = MpvNative.mpv_create();
            // A zero handle means libmpv could not make a context; the gate is still released by
            // the finally block.
            if (_mpv == nint.Zero) throw new InvalidOperationException("libmpv could not create a playback context.");
            SetOption("wid", wid.ToInt64().ToString(CultureInfo.InvariantCulture));
            SetOption("vo", "gpu-next");
            SetOption("gpu-api", "d3d11");

            // "auto-safe" lets mpv pick the first working hardware decoder; software decode remains the fallback.
            // The decoder in use is reported via hwdec-current.
            SetOption("hwdec", _hardwareDecoding ? "auto-safe" : "no");

            SetOption("osc", "no");
            SetOption("input-default-bindings", "no");
            SetOption("terminal", "no");
            SetOption("idle", "yes");
            SetOption("keep-open", "no");

            // cache=yes keeps a shared worker buffer warm so switches after an initial load do not restart
            // from zero.
            SetOption("cache", "yes");
            // Since mpv 0.38 "background" picks a mode and the colour has its own option.
            SetOption("background-color", "#000000");
            SetOption("volume", _volume.ToString(CultureInfo.InvariantCulture));

            // Initial priming profile; ApplyCacheProfile() then chooses the live or VOD cap.
            SetOption("demuxer-readahead-secs", Math.Max(0.1, _networkCachingMs / 1000.0).ToString("0.###", CultureInfo.InvariantCulture));
            SetOption("demuxer-max-bytes", "256MiB");

            if (_adaptivePlayback)
            {
                SetOption("hls-bitrate", "max");
                SetOption("framedrop", "vo");
                SetOption("cache-secs", "30");
            }
            else
            {
                SetOption("hls-bitrate", "max");
                SetOption("framedrop", "no");
            }

            // Every SetOption above must come before this call; afterwards options can only change
            // through properties.
            var initResult = MpvNative.mpv_initialize(_mpv);
            if (initResult < 0)
            {
                // The failed context is destroyed, so the next play creates a new one.
                MpvNative.mpv_terminate_destroy(_mpv);
                _mpv = nint.Zero;
                throw new InvalidOperationException($"libmpv initialization failed ({initResult}).");
            }
            // --wid must be supplied during initialize. Apply only aspect controls at runtime (Fill/Zoom/Original)
            // so audio/subtitle settings can be changed live while playback is running.
            ApplyAspectMode(_aspectMode);
            if (_subtitleAppearance is not null) _ = SetSubtitleAppearanceAsync(_subtitleAppearance);
            _eventCancellation = new CancellationTokenSource();
            // The loop is started with CancellationToken.None so it always starts and ends only
            // through _eventCancellation, which DisposeAsync cancels.
            _eventLoop = Task.Run(() => EventLoop(_eventCancellation.Token), CancellationToken.None);
        }
        finally { _gate.Release(); }
    }

    private void EventLoop(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && _mpv != nint.Zero)
        {
            // The 0.25 s timeout bounds how long the loop can go before it sees cancellation if no
            // wakeup arrives; a zero pointer is skipped defensively.
            var pointer = MpvNative.mpv_wait_event(_mpv, 0.25);
            if (pointer == nint.Zero) continue;
            var mpvEvent = Marshal.PtrToStructure<MpvEvent>(pointer);
            // Event ids not listed in MpvEventId are ignored. The handlers run on the event loop
            // thread, so StateChanged subscribers are not called on the UI thread.
            switch ((MpvEventId)mpvEvent.EventId)
            {
                case MpvEventId.StartFile: OnState("Opening"); break;
                case MpvEventId.EndFile:
                    _isPlaying = false;
                    // mpv_event_end_file begins with int reason and int error. Only reason 0 (end of
                    // file) is an end and 4 a failure; a stop or a replacing loadfile also ends the
                    // old file, and must not advance or reconnect.
                    var reason = mpvEvent.Data == nint.Zero ? 0 : Marshal.ReadInt32(mpvEvent.Data);
                    if (reason == 0) OnState("Ended");
                    else if (reason == 4) OnState("Error", $"libmpv could not play the stream ({Marshal.ReadInt32(mpvEvent.Data, 4)}).");
                    break;
                case MpvEventId.FileLoaded: _isPlaying = true; OnState("Playing"); break;
                case MpvEventId.Idle: _isPlaying = false; break;
                case MpvEventId.VideoReconfig:
                case MpvEventId.AudioReconfig:
                    OnState("TracksChanged");
                    break;
                case MpvEventId.PlaybackRestart: _isPlaying = true; OnState("Playing"); break;
            }
        }
    }

    private List<PlayerTrackOption> ReadTracks(string type, bool includeOff)
    {
        // Subtitles get a leading "Off" entry with id -1; audio gets none because 0 and below also
        // disable audio in SetAudioTrackAsync.
        var items = includeOff ? new List<PlayerTrackOption> { new(-1, "Off", null) } : [];
        // "track-list/count" is read as a number; any value that can't be parsed gives 0 and an
        // empty list apart from "Off".
        var count = (int)GetDouble("track-list/count", 0);
        for (var i = 0; i < count; i++)
        {
            if (!string.Equals(GetString($"track-list/{i}/type"), type, StringComparison.OrdinalIgnoreCase)) continue;
            if (!int.TryParse(GetString($"track-list/{i}/id"), out var id)) continue;
            var title = GetString($"track-list/{i}/title");
            var lang = GetString($"track-list/{i}/lang");
            var label = string.Join(" · ", new[] { title, lang }.Where(value => !string.IsNullOrWhiteSpace(value)));
            // When a track has neither a title nor a language, the label falls back to the type
            // and id, for example "sub 3".
            items.Add(new PlayerTrackOption(id, string.IsNullOrWhiteSpace(label) ? $"{type} {id}" : label, lang));
        }
        return items;
    }

    private void SetOption(string name, string value)
    {
        var result = MpvNative.mpv_set_option_string(_mpv, name, value);
        // Rejected options are only logged, so an unsupported option never stops initialization.
        if (result < 0) _logger.LogWarning("libmpv rejected option {Option}={Value} ({Error})", name, value, result);
    }

    private void SetProperty(string name, string value)
    {
        if (_mpv != nint.Zero) MpvNative.mpv_set_property_string(_mpv, name, value);
    }

    private string? GetString(string name)
    {
        if (_mpv == nint.Zero) return null;
        var pointer = MpvNative.mpv_get_property_string(_mpv, name);
        if (pointer == nint.Zero) return null;
        // A string from mpv_get_property_string belongs to mpv and must be released with mpv_free,
        // not with a .NET allocator, after it is copied into a managed string.
        try { return Marshal.PtrToStringUTF8(pointer); }
        finally { MpvNative.mpv_free(pointer); }
    }

    private double GetDouble(string name, double fallback)
        => double.TryParse(GetString(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    private void Command(params string[] arguments)
    {
        if (_mpv == nint.Zero) return;
        // Allocate one IntPtr slot per argument PLUS one trailing NULL terminator that libmpv requires.
        var allocated = new nint[arguments.Length + 1];
        var pointers = nint.Zero;
        try
        {
            for (var i = 0; i < arguments.Length; i++)
                allocated[i] = Marshal.StringToCoTaskMemUTF8(arguments[i]);
            // The array of pointers is copied into unmanaged memory because mpv_command takes a
            // raw char** rather than a managed array.
            pointers = Marshal.AllocHGlobal(nint.Size * allocated.Length);
            Marshal.Copy(allocated, 0, pointers, allocated.Length);
            var result = MpvNative.mpv_command(_mpv, pointers);
            if (result < 0) throw new InvalidOperationException($"libmpv command failed ({result}).");
        }
        finally
        {
            // Runs even when mpv_command fails or an allocation throws partway, so every string
            // already allocated is freed; slots never filled stay zero and are skipped.
            foreach (var pointer in allocated) if (pointer != nint.Zero) Marshal.FreeCoTaskMem(pointer);
            if (pointers != nint.Zero) Marshal.FreeHGlobal(pointers);
        }
    }

    private void OnState(string state, string? error = null)
    {
        _logger.LogInformation("libmpv state {State}", state);
        StateChanged?.Invoke(this, new PlayerStateChangedEventArgs(state, error));
    }

    /// <summary>
    /// These values must match libmpv's event id numbers; a wrong value silently routes or drops
    /// events.
    /// </summary>
    private enum MpvEventId
    {
        StartFile = 6,
        EndFile = 7,
        FileLoaded = 8,
        Idle = 11,
        VideoReconfig = 17,
        AudioReconfig = 18,
        PlaybackRestart = 21
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MpvEvent { public int EventId; public int Error; public ulong ReplyUserdata; public nint Data; }

    private static class MpvNative
    {
        private const string Library = "libmpv-2.dll";
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern nint mpv_create();
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int mpv_initialize(nint context);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int mpv_set_option_string(nint context, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int mpv_set_property_string(nint context, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint mpv_get_property_string(nint context, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int mpv_command(nint context, nint arguments);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern nint mpv_wait_event(nint context, double timeout);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void mpv_wakeup(nint context);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void mpv_free(nint data);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void mpv_terminate_destroy(nint context);
    }
}
