/*
 * Runs one playback screen. It opens a stream through the player engine, waits for the engine to
 * report Playing or a failure, then applies a remembered position and loads audio and subtitle
 * tracks. A one-second dispatcher timer polls progress and, when enabled, stream information. It
 * feeds the time texts, the progress value and three proportional column widths, and records the
 * last position and duration that resume saving and autoplay read. Engine state events are moved
 * onto the UI dispatcher, where they update status, load tracks, reconnect live streams, and save
 * the resume point and advance for on-demand items. DeactivateAsync saves progress, invalidates
 * pending async work, unhooks the timer and events and stops the player.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using weldaRo.App.Mvvm;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using weldaRo.Core.Playback;
using weldaRo.Player;

namespace weldaRo.App.ViewModels;

public sealed class PlaybackViewModel : ObservableObject
{
    /// <summary>
    /// Shared by every command; its StateChanged event is subscribed in the constructor and removed
    /// in DeactivateAsync.
    /// </summary>
    private readonly IMediaPlayerEngine _player;
    private readonly ISettingsStore _settingsStore;
    private readonly DispatcherTimer _diagnosticsTimer;
    /// <summary>
    /// Turns a live channel into a playable source; when null, channel tuning and reconnects both
    /// return without doing anything.
    /// </summary>
    private readonly Func<MediaItem, Task<PlaybackSource>>? _liveSourceResolver;
    /// <summary>
    /// Resume saving, autoplay and download removal each return early when their optional
    /// dependency is null.
    /// </summary>
    private readonly IResumeRepository? _resume;
    private readonly IDownloadService? _downloads;
    private readonly PlaybackContinuation? _continuation;
    private readonly ReconnectPolicy _reconnectPolicy;
    /// <summary>
    /// Sampled by the timer tick, so SaveResumeAsync and AdvanceToNextAsync see values up to a
    /// second behind the player.
    /// </summary>
    private TimeSpan _lastPosition;
    private TimeSpan _lastDuration;
    /// <summary>
    /// Lets ApplyResumeAsync act once per StartAsync call, which resets it.
    /// </summary>
    private bool _resumeApplied;
    /// <summary>
    /// Stops a second end event from starting another advance while the next item is still
    /// resolving.
    /// </summary>
    private bool _advancing;
    /// <summary>
    /// Reconnects tried since the last good start; StartAsync, TuneLiveChannelAsync and a
    /// successful reconnect reset it to zero.
    /// </summary>
    private int _reconnectAttempt;

    /// <summary>
    /// Fractions of the duration: progress at or below 2% or at or above 95% is treated as not
    /// started or finished, and no resume point is kept.
    /// </summary>
    private const double MinimumResumeProgress = 0.02;
    private const double CompletedProgress = 0.95;
    private AppSettings _settings;
    private double _progress;
    /// <summary>
    /// The last opened source and its live flag, reused when the primary button restarts playback
    /// after a stop.
    /// </summary>
    private Uri? _lastSource;
    private bool _lastSourceIsLive;
    private PlayerTrackOption? _selectedAudioTrack;
    private PlayerTrackOption? _selectedSubtitleTrack;
    private bool _isSubtitleSettingsOpen;
    /// <summary>
    /// While true, assigning the selected tracks does not reach the engine, and a second
    /// LoadTracksAsync returns at once.
    /// </summary>
    private bool _loadingTracks;
    /// <summary>
    /// The tick handler is async void and awaits the engine, so this flag drops ticks that arrive
    /// before the previous one finishes.
    /// </summary>
    private bool _refreshingDiagnostics;
    /// <summary>
    /// Set once by DeactivateAsync; async continuations check it and stop touching the player or
    /// status.
    /// </summary>
    private bool _deactivated;
    private int _subtitleSizePercent;
    private int _subtitleOpacityPercent;
    private string _subtitleColor;
    private MediaItem _item;
    private MediaItem? _selectedLiveChannel;
    /// <summary>
    /// Lets the constructor set the first selected channel without starting a tune.
    /// </summary>
    private bool _loadingLiveChannel;
    /// <summary>
    /// Bumped by every tune and by DeactivateAsync; tune and reconnect work captures it and quits
    /// when it no longer matches.
    /// </summary>
    private int _liveChannelVersion;
    private string _status = "Preparing playback...";
    private string _bitstreamInfo = "Waiting for stream information...";
    private string _positionText = "0:00";
    private string _durationText = "0:00";
    private bool _isBuffering = true;
    /// <summary>
    /// The level unmute restores when no volume was saved by a mute yet.
    /// </summary>
    private int _volumeBeforeMute = 80;
    private bool _isStopped = true;
    private GridLength _playedColumn = new(0, GridUnitType.Star);
    private GridLength _bufferedColumn = new(0, GridUnitType.Star);
    private GridLength _unbufferedColumn = new(1, GridUnitType.Star);

    public ObservableCollection<PlayerTrackOption> AudioTracks { get; }
        = new();

    public ObservableCollection<PlayerTrackOption> SubtitleTracks { get; }
        = new();

    public ObservableCollection<MediaItem> LiveChannels { get; }
        = new();

    public IReadOnlyList<string> SubtitleColors { get; }
        = new[] { "White", "Yellow", "Cyan", "Green" };

    public PlaybackViewModel(
        MediaItem item,
        IMediaPlayerEngine player,
        AppSettings settings,
        ISettingsStore settingsStore,
        IReadOnlyList<MediaItem>? liveChannels = null,
        Func<MediaItem, Task<PlaybackSource>>? liveSourceResolver = null,
        IResumeRepository? resume = null,
        PlaybackContinuation? continuation = null,
        IDownloadService? downloads = null)
    {
        _downloads = downloads;
        _item = item;
        _player = player;
        _settings = settings;
        _settingsStore = settingsStore;
        _liveSourceResolver = liveSourceResolver;
        _resume = resume;
        _continuation = continuation;
        // The policy gets the attempt count from the settings passed in here; TryReconnectAsync
        // counts against the same setting.
        _reconnectPolicy = new ReconnectPolicy(settings.ReconnectAttempts);
        _subtitleSizePercent = settings.SubtitleSizePercent;
        _subtitleOpacityPercent = settings.SubtitleOpacityPercent;
        _subtitleColor = settings.SubtitleColor;
        PlayerView = player.View;
        PlayPauseCommand = new AsyncRelayCommand(_ => _player.PauseAsync());
        StopCommand = new AsyncRelayCommand(_ => _player.StopAsync());
        PrimaryPlaybackCommand = new AsyncRelayCommand(_ => TogglePrimaryPlaybackAsync());
        MuteCommand = new RelayCommand(_ => ToggleMute());
        ToggleSubtitleSettingsCommand = new RelayCommand(_ =>
            IsSubtitleSettingsOpen = !IsSubtitleSettingsOpen);
        ApplySubtitleAppearanceCommand = new AsyncRelayCommand(_ =>
            ApplySubtitleAppearanceAsync());
        // Removed again in DeactivateAsync, so the view model stays subscribed to the engine until
        // it is deactivated.
        _player.StateChanged += PlayerStateChanged;
        _diagnosticsTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _diagnosticsTimer.Tick += DiagnosticsTimerTick;
        // The tick records position and duration, so it runs whatever the information setting says;
        // only the information text follows the setting.
        _diagnosticsTimer.Start();
        if (liveChannels is not null)
        {
            foreach (var channel in liveChannels)
            {
                LiveChannels.Add(channel);
            }

            // The flag keeps the setter from tuning the channel being opened; if the item is not
            // in the list, the first channel is only selected, not tuned.
            _loadingLiveChannel = true;
            SelectedLiveChannel = LiveChannels.FirstOrDefault(channel => channel.Id == item.Id)
                ?? LiveChannels.FirstOrDefault();
            _loadingLiveChannel = false;
        }
    }

    public MediaItem Item
    {
        get => _item;
        private set
        {
            // Set returns false on an unchanged value, so the derived Title and HeaderDetails are
            // raised only on a real change.
            if (!Set(ref _item, value)) return;
            Raise(nameof(Title));
            Raise(nameof(HeaderDetails));
        }
    }

    public string Title => Item.Name;
    public bool IsLive => Item.Kind == MediaKind.Live;
    public bool IsOnDemand => !IsLive;
    public object? PlayerView { get; }

    public string Status
    {
        get => _status;
        private set
        {
            if (!Set(ref _status, value)) return;
            Raise(nameof(HeaderDetails));
        }
    }

    /// <summary>
    /// For an extension "mkv" and status "Playing" this gives "MKV | Playing"; a blank extension
    /// gives "STREAM | Playing".
    /// </summary>
    public string HeaderDetails =>
        (string.IsNullOrWhiteSpace(Item.ContainerExtension) ? "STREAM" : Item.ContainerExtension.ToUpperInvariant()) + " | " + Status;

    public string BitstreamInfo
    {
        get => _bitstreamInfo;
        private set => Set(ref _bitstreamInfo, value);
    }
    public string PositionText
    {
        get => _positionText;
        private set => Set(ref _positionText, value);
    }

    public string DurationText
    {
        get => _durationText;
        private set => Set(ref _durationText, value);
    }

    public bool IsBuffering
    {
        get => _isBuffering;
        private set => Set(ref _isBuffering, value);
    }
    public double Progress
    {
        get => _progress;
        private set => Set(ref _progress, value);
    }

    /// <summary>Column widths proportional to the playback position, the buffered
    /// range ahead of it and the unbuffered remainder.</summary>
    public GridLength PlayedColumn
    {
        get => _playedColumn;
        private set => Set(ref _playedColumn, value);
    }

    public GridLength BufferedColumn
    {
        get => _bufferedColumn;
        private set => Set(ref _bufferedColumn, value);
    }

    public GridLength UnbufferedColumn
    {
        get => _unbufferedColumn;
        private set => Set(ref _unbufferedColumn, value);
    }

    public string PrimaryActionGlyph => _isStopped ? "\uE768" : "\uE71A";
    public string PrimaryActionLabel => _isStopped ? "Play" : "Stop";
    public bool ShowBitstreamInfo => _settings.ShowPlaybackBitstreamInfo;

    public PlayerTrackOption? SelectedAudioTrack
    {
        get => _selectedAudioTrack;
        set
        {
            // No engine call for an unchanged value, a null or a selection made while tracks load.
            if (!Set(ref _selectedAudioTrack, value) || _loadingTracks || value is null) return;
            _ = SelectAudioTrackAsync(value.Id);
        }
    }

    public PlayerTrackOption? SelectedSubtitleTrack
    {
        get => _selectedSubtitleTrack;
        set
        {
            if (!Set(ref _selectedSubtitleTrack, value) || _loadingTracks || value is null) return;
            _ = SelectSubtitleTrackAsync(value.Id);
        }
    }

    public bool IsSubtitleSettingsOpen
    {
        get => _isSubtitleSettingsOpen;
        set => Set(ref _isSubtitleSettingsOpen, value);
    }

    public int SubtitleSizePercent
    {
        get => _subtitleSizePercent;
        // Out-of-range input is stored clamped, so 200 becomes 180 and 40 becomes 60.
        set => Set(ref _subtitleSizePercent, Math.Clamp(value, 60, 180));
    }

    public int SubtitleOpacityPercent
    {
        get => _subtitleOpacityPercent;
        set => Set(ref _subtitleOpacityPercent, Math.Clamp(value, 20, 100));
    }

    public string SubtitleColor
    {
        get => _subtitleColor;
        set => Set(ref _subtitleColor, value);
    }

    public MediaItem? SelectedLiveChannel
    {
        get => _selectedLiveChannel;
        set
        {
            // A new non-null channel picked by the user starts a tune; the returned task is not
            // awaited, and TuneLiveChannelAsync reports its own errors.
            if (!Set(ref _selectedLiveChannel, value) || _loadingLiveChannel || value is null) return;
            _ = TuneLiveChannelAsync(value);
        }
    }

    public ICommand PlayPauseCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand PrimaryPlaybackCommand { get; }
    public ICommand MuteCommand { get; }
    public ICommand ToggleSubtitleSettingsCommand { get; }
    public ICommand ApplySubtitleAppearanceCommand { get; }

    /// <summary>
    /// Pushes the subtitle appearance and aspect mode to the engine before opening, then waits up
    /// to 8 seconds for live or 12 for on-demand. Success applies the resume point; a timeout, a
    /// failure state or an exception leaves the screen stopped with a message.
    /// </summary>
    public async Task StartAsync(PlaybackSource source)
    {
        try
        {
            await _player.SetSubtitleAppearanceAsync(CurrentSubtitleAppearance());
            await _player.SetAspectModeAsync(_settings.AspectMode);
            Status = "Opening - " + source.Description;
            var isLive = Item.Kind == MediaKind.Live;
            _resumeApplied = false;
            _reconnectAttempt = 0;
            var playing = await StartAndWaitAsync(source.Uri, isLive,
                TimeSpan.FromSeconds(isLive ? 8 : 12));
            if (playing)
            {
                await ApplyResumeAsync();
            }
            else
            {
                IsBuffering = false;
                SetStopped(true);
                Status = "Playback did not start. Try another title or channel.";
            }
        }
        catch (Exception ex)
        {
            IsBuffering = false;
            SetStopped(true);
            Status = ex.Message;
        }
    }

    private async Task ApplyResumeAsync()
    {
        // The flag is set even for live items or a disabled setting, so later calls in the same
        // start skip the lookup.
        if (_resumeApplied || _resume is null || _continuation is null) return;
        _resumeApplied = true;
        if (IsLive || !_settings.RememberPlaybackPosition) return;

        try
        {
            var point = await _resume.GetAsync(_continuation.ProviderId, Item.Id, Item.Kind);
            // A stored 0.01 or 0.97 is ignored; 0.5 seeks to the middle, since the engine seeks by
            // fraction rather than by time.
            if (point is null || point.Progress <= MinimumResumeProgress
                || point.Progress >= CompletedProgress) return;
            await _player.SeekAsync(point.Progress);
            Status = "Resumed at " + FormatTime(point.Position);
        }
        catch (Exception ex)
        {
            Status = "Could not resume: " + ex.Message;
        }
    }

    private async Task SaveResumeAsync()
    {
        if (_resume is null || _continuation is null || IsLive || !_settings.RememberPlaybackPosition)
        {
            return;
        }
        // A zero duration, as with an unknown length, gives no fraction to store.
        if (_lastDuration <= TimeSpan.Zero) return;

        // For example, 30 minutes of 45 gives 0.667, which is saved; 44 of 45 gives 0.978, which
        // clears the point and may remove the download.
        var progress = Math.Clamp(_lastPosition.TotalMilliseconds / _lastDuration.TotalMilliseconds, 0, 1);
        try
        {
            if (progress >= CompletedProgress || progress <= MinimumResumeProgress)
            {
                await _resume.ClearAsync(_continuation.ProviderId, Item.Id, Item.Kind);
                if (progress >= CompletedProgress)
                {
                    await DeleteWatchedDownloadAsync();
                }
                return;
            }
            await _resume.SaveAsync(_continuation.ProviderId, new ResumePoint(
                Item.Id, Item.Kind, progress, _lastPosition, DateTimeOffset.UtcNow));
        }
        catch
        {
            // Remembering the position is best effort and never interrupts playback.
        }
    }

    /// <summary>
    /// Only called from SaveResumeAsync once progress reaches 95%; status changes only when the
    /// delete reports success.
    /// </summary>
    private async Task DeleteWatchedDownloadAsync()
    {
        if (_downloads is null || !_settings.DeleteWatchedDownloads || IsLive) return;
        try
        {
            var fileName = DownloadKey.FileNameFor(Item);
            if (!await _downloads.IsDownloadedAsync(fileName)) return;
            if (await _downloads.DeleteAsync(fileName))
            {
                Status = Item.Name + " was watched, so the download was removed.";
            }
        }
        catch
        {
            // A leftover file costs nothing; never disturb playback over it.
        }
    }

    private async Task AdvanceToNextAsync()
    {
        if (_advancing || _continuation is null || IsLive || !_settings.AutoplayNext) return;
        // For example, 44:00 of 45:00 is past the 95% mark and proceeds; the check uses the last
        // tick sample, not the engine's current time.
        if (_lastDuration <= TimeSpan.Zero ||
            _lastPosition < _lastDuration * CompletedProgress) return;

        var next = _continuation.NextItem(Item);
        if (next is null) return;

        _advancing = true;
        try
        {
            Status = "Up next - " + next.Name;
            var source = await _continuation.Resolve(next);
            // The screen may have been deactivated while the next source resolved, so nothing
            // starts then.
            if (source is null || _deactivated) return;
            // Item changes before StartAsync so the live check and resume lookup in StartAsync use
            // the new item.
            Item = next;
            // Records the episode as the category's latest one.
            if (_resume is not null && next.Kind == MediaKind.Episode
                && !string.IsNullOrEmpty(Item.CategoryId))
            {
                await _resume.SetLastEpisodeAsync(_continuation.ProviderId, Item.CategoryId, next.Id);
            }
            await StartAsync(source);
        }
        catch (Exception ex)
        {
            Status = "Could not start the next title: " + ex.Message;
        }
        finally
        {
            _advancing = false;
        }
    }

    /// <summary>
    /// Tries to re-establish a live stream that stopped unexpectedly, on the
    /// configured reconnect schedule. Does nothing when reconnect is disabled.
    /// </summary>
    private async Task TryReconnectAsync()
    {
        if (_deactivated || !_settings.ReconnectEnabled || !IsLive)
        {
            return;
        }
        if (_liveSourceResolver is null || _settings.ReconnectAttempts <= 0)
        {
            return;
        }
        if (_reconnectAttempt >= _settings.ReconnectAttempts)
        {
            Status = "The live stream stopped and could not be re-established.";
            return;
        }
        // Counted before trying, so with three allowed attempts the fourth end event shows the
        // final failure message instead.
        var attempt = ++_reconnectAttempt;
        // The channel and version are captured so a tune or deactivation during the wait makes the
        // attempt quit without changing status.
        var channel = Item;
        var version = _liveChannelVersion;
        Status = $"Reconnecting ({attempt}/{_settings.ReconnectAttempts})...";
        IsBuffering = true;

        try
        {
            await _reconnectPolicy.ExecuteAsync(async token =>
            {
                if (_deactivated || version != _liveChannelVersion) return;
                var source = await _liveSourceResolver(channel).WaitAsync(token)
                    ?? throw new InvalidOperationException("The channel has no playable stream.");
                if (_deactivated || version != _liveChannelVersion) return;
                if (!await StartAndWaitAsync(source.Uri, true, TimeSpan.FromSeconds(10)))
                {
                    throw new InvalidOperationException("The stream did not resume.");
                }
                // A successful restart gives the next drop the full attempt budget again.
                _reconnectAttempt = 0;
            });
        }
        catch (Exception ex)
        {
            // Failures from a superseded or closed attempt are not shown.
            if (_deactivated || version != _liveChannelVersion) return;
            IsBuffering = false;
            Status = "Reconnect failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Takes over a player that is already running a source, treated as live, without reopening it.
    /// Tracks load here only if it is already playing; otherwise the later Playing event loads
    /// them.
    /// </summary>
    public async Task AdoptActivePlaybackAsync(PlaybackSource source)
    {
        _lastSource = source.Uri;
        _lastSourceIsLive = true;
        SetStopped(false);
        IsBuffering = !_player.IsPlaying;
        Status = _player.IsPlaying
            ? "Playing"
            : "Opening - " + source.Description;
        await _player.SetSubtitleAppearanceAsync(CurrentSubtitleAppearance());
        if (_player.IsPlaying)
        {
            await LoadTracksAsync();
        }
    }

    /// <summary>
    /// Runs once. Saving comes first, while the last sampled position is still current. The version
    /// bump voids pending tunes and reconnects, and the event handler is removed before the stop,
    /// so the final Stopped state does not save again or reconnect.
    /// </summary>
    public async Task DeactivateAsync()
    {
        if (_deactivated) return;
        await SaveResumeAsync();
        _deactivated = true;
        Interlocked.Increment(ref _liveChannelVersion);
        _diagnosticsTimer.Stop();
        _diagnosticsTimer.Tick -= DiagnosticsTimerTick;
        _player.StateChanged -= PlayerStateChanged;
        try
        {
            await _player.StopAsync();
        }
        catch
        {
            // Errors while stopping the player do not prevent closing.
        }
    }

    /// <summary>
    /// The position is a fraction of the duration, 0.5 being the middle; failures only change the
    /// status.
    /// </summary>
    public async Task SeekAsync(double normalizedPosition)
    {
        try
        {
            await _player.SeekAsync(normalizedPosition);
        }
        catch (Exception ex)
        {
            Status = "Could not seek: " + ex.Message;
        }
    }

    private async Task TuneLiveChannelAsync(MediaItem channel)
    {
        if (_liveSourceResolver is null || _deactivated)
        {
            return;
        }

        // Each tune supersedes earlier ones; Item changes at once, so the title updates before the
        // source resolves.
        var version = Interlocked.Increment(ref _liveChannelVersion);
        Item = channel;
        _reconnectAttempt = 0;
        IsBuffering = true;
        Status = "Tuning channel...";
        try
        {
            var source = await _liveSourceResolver(channel);
            // A newer tune or deactivation during resolution wins; this result is dropped.
            if (_deactivated || version != _liveChannelVersion)
            {
                return;
            }
            if (source is null)
            {
                IsBuffering = false;
                Status = "This channel has no playable stream.";
                return;
            }
            await StartAsync(source);
        }
        catch (Exception ex)
        {
            // Only the latest tune reports its error.
            if (version != _liveChannelVersion)
            {
                return;
            }
            IsBuffering = false;
            Status = ex.Message;
        }
    }

    private SubtitleAppearance CurrentSubtitleAppearance() =>
        new(SubtitleSizePercent, SubtitleOpacityPercent, SubtitleColor);

    /// <summary>
    /// Sends the appearance to the engine, then stores a modified copy of the settings record and
    /// persists it. The stored copy is what later StartAsync calls push.
    /// </summary>
    private async Task ApplySubtitleAppearanceAsync()
    {
        await _player.SetSubtitleAppearanceAsync(CurrentSubtitleAppearance());
        _settings = _settings with
        {
            SubtitleSizePercent = SubtitleSizePercent,
            SubtitleOpacityPercent = SubtitleOpacityPercent,
            SubtitleColor = SubtitleColor
        };
        await _settingsStore.SaveAsync(_settings);
        Status = "Subtitle appearance saved. It applies immediately when the next stream opens.";
    }

    private async Task SelectAudioTrackAsync(int id)
    {
        try
        {
            await _player.SetAudioTrackAsync(id);
        }
        catch (Exception ex)
        {
            Status = "Audio track could not be changed: " + ex.Message;
        }
    }

    private async Task SelectSubtitleTrackAsync(int id)
    {
        try
        {
            await _player.SetSubtitleTrackAsync(id);
        }
        catch (Exception ex)
        {
            Status = "Subtitle track could not be changed: " + ex.Message;
        }
    }

    private async Task LoadTracksAsync()
    {
        if (_loadingTracks || _deactivated)
        {
            return;
        }
        _loadingTracks = true;
        try
        {
            IReadOnlyList<PlayerTrackOption> audio = Array.Empty<PlayerTrackOption>();
            IReadOnlyList<PlayerTrackOption> subtitles = Array.Empty<PlayerTrackOption>();
            // The engine publishes its tracks asynchronously, so an early read can
            // come back empty. Poll until the audio list is filled in.
            var attempts = _settings.MediaPlayer == MediaPlayerKind.External ? 1 : 8;
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                var audioSnapshot = await _player.GetAudioTracksAsync();
                var subtitleSnapshot = await _player.GetSubtitleTracksAsync();
                // A shorter later read never replaces a longer one, so the list does not shrink
                // between polls.
                if (audioSnapshot.Count >= audio.Count)
                {
                    audio = audioSnapshot;
                }
                if (subtitleSnapshot.Count >= subtitles.Count)
                {
                    subtitles = subtitleSnapshot;
                }
                // The internal engine stops once audio is present and at least three reads are
                // done. Example: audio on the first read still ends after the third read, having
                // waited 450 ms.
                if (_settings.MediaPlayer == MediaPlayerKind.External || audio.Count > 0 && attempt >= 2)
                {
                    break;
                }
                await Task.Delay(150 * (attempt + 1));
                // Closing during the wait leaves the collections as they were.
                if (_deactivated) return;
            }
            AudioTracks.Clear();
            foreach (var item in audio) AudioTracks.Add(item);
            SubtitleTracks.Clear();
            foreach (var item in subtitles) SubtitleTracks.Add(item);
            var preferredAudio = TrackPreference.SelectAudio(audio, _settings.PreferredAudioLanguage);
            var preferredSubtitle = TrackPreference.SelectSubtitle(subtitles,
                _settings.PreferredSubtitleLanguage, _settings.AutomaticSubtitles);
            // Fields are set directly and then raised, falling back to the first track; the engine
            // is told only when a preference matched.
            _selectedAudioTrack = preferredAudio ?? AudioTracks.FirstOrDefault();
            _selectedSubtitleTrack = preferredSubtitle ?? SubtitleTracks.FirstOrDefault();
            Raise(nameof(SelectedAudioTrack));
            Raise(nameof(SelectedSubtitleTrack));
            // Cleared before the engine calls, so a load started during them is not refused;
            // finally also clears it after an early return or exception.
            _loadingTracks = false;
            if (preferredAudio is not null) await SelectAudioTrackAsync(preferredAudio.Id);
            if (preferredSubtitle is not null) await SelectSubtitleTrackAsync(preferredSubtitle.Id);
        }
        finally
        {
            _loadingTracks = false;
        }
    }

    /// <summary>
    /// Not awaited by the timer, so every failure is caught here and only sets the information
    /// text; the progress values keep their previous readings.
    /// </summary>
    private async void DiagnosticsTimerTick(object? sender, EventArgs e)
    {
        if (_refreshingDiagnostics || _deactivated)
        {
            return;
        }
        _refreshingDiagnostics = true;
        try
        {
            // The information is only read while the view shows it; the tick runs for the progress.
            if (ShowBitstreamInfo) BitstreamInfo = (await _player.GetBitstreamInfoAsync()).Summary;
            var progress = await _player.GetProgressAsync();
            _lastPosition = progress.Position;
            _lastDuration = progress.Duration;
            PositionText = FormatTime(progress.Position);
            DurationText = FormatTime(progress.Duration);
            // The buffering indicator clears once the position moves past zero.
            if (progress.Position > TimeSpan.Zero)
            {
                IsBuffering = false;
            }
            // For example, 30 s of 120 s gives 0.25; an unknown duration gives 0.
            Progress = progress.Duration.TotalMilliseconds > 0
                ? Math.Clamp(progress.Position.TotalMilliseconds / progress.Duration.TotalMilliseconds, 0, 1)
                : 0;
            // With 60 s buffered of 120 s, buffered is 0.5 and the ahead part is 0.25. The columns
            // become 0.25, 0.25 and 0.5 star.
            var buffered = progress.Duration.TotalMilliseconds > 0
                ? Math.Clamp(progress.Buffered.TotalMilliseconds / progress.Duration.TotalMilliseconds, 0, 1)
                : 0;
            var bufferedAhead = Math.Max(0, buffered - Progress);
            PlayedColumn = new GridLength(Progress, GridUnitType.Star);
            BufferedColumn = new GridLength(bufferedAhead, GridUnitType.Star);
            UnbufferedColumn = new GridLength(Math.Max(0, 1 - Progress - bufferedAhead), GridUnitType.Star);
            // Retries track loading for on-demand items on the internal engine when playback is
            // running but no tracks arrived yet.
            if (IsOnDemand && _settings.MediaPlayer != MediaPlayerKind.External
                && _player.IsPlaying && AudioTracks.Count == 0 && !_loadingTracks)
            {
                _ = LoadTracksAsync();
            }
        }
        catch
        {
            BitstreamInfo = "Stream information is not available yet.";
        }
        finally
        {
            _refreshingDiagnostics = false;
        }
    }

    /// <summary>
    /// Starts a stream and waits until the player reports it as playing or failed.
    /// The timeout is only a safety net for a stream that never reports back.
    /// </summary>
    private async Task<bool> StartAndWaitAsync(Uri source, bool isLive, TimeSpan timeout)
    {
        // Remembered so the primary button can restart this source after a stop.
        _lastSource = source;
        _lastSourceIsLive = isLive;
        SetStopped(false);
        // Continuations run asynchronously, so the awaiting code does not run inside the engine's
        // event raise.
        var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Playing completes true; an Error state or any error message completes false; other
        // states are ignored, and TrySetResult keeps the first outcome.
        EventHandler<PlayerStateChangedEventArgs> observe = (_, args) =>
        {
            if (string.Equals(args.State, "Playing", StringComparison.OrdinalIgnoreCase))
            {
                ready.TrySetResult(true);
            }
            else if (args.Error is not null || string.Equals(args.State, "Error", StringComparison.OrdinalIgnoreCase))
            {
                ready.TrySetResult(false);
            }
        };
        // Subscribed before PlayAsync so a Playing event raised during the call is not missed.
        _player.StateChanged += observe;
        try
        {
            await _player.PlayAsync(source, isLive);
            try
            {
                return await ready.Task.WaitAsync(timeout);
            }
            catch (TimeoutException)
            {
                // A stream that never reports back counts as not started.
                return false;
            }
        }
        finally
        {
            // Removed in finally, so later states do not reach a finished wait.
            _player.StateChanged -= observe;
        }
    }

    private void PlayerStateChanged(object? sender, PlayerStateChangedEventArgs e)
    {
        // The engine may raise events on another thread, so all handling moves to the UI
        // dispatcher.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Func<Task>(async () =>
        {
            if (_deactivated)
            {
                return;
            }
            // A track change only reloads the track lists and leaves status alone.
            if (string.Equals(e.State, "TracksChanged", StringComparison.OrdinalIgnoreCase))
            {
                await LoadTracksAsync();
                return;
            }
            Status = e.Error ?? e.State;
            // Buffering shows for Opening states and for Buffering states below 99.5% or with no
            // readable percent, but never when an error is reported.
            IsBuffering = e.Error is null && (e.State.StartsWith("Opening", StringComparison.OrdinalIgnoreCase)
                || IsActivelyBuffering(e.State));
            // Stopped, Ended, Error and any error message count as an end; Playing and Buffering
            // states count as running.
            var ended = e.Error is not null || e.State is "Stopped" or "Ended" or "Error";
            if (ended)
            {
                SetStopped(true);
            }
            else if (e.State.StartsWith("Playing", StringComparison.OrdinalIgnoreCase)
                || e.State.StartsWith("Buffering", StringComparison.OrdinalIgnoreCase))
            {
                SetStopped(false);
            }
            if (string.Equals(e.State, "Playing", StringComparison.OrdinalIgnoreCase))
            {
                await LoadTracksAsync();
            }
            if (!ended)
            {
                return;
            }
            // A user stop on a live stream does not reconnect.
            if (IsLive)
            {
                // A live stream is never meant to end, so an end or error triggers a reconnect.
                if (e.State is "Ended" or "Error" || e.Error is not null)
                {
                    await TryReconnectAsync();
                }
                return;
            }
            // Every on-demand end saves the resume point, but only Ended moves on to the next
            // item.
            await SaveResumeAsync();
            if (e.State == "Ended")
            {
                await AdvanceToNextAsync();
            }
        }));
    }

    /// <summary>
    /// Does nothing before any source has been opened; it does not wait for Playing, so state
    /// events update the status.
    /// </summary>
    private async Task TogglePrimaryPlaybackAsync()
    {
        if (_isStopped)
        {
            if (_lastSource is null) return;
            IsBuffering = true;
            SetStopped(false);
            await _player.PlayAsync(_lastSource, _lastSourceIsLive);
        }
        else
        {
            await _player.StopAsync();
        }
    }

    private void SetStopped(bool value)
    {
        // Raises the glyph and label only on a real change.
        if (_isStopped == value) return;
        _isStopped = value;
        Raise(nameof(PrimaryActionGlyph));
        Raise(nameof(PrimaryActionLabel));
    }

    /// <summary>Toggles the volume between silent and its previous level.</summary>
    private void ToggleMute()
    {
        if (_player.Volume > 0)
        {
            _volumeBeforeMute = _player.Volume;
            _player.Volume = 0;
        }
        else
        {
            // At least 10 is restored, so a saved level of 5 comes back as 10.
            _player.Volume = Math.Max(10, _volumeBeforeMute);
        }
    }

    /// <summary>
    /// For example, 75 minutes gives "1:15:00" and 5 minutes 7 seconds gives "5:07".
    /// </summary>
    private static string FormatTime(TimeSpan value) => value.TotalHours >= 1
        ? value.ToString(@"h\:mm\:ss")
        : value.ToString(@"m\:ss");

    private static bool IsActivelyBuffering(string state)
    {
        if (!state.StartsWith("Buffering", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Drops the nine-character "Buffering" prefix and a trailing percent sign: "Buffering 45%"
        // gives 45 and true, "Buffering 100%" gives false, and a bare "Buffering" fails to parse
        // and gives true.
        var value = state[9..].Trim().TrimEnd('%');
        return !double.TryParse(value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var percent) || percent < 99.5;
    }
}
