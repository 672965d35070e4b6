/*
 * Drives a multi-screen grid in which each pane wraps its own media engine and the parent view
 * model keeps the panes, the channel picker and the provider's stream limit. Panes are created and
 * positioned from the layout map. The user selects a pane and picks a channel, and assignment
 * resolves a playback source that the pane then opens. MakeAudible leaves exactly one pane with
 * volume and mutes the rest. Pane engine states are marshalled to the UI dispatcher and reported
 * back through EndedUnexpectedly, which the parent matches against the last assignment time to
 * warn about one-connection playlists.
 */
namespace weldaRo.App.ViewModels;

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using weldaRo.App.Mvvm;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using weldaRo.Core.Playback;

/// <summary>
/// One grid cell with its own engine. The parent sets row, column and spans from a layout placement
/// and controls its volume through SetAudioActive.
/// </summary>
public sealed class MultiScreenPaneViewModel : ObservableObject, IAsyncDisposable
{
    private readonly IMediaPlayerEngine _engine;
    private MediaItem? _channel;
    private bool _isAudioActive;
    private bool _isSelected;
    private int _row;
    private int _column;
    /// <summary>
    /// Spans three columns and one row until ApplyLayoutAsync copies the layout's placement over
    /// it.
    /// </summary>
    private int _columnSpan = 3;
    private int _rowSpan = 1;
    private bool _disposed;

    /// <summary>
    /// The engine is muted at once, so a new pane stays silent until MakeAudible gives it volume.
    /// </summary>
    public MultiScreenPaneViewModel(int index, IMediaPlayerEngine engine)
    {
        Index = index;
        _engine = engine;
        _engine.StateChanged += OnEngineState;
        _engine.Volume = 0;
    }

    public int Index { get; }
    public object PlayerView => _engine.View;
    public MediaItem? Channel
    {
        get => _channel;
        // Title is derived from Channel, so a channel change must also raise Title.
        private set { if (Set(ref _channel, value)) Raise(nameof(Title)); }
    }

    /// <summary>
    /// With no channel, Index 0 shows as "Pane 1".
    /// </summary>
    public string Title => Channel?.Name ?? $"Pane {Index + 1}";
    public string Status { get => _status; private set => Set(ref _status, value); }
    public bool IsAudioActive { get => _isAudioActive; private set => Set(ref _isAudioActive, value); }
    public bool IsSelected { get => _isSelected; internal set => Set(ref _isSelected, value); }
    public bool HasChannel => Channel is not null;
    public int Row { get => _row; internal set => Set(ref _row, value); }
    public int Column { get => _column; internal set => Set(ref _column, value); }
    public int ColumnSpan { get => _columnSpan; internal set => Set(ref _columnSpan, value); }
    public int RowSpan { get => _rowSpan; internal set => Set(ref _rowSpan, value); }
    private string _status = "Empty";
    public event EventHandler? EndedUnexpectedly;

    /// <summary>
    /// Channel is set before the awaits, so while the stream opens the pane already shows the new
    /// title, "Opening..." and HasChannel true. The aspect mode is applied before playback starts.
    /// </summary>
    public async Task PlayAsync(MediaItem channel, PlaybackSource source, AppSettings settings)
    {
        var previous = Channel;
        Channel = channel;
        Status = "Opening...";
        // HasChannel is derived and is not raised by Set, so it is raised by hand after each
        // Channel change.
        Raise(nameof(HasChannel));
        try
        {
            await _engine.SetAspectModeAsync(settings.AspectMode);
            await _engine.PlayAsync(source.Uri, isLive: true);
        }
        catch (Exception exception)
        {
            // A stream that never opened gives the pane back what it held and tells the parent, so
            // it is neither reported playing nor counted toward the stream limit.
            Channel = previous;
            Raise(nameof(HasChannel));
            Status = exception.Message;
            // The rethrow lets AssignSelectedChannelAsync show the failure and skip giving the
            // pane sound.
            throw;
        }
    }

    public async Task ClearAsync()
    {
        // The channel goes first, so a Stopped state that the stop queues finds the pane empty.
        Channel = null;
        Raise(nameof(HasChannel));
        try
        {
            await _engine.StopAsync();
        }
        catch
        {
            // The pane is leaving either way.
        }

        Status = "Empty";
    }

    /// <summary>
    /// Inactive panes are muted to volume 0, not stopped, so their streams keep running silently.
    /// </summary>
    internal void SetAudioActive(bool active, int volume)
    {
        IsAudioActive = active;
        _engine.Volume = active ? volume : 0;
    }

    /// <summary>
    /// Engine events can arrive off the UI thread, so the update is posted to the dispatcher. With
    /// no current Application the update is dropped. Status shows the error text when there is one,
    /// otherwise the state name.
    /// </summary>
    private void OnEngineState(object? sender, PlayerStateChangedEventArgs eventArgs)
    {
        _ = Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            Status = eventArgs.Error ?? eventArgs.State;
            // Channel is read when the posted work runs, not when the event fired. The parent
            // decides whether the end points to the stream limit.
            if ((eventArgs.State is "Ended" or "Stopped" || eventArgs.Error is not null) && Channel is not null)
            {
                EndedUnexpectedly?.Invoke(this, EventArgs.Empty);
            }
        });
    }

    /// <summary>
    /// Disposal is idempotent. Unsubscribing before disposing the engine keeps state callbacks from
    /// reaching a pane that is going away.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _engine.StateChanged -= OnEngineState;
        await _engine.DisposeAsync();
    }
}

/// <summary>
/// Owns the panes, the picker state and the stream limit. It can only be built through CreateAsync,
/// because setting up the layout is asynchronous.
/// </summary>
public sealed class MultiScreenViewModel : ObservableObject, IAsyncDisposable
{
    private readonly Func<MediaItem, Task<PlaybackSource?>> _resolve;
    private readonly Func<IMediaPlayerEngine> _engineFactory;
    private readonly ISettingsStore _settingsStore;
    private readonly IReadOnlyList<MediaItem> _allChannels;
    private AppSettings _settings;
    private MultiScreenPaneViewModel? _selectedPane;
    private MediaItem? _selectedChannel;
    private string _status = "Select a pane, then pick a channel.";
    /// <summary>
    /// MinValue keeps the two-minute window in PaneEndedUnexpectedly from matching before the first
    /// assignment.
    /// </summary>
    private DateTimeOffset _lastAssignUtc = DateTimeOffset.MinValue;
    private bool _disposed;

    public ObservableCollection<Category> Categories { get; } = [];
    public ObservableCollection<MultiScreenPaneViewModel> Panes { get; } = [];
    public ObservableCollection<MediaItem> Channels { get; } = [];

    /// <summary>
    /// Three synthetic shelves with the ids "__all", "__favorites" and "__recent" are placed ahead
    /// of the provider categories. ApplyPickerFilter switches on these ids.
    /// </summary>
    private MultiScreenViewModel(
        AppSettings settings,
        ISettingsStore settingsStore,
        IReadOnlyList<MediaItem> channels,
        IReadOnlyList<Category> categories,
        Func<MediaItem, Task<PlaybackSource?>> resolve,
        Func<IMediaPlayerEngine> engineFactory)
    {
        _settings = settings;
        _settingsStore = settingsStore;
        _resolve = resolve;
        _engineFactory = engineFactory;
        _allChannels = channels;
        foreach (var channel in channels)
        {
            Channels.Add(channel);
        }
        Categories.Add(new Category("__all", "All channels", MediaKind.Live, false, false, 0));
        Categories.Add(new Category("__favorites", "Favorites", MediaKind.Live, false, false, 0));
        Categories.Add(new Category("__recent", "Recently viewed", MediaKind.Live, false, false, 0));
        foreach (var category in categories)
        {
            Categories.Add(category);
        }
        // Default to the all-channels shelf.
        _pickerCategory = Categories[0];
        // Needs _pickerCategory set and Categories filled first, because the locked-id set is
        // built from Categories.
        ApplyPickerFilter();
        Layouts = Enum.GetValues<MultiScreenLayout>();
        // Assign is enabled only when both a pane and a channel are selected. RaiseCommands
        // re-queries this whenever either one changes.
        AssignCommand = new AsyncRelayCommand(_ => AssignSelectedChannelAsync(), _ => SelectedPane is not null && SelectedChannel is not null);
        ClearPaneCommand = new AsyncRelayCommand(pane => ClearPaneAsync(pane as MultiScreenPaneViewModel));
        SelectPaneCommand = new RelayCommand(pane => SelectPane(pane as MultiScreenPaneViewModel));
        MakeAudibleCommand = new RelayCommand(pane => MakeAudible(pane as MultiScreenPaneViewModel));
        OpenPickerCommand = new RelayCommand(_ => IsPickerOpen = true);
        ChooseChannelCommand = new RelayCommand(channel => ChooseChannel(channel as MediaItem));
    }

    /// <summary>
    /// The order matters. The layout creates the panes first, so the limit check can compare
    /// against Panes.Count; with zero panes, a limit of 2 would never trigger the "more than N
    /// panes" warning.
    /// </summary>
    public static async Task<MultiScreenViewModel> CreateAsync(
        AppSettings settings,
        ISettingsStore settingsStore,
        IReadOnlyList<MediaItem> channels,
        IReadOnlyList<Category> categories,
        Func<MediaItem, Task<PlaybackSource?>> resolve,
        Func<IMediaPlayerEngine> engineFactory,
        Func<Task<int?>>? streamLimit = null)
    {
        var model = new MultiScreenViewModel(settings, settingsStore, channels, categories, resolve, engineFactory);
        await model.ApplyLayoutAsync(settings.MultiScreenLayout);
        if (streamLimit is not null)
        {
            await model.LoadStreamLimitAsync(streamLimit);
        }

        return model;
    }

    private IReadOnlyList<MediaItem> _pickerChannels = [];
    private Category _pickerCategory;
    private string _pickerFilter = string.Empty;
    private bool _isPickerOpen;

    // The picker shows every channel the player does, narrowed by a shelf and
    // a name filter.
    public IReadOnlyList<MediaItem> PickerChannels { get => _pickerChannels; private set => Set(ref _pickerChannels, value); }
    public Category PickerCategory
    {
        get => _pickerCategory;
        set
        {
            if (Set(ref _pickerCategory, value))
            {
                ApplyPickerFilter();
            }
        }
    }

    public string PickerFilter
    {
        get => _pickerFilter;
        set
        {
            if (Set(ref _pickerFilter, value))
            {
                ApplyPickerFilter();
            }
        }
    }

    public bool IsPickerOpen { get => _isPickerOpen; set => Set(ref _isPickerOpen, value); }
    public string SelectedChannelName => SelectedChannel?.Name ?? "Choose channel";
    public ICommand OpenPickerCommand { get; }
    public ICommand ChooseChannelCommand { get; }

    /// <summary>
    /// A null channel, such as a non-MediaItem command parameter, is ignored.
    /// </summary>
    private void ChooseChannel(MediaItem? channel)
    {
        if (channel is null)
        {
            return;
        }

        SelectedChannel = channel;
        IsPickerOpen = false;
        // Long press mode has no Assign button: the channel plays in the pane that was pressed.
        if (Mode == MultiScreenMode.LongPress)
        {
            _ = AssignSelectedChannelAsync();
        }
    }

    /// <summary>
    /// Synthetic shelves hide channels from locked categories, but choosing a specific category
    /// shows its channels even when that category is locked. The name filter is trimmed and
    /// compared case-insensitively in the current culture, so " news " matches "Evening News". A
    /// whitespace-only filter keeps every candidate.
    /// </summary>
    private void ApplyPickerFilter()
    {
        var lockedCategoryIds = Categories.Where(category => category.IsLocked)
            .Select(category => category.Id).ToHashSet(StringComparer.Ordinal);
        IEnumerable<MediaItem> candidates = _allChannels.Where(item => PickerCategory?.Id switch
        {
            "__all" or null => !lockedCategoryIds.Contains(item.CategoryId),
            "__favorites" => item.IsFavorite && !lockedCategoryIds.Contains(item.CategoryId),
            "__recent" => item.LastViewedAtUtc is not null && !lockedCategoryIds.Contains(item.CategoryId),
            _ => item.CategoryId == PickerCategory!.Id
        });
        if (PickerCategory?.Id == "__recent")
        {
            // The recent shelf lists the most recently viewed channels first.
            candidates = candidates.OrderByDescending(item => item.LastViewedAtUtc);
        }

        if (!string.IsNullOrWhiteSpace(PickerFilter))
        {
            candidates = candidates.Where(item => item.Name.Contains(PickerFilter.Trim(), StringComparison.CurrentCultureIgnoreCase));
        }

        // Materializing the list replaces PickerChannels with a new instance, which raises change
        // notification.
        PickerChannels = candidates.ToArray();
    }

    /// <summary>
    /// Only network failures and cancellations are swallowed; any other exception propagates out of
    /// CreateAsync. For example, a limit of 2 with four panes sets the oldest-stream warning, while
    /// a limit of 4 with four panes sets none.
    /// </summary>
    private async Task LoadStreamLimitAsync(Func<Task<int?>> streamLimit)
    {
        try
        {
            _streamLimit = await streamLimit();
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // An unreachable provider simply leaves the limit unknown; the
            // warning appears when a second assignment actually fails to play.
            _streamLimit = null;
        }

        // Covers null, zero and negative limits alike: no warning is shown.
        if (_streamLimit is not > 0)
        {
            return;
        }

        if (_streamLimit == 1)
        {
            LimitWarning = "This playlist allows only 1 stream at a time, so multi-screen cannot show two channels: " +
                           "starting a second makes the provider stop the first. A playlist with 2 or more connections is required.";
            Status = "Multi-screen needs a playlist that allows 2+ streams.";
        }
        else if (_streamLimit < Panes.Count)
        {
            LimitWarning = $"This playlist allows {_streamLimit} streams at a time. " +
                           $"Filling more than {_streamLimit} panes will make the provider stop the oldest one.";
        }

        RaiseCommands();
    }

    /// <summary>
    /// Treats a pane ending as a sign of the provider's limit only when a channel was assigned less
    /// than two minutes ago and another pane still holds a channel. A stream that ends ten minutes
    /// after the last assignment is taken as an ordinary end.
    /// </summary>
    private void PaneEndedUnexpectedly(object? sender, EventArgs eventArgs)
    {
        if (sender is not MultiScreenPaneViewModel dead)
        {
            return;
        }

        // A channel legitimately ends by itself, so only read this as the
        // provider stopping a stream when a channel was assigned moments before,
        // which is the exact call a one-connection playlist rejects.
        if (DateTimeOffset.UtcNow - _lastAssignUtc > TimeSpan.FromMinutes(2))
        {
            return;
        }

        // If the ended pane was the only one with a channel, there was no competing stream.
        if (!Panes.Any(pane => pane != dead && pane.HasChannel))
        {
            return;
        }

        LimitWarning = "This playlist allows only 1 stream at a time. Opening a second channel made the provider " +
                       "stop the first, so multi-screen cannot show two channels on it. " +
                       "A playlist that allows 2 or more connections is required.";
        Status = dead.Title + " was stopped by the provider: only 1 stream is allowed at a time.";
    }

    // The provider's simultaneous stream limit. Null when unreachable: the
    // warning just does not appear.
    private int? _streamLimit;
    private string? _limitWarning;
    public string? LimitWarning
    {
        get => _limitWarning;
        private set { if (Set(ref _limitWarning, value)) Raise(nameof(HasLimitWarning)); }
    }

    public bool HasLimitWarning => !string.IsNullOrEmpty(LimitWarning);
    /// <summary>
    /// Counts the streams the limit check compares against. Replacing a channel in an occupied pane
    /// leaves this count unchanged.
    /// </summary>
    private int ActiveStreamCount => Panes.Count(pane => pane.HasChannel);

    public IReadOnlyList<MultiScreenLayout> Layouts { get; }
    public MultiScreenMode Mode => _settings.MultiScreenMode;
    public string Status { get => _status; private set => Set(ref _status, value); }

    public MultiScreenLayout Layout
    {
        get => _settings.MultiScreenLayout;
        // An equal value does nothing. A different value starts the save and re-layout without
        // waiting for them.
        set { if (value != _settings.MultiScreenLayout) _ = ChangeLayoutAsync(value); }
    }

    public MultiScreenPaneViewModel? SelectedPane
    {
        get => _selectedPane;
        private set { if (Set(ref _selectedPane, value)) RaiseCommands(); }
    }

    public MediaItem? SelectedChannel
    {
        get => _selectedChannel;
        set
        {
            if (Set(ref _selectedChannel, value))
            {
                Raise(nameof(SelectedChannelName));
                RaiseCommands();
            }
        }
    }

    public ICommand AssignCommand { get; }
    public ICommand ClearPaneCommand { get; }
    public ICommand SelectPaneCommand { get; }
    public ICommand MakeAudibleCommand { get; }

    private async Task ChangeLayoutAsync(MultiScreenLayout layout)
    {
        // The with-expression copies the settings record with the new layout. The Layout getter
        // reads _settings, so the property is raised only after this assignment.
        _settings = _settings with { MultiScreenLayout = layout };
        // A failed save is shown, and the panes still follow the chosen layout.
        try { await _settingsStore.SaveAsync(_settings); }
        catch (Exception exception) { Status = "The layout could not be saved: " + exception.Message; }
        Raise(nameof(Layout));
        await ApplyLayoutAsync(layout);
    }

    /// <summary>
    /// Extra panes are removed from the end, each unsubscribed before it is disposed, so the
    /// remaining indices stay 0 to n-1. New panes take the current count as their index. Placements
    /// are then reapplied to every pane.
    /// </summary>
    private async Task ApplyLayoutAsync(MultiScreenLayout layout)
    {
        var placements = MultiScreenLayoutMap.PlacementsFor(layout);
        while (Panes.Count > placements.Count)
        {
            var pane = Panes[^1];
            pane.EndedUnexpectedly -= PaneEndedUnexpectedly;
            Panes.RemoveAt(Panes.Count - 1);
            await pane.DisposeAsync();
        }

        while (Panes.Count < placements.Count)
        {
            var pane = new MultiScreenPaneViewModel(Panes.Count, _engineFactory());
            pane.EndedUnexpectedly += PaneEndedUnexpectedly;
            Panes.Add(pane);
        }

        for (var index = 0; index < placements.Count; index++)
        {
            var placement = placements[index];
            Panes[index].Row = placement.Row;
            Panes[index].Column = placement.Column;
            Panes[index].RowSpan = placement.RowSpan;
            Panes[index].ColumnSpan = placement.ColumnSpan;
        }

        if (SelectedPane is null || !Panes.Contains(SelectedPane))
        {
            // The selection is kept if its pane survived the resize; otherwise the first pane is
            // selected.
            SelectPane(Panes.FirstOrDefault());
        }

        if (!Panes.Any(pane => pane.IsAudioActive))
        {
            // If the audible pane was removed, the first pane takes the sound.
            MakeAudible(Panes.FirstOrDefault());
        }
    }

    /// <summary>
    /// Each pane's IsSelected flag mirrors SelectedPane. Passing null deselects every pane.
    /// </summary>
    private void SelectPane(MultiScreenPaneViewModel? pane)
    {
        foreach (var item in Panes)
        {
            item.IsSelected = ReferenceEquals(item, pane);
        }
        SelectedPane = pane;
    }

    private void MakeAudible(MultiScreenPaneViewModel? pane)
    {
        if (pane is null)
        {
            return;
        }

        // Settings hold volume as a 0 to 1 fraction. For example, 0.456 becomes 45.6 and rounds to
        // 46, and 1.3 clamps to 100.
        var volume = (int)Math.Round(Math.Clamp(_settings.Volume, 0, 1) * 100);
        foreach (var item in Panes)
        {
            item.SetAudioActive(ReferenceEquals(item, pane), volume);
        }
        Status = pane.HasChannel ? pane.Title + " is now audible." : $"Pane {pane.Index + 1} is now audible.";
    }

    /// <summary>
    /// Pane and channel are captured before the awaits, so a selection change made while the source
    /// is resolving does not redirect the stream.
    /// </summary>
    private async Task AssignSelectedChannelAsync()
    {
        if (SelectedPane is null || SelectedChannel is null)
        {
            return;
        }

        var pane = SelectedPane;
        var channel = SelectedChannel;
        // Replacing a channel in a pane that already has one does not add a
        // stream, so only an empty pane is limit-checked.
        if (_streamLimit is { } limit && !pane.HasChannel && ActiveStreamCount >= limit)
        {
            Status = limit == 1
                ? "This playlist allows 1 stream at a time. Clear the other pane before opening " + channel.Name + "."
                : $"This playlist allows {limit} streams at a time. Clear a pane before opening {channel.Name}.";
            return;
        }

        Status = "Opening " + channel.Name + "...";
        try
        {
            var source = await _resolve(channel);
            if (source is null)
            {
                Status = channel.Name + " has no playable stream.";
                return;
            }

            // The timestamp is taken just before opening, so another pane ending soon afterwards
            // is matched against this assignment.
            _lastAssignUtc = DateTimeOffset.UtcNow;
            await pane.PlayAsync(channel, source, _settings);
            // The first stream to open gets sound if no pane has it yet.
            if (!Panes.Any(candidate => candidate.IsAudioActive))
            {
                MakeAudible(pane);
            }
            Status = $"{channel.Name} is playing in pane {pane.Index + 1}.";
        }
        catch (Exception exception)
        {
            Status = exception.Message;
        }
    }

    private async Task ClearPaneAsync(MultiScreenPaneViewModel? pane)
    {
        if (pane is null)
        {
            return;
        }

        // ClearAsync ignores stop failures, so the pane always ends up empty and the status always
        // reports the clear.
        await pane.ClearAsync();
        Status = $"Pane {pane.Index + 1} cleared.";
    }

    /// <summary>
    /// AssignCommand is the only command whose CanExecute depends on selection, so it is the only
    /// one refreshed.
    /// </summary>
    private void RaiseCommands() => (AssignCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();

    /// <summary>
    /// Disposal is idempotent. Each pane is unsubscribed before it is disposed, so no end event
    /// arrives during teardown.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        foreach (var pane in Panes)
        {
            pane.EndedUnexpectedly -= PaneEndedUnexpectedly;
            await pane.DisposeAsync();
        }
        Panes.Clear();
    }
}

/// <summary>
/// Groups a provider id, a function that gives the item after a given one, and a resolver that
/// turns an item into a playback source.
/// </summary>
public sealed record PlaybackContinuation(
    Guid ProviderId,
    Func<MediaItem, MediaItem?> NextItem,
    Func<MediaItem, Task<PlaybackSource?>> Resolve);
