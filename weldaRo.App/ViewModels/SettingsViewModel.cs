/*
 * Backs the settings screen, holding every user preference in one immutable settings record that
 * each property setter replaces with a modified copy and raises change notifications for. Nothing
 * is persisted until a command saves the current record through a single gate. Instances come only
 * from the async factory, which loads stored settings, reconciles the live debug and autostart
 * flags with their services, loads providers and selects one. Choosing a provider drives the
 * category-order list and the cache figures. Provider actions, catalog reloads, category ordering
 * and parental PIN changes call the repositories and report their outcome through the status text.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using weldaRo.App.Mvvm;
using weldaRo.App.Services;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using weldaRo.Core.Security;

namespace weldaRo.App.ViewModels;

/// <summary>
/// A view model whose public properties map one-to-one onto fields of the settings record; the
/// parental switches, PIN boxes and provider selection are kept in separate fields and reach
/// storage only through their own save paths.
/// </summary>
public sealed class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Provider profiles and their credentials, used for listing, activating, refreshing and
    /// deleting providers.
    /// </summary>
    private readonly IProviderRepository _providers;
    /// <summary>
    /// Catalog storage, used for category order, category access, cache status and replacing a
    /// refreshed catalog.
    /// </summary>
    private readonly ICatalogRepository _catalog;
    private readonly ISettingsStore _settingsStore;
    /// <summary>
    /// Allows one save at a time, so a background live debug save and a user-triggered save cannot
    /// write to the store concurrently.
    /// </summary>
    private readonly SemaphoreSlim _settingsSaveGate = new(1, 1);
    private readonly IProviderClientFactory _clients;
    /// <summary>
    /// Applies the chosen theme name when appearance settings are saved.
    /// </summary>
    private readonly ThemeService _themes;
    private readonly ILiveDebugService _liveDebug;
    /// <summary>
    /// Callbacks that show and hide the live debug window when the live debug switch changes.
    /// </summary>
    private readonly Action _openLiveDebug;
    private readonly Action _closeLiveDebug;
    /// <summary>
    /// Optional hook that receives the saved settings after an appearance save; null when the host
    /// has nothing to update.
    /// </summary>
    private readonly Action<AppSettings>? _settingsApplied;
    private readonly IAutostartService _autostart;
    private readonly Action _openPlaylistHub;
    private readonly Action _openMultiScreen;
    private readonly Action _openDownloads;
    /// <summary>
    /// Awaited whenever the active or refreshed provider changes, so the host can reload its own
    /// view of the catalog.
    /// </summary>
    private readonly Func<ProviderProfile, Task> _providerChanged;
    /// <summary>
    /// Defaults in effect only between construction and the point where the factory replaces them
    /// with the stored settings.
    /// </summary>
    private AppSettings _settings = new(
        "Nebula", ApplicationLayout.Nebula, CatalogLayout.Grid, CatalogLayout.Grid, PosterGridMode.Default,
        CatalogBrowsing.Pages, M3uSource.Memory, MultiScreenMode.LongPress, MediaPlayerKind.LibMpv,
        true, 1500, 750, 300, false, ReloadDays.All, 4, 0, null, 3, true, false, true, EpgSource.Provider, null,
        true, 0.8, true, 100, 100, "White", false, null, null, LiveStreamFormat.Auto, 0, false, false,
        AspectMode.Fit, true, AudioLanguagePreference.Original, SubtitleLanguagePreference.Off, false, true, true,
        true, false, true, MultiScreenLayout.Quad, true, 3, false, false,
        null, "{url}", ExternalPlayerMode.ExternalWindow);
    /// <summary>
    /// Message shown to the user after the latest action; every command writes its outcome here
    /// instead of throwing.
    /// </summary>
    private string _status = string.Empty;
    /// <summary>
    /// Backing field for the provider selection; written directly when a reload swaps in a fresher
    /// copy, so the setter's side effects are skipped.
    /// </summary>
    private ProviderProfile? _selectedProvider;
    /// <summary>
    /// Parental switches edited on screen; they are copied into the settings record only when the
    /// parental controls are saved.
    /// </summary>
    private bool _hideAdultCategories = true;
    private bool _parentalControlEnabled;
    /// <summary>
    /// Parental state as last loaded or saved, so turning controls off can be recognised and made
    /// to require the current PIN.
    /// </summary>
    private bool _loadedParentalControlEnabled;
    /// <summary>
    /// Text of the three PIN boxes; cleared after a successful parental save.
    /// </summary>
    private string _currentParentalPin = string.Empty;
    private string _newParentalPin = string.Empty;
    private string _confirmParentalPin = string.Empty;
    /// <summary>
    /// Media kind whose categories are shown for reordering; starts at the enum's default value.
    /// </summary>
    private MediaKind _orderKind;
    private Category? _selectedOrderCategory;

    /// <summary>
    /// Private so callers go through the async factory, which fills in the stored settings and the
    /// provider list before the object is used.
    /// </summary>
    private SettingsViewModel(IProviderRepository providers, ICatalogRepository catalog, ISettingsStore settingsStore,
        IProviderClientFactory clients, ThemeService themes, ILiveDebugService liveDebug,
        Func<ProviderProfile, Task> providerChanged, Action addProvider,
        Action showActivation, Action openLiveDebug, Action closeLiveDebug, IAutostartService autostart,
        Action openPlaylistHub, Action openMultiScreen, Action openDownloads, CatalogReloadService reload,
        IEpgService? epg = null, Action<AppSettings>? settingsApplied = null)
    {
        _providers = providers; _catalog = catalog; _settingsStore = settingsStore; _clients = clients; _themes = themes; _liveDebug = liveDebug;
        // Kept for reload and clear operations and for the reloading flag that gates their
        // commands.
        _reload = reload;
        // May be null; guide settings still save, there is just no guide cache to clear.
        _epg = epg;
        _providerChanged = providerChanged; _openLiveDebug = openLiveDebug; _closeLiveDebug = closeLiveDebug;
        _settingsApplied = settingsApplied;
        _autostart = autostart;
        _openMultiScreen = openMultiScreen; _openDownloads = openDownloads;
        _openPlaylistHub = openPlaylistHub;
        // Add and activation only invoke host callbacks; this view model keeps no state for them.
        AddProviderCommand = new RelayCommand(_ => addProvider());
        ActivationCommand = new RelayCommand(_ => showActivation());
        // Provider commands are disabled with no selection; the selection setter re-raises
        // CanExecute for the reset commands.
        SetActiveCommand = new AsyncRelayCommand(_ => SetActiveAsync(), _ => SelectedProvider != null);
        RefreshProviderCommand = new AsyncRelayCommand(_ => RefreshAsync(), _ => SelectedProvider != null);
        DeleteProviderCommand = new AsyncRelayCommand(_ => DeleteAsync(), _ => SelectedProvider != null);
        // The appearance command saves the whole settings record, so playback, cache and download
        // edits are saved with it.
        ApplyAppearanceCommand = new AsyncRelayCommand(_ => SaveAsync());
        SaveParentalControlsCommand = new AsyncRelayCommand(_ => SaveParentalControlsAsync());
        ResetCategoryAccessCommand = new AsyncRelayCommand(_ => ResetCategoryAccessAsync(), _ => SelectedProvider != null);
        // Enabled only while live debug is on; the live debug setter re-raises this command's
        // CanExecute.
        OpenLiveDebugCommand = new RelayCommand(_ => _openLiveDebug(), _ => LiveDebugEnabled);
        OpenMultiScreenCommand = new RelayCommand(_ => _openMultiScreen());
        OpenDownloadsCommand = new RelayCommand(_ => _openDownloads());
        OpenPlaylistHubCommand = new RelayCommand(_ => _openPlaylistHub?.Invoke());
        OpenPrivacyPolicyCommand = new RelayCommand(_ => OpenPrivacyPolicy());
        CopyAboutCommand = new RelayCommand(_ => CopyAbout());
        OpenWebsiteCommand = new RelayCommand(_ => OpenWebsite());
        BrowseExternalPlayerCommand = new RelayCommand(_ => BrowseExternalPlayer());
        // Both move commands share one routine with an offset of -1 or +1; CanMoveCategory keeps
        // them off at the ends of the list.
        MoveCategoryUpCommand = new AsyncRelayCommand(_ => MoveCategoryAsync(-1), _ => CanMoveCategory(-1));
        MoveCategoryDownCommand = new AsyncRelayCommand(_ => MoveCategoryAsync(1), _ => CanMoveCategory(1));
        ResetCategoryOrderCommand = new AsyncRelayCommand(_ => ResetCategoryOrderAsync(), _ => SelectedProvider != null);
        // Reload and clear are disabled while a reload runs or when no provider is selected.
        ReloadCatalogCommand = new AsyncRelayCommand(_ => ReloadCatalogAsync(), _ => CanReload);
        ClearCacheCommand = new AsyncRelayCommand(_ => ClearCacheAsync(), _ => CanReload);
        SaveEpgCommand = new AsyncRelayCommand(_ => SaveEpgAsync());
        // Reload state changes are queued onto the UI dispatcher before notifications are raised;
        // if no application is running, nothing is raised.
        _reload.StateChanged += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(RaiseReloadState);
    }

    /// <summary>
    /// Built once per instance when the object is created; a theme whose file fails to load is left
    /// out.
    /// </summary>
    public IReadOnlyList<ThemeChoice> ThemeChoices { get; } = BuildThemeChoices();

    // Swatch colours come from the theme files, so they cannot drift from the
    // palettes they describe.
    private static IReadOnlyList<ThemeChoice> BuildThemeChoices()
    {
        // Themes are tried in this fixed order and the resulting list keeps that order.
        List<ThemeChoice> choices = [];
        foreach (string name in new[] { "Neon", "Nebula", "Aurora", "Synthwave", "Holographic", "ObsidianGold", "Gold", "Midnight", "Amber", "Light", "HighContrast" })
        {
            try
            {
                // Loading the dictionary from its relative URI parses the theme file immediately,
                // which is where a missing or broken file throws.
                ResourceDictionary palette = new() { Source = new Uri($"Themes/{name}.xaml", UriKind.Relative) };
                // Any key that is absent or not a brush falls back to a fixed colour, so one
                // incomplete theme still gets a swatch.
                Brush Get(string key, Brush fallback) => palette[key] as Brush ?? fallback;
                // Inserts a space wherever a lowercase letter is followed by an uppercase one, so
                // "ObsidianGold" becomes "Obsidian Gold" and "HighContrast" becomes "High
                // Contrast".
                string display = System.Text.RegularExpressions.Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ");
                choices.Add(new ThemeChoice(
                    name, display,
                    Get("Background", Brushes.Black), Get("Surface", Brushes.DimGray),
                    Get("Accent", Brushes.Cyan), Get("AccentGradient", Brushes.Cyan),
                    Get("TextPrimary", Brushes.White)));
            }
            catch (Exception ex) when (ex is IOException or System.Windows.Markup.XamlParseException or UriFormatException)
            {
                // A damaged theme is skipped; the other themes are still listed
            }
        }
        return choices;
    }

    /// <summary>
    /// Filled by the factory and kept in step with provider edits by replacing entries in place.
    /// </summary>
    public ObservableCollection<ProviderProfile> Providers { get; } = new();
    public IReadOnlyList<string> Themes { get; } = new[] { "Neon", "Gold", "Midnight", "Amber", "Light", "HighContrast" };
    /// <summary>
    /// Each choice pairs a layout value with its label and description text.
    /// </summary>
    public IReadOnlyList<ApplicationLayoutChoice> ApplicationLayouts { get; } = new[]
    {
        new ApplicationLayoutChoice(ApplicationLayout.WeldaRo, "weldaRo layout", "The original weldaRo dashboard and navigation."),
        new ApplicationLayoutChoice(ApplicationLayout.Nova, "Nova layout", "A futuristic command deck: glowing glass section cards under a hero band. Section pages stay the same."),
        new ApplicationLayoutChoice(ApplicationLayout.Nebula, "Nebula layout", "Default. A smart-TV shell with a left icon rail and a content-first home of trending rows. Section pages stay the same."),
        new ApplicationLayoutChoice(ApplicationLayout.Cinema, "Cinema layout", "A Flixer-inspired discovery shell with a hero, content rows and section-aware search."),
        new ApplicationLayoutChoice(ApplicationLayout.LiveTvList, "Live TV list layout", "The weldaRo shell with the optimized categories, channels and preview list for Live TV.")
    };
    public IReadOnlyList<CatalogLayout> CatalogLayouts { get; } = new[] { CatalogLayout.Grid, CatalogLayout.Netflix };
    public IReadOnlyList<PosterGridChoice> PosterGrids { get; } = new[]
    {
        new PosterGridChoice(PosterGridMode.Default, "Default", "Full-size posters, as the provider serves them"),
        new PosterGridChoice(PosterGridMode.Lightweight, "Lightweight", "Same tiles, posters decoded to the size they are shown"),
        new PosterGridChoice(PosterGridMode.Compact, "Compact", "Smaller tiles, more titles per screen, smallest posters")
    };
    public IReadOnlyList<CatalogBrowsingChoice> CatalogBrowsings { get; } = new[]
    {
        new CatalogBrowsingChoice(CatalogBrowsing.Pages, "Pages", "120 titles at a time, with Previous and Next"),
        new CatalogBrowsingChoice(CatalogBrowsing.Continuous, "Continuous scroll", "The whole category on one scroll, loaded as you reach it")
    };
    public IReadOnlyList<MultiScreenModeChoice> MultiScreenModes { get; } = new[]
    {
        new MultiScreenModeChoice(MultiScreenMode.LongPress, "Long press", "Panes fill the screen. Select one, long press to choose a channel"),
        new MultiScreenModeChoice(MultiScreenMode.Tabs, "Multi-screen tab", "A layout picker, channel list and Assign button under the panes")
    };
    /// <summary>
    /// The three cache modes; the chosen value also decides whether the auto reload schedule is
    /// shown.
    /// </summary>
    public IReadOnlyList<M3uSourceChoice> M3uSources { get; } = new[]
    {
        new M3uSourceChoice(M3uSource.LiveCache, "Live cache", "Recommended for instant navigation: keeps SQLite open, warms important rows in the background and preserves loaded Live TV, Movies, Series and Settings pages."),
        new M3uSourceChoice(M3uSource.Database, "SQLite cache", "Downloads and caches the provider locally, so it opens instantly afterwards and remembers favourites and resume points."),
        new M3uSourceChoice(M3uSource.Memory, "Network fetch", "Fetches only Live TV, Movies or Series when you open that section. Stalker Live TV does not wait for the VOD and series catalog.")
    };
    public IReadOnlyList<EpgSourceChoice> EpgSources { get; } = new[]
    {
        new EpgSourceChoice(EpgSource.Provider, "From the provider", "Ask the provider for each channel's guide as you select it"),
        new EpgSourceChoice(EpgSource.Xmltv, "Custom XMLTV file", "Read a guide from a URL, matched to channels by their tvg-id")
    };
    public IReadOnlyList<MediaPlayerChoice> MediaPlayers { get; } = new[]
    {
        new MediaPlayerChoice(MediaPlayerKind.LibMpv, "libmpv", "Recommended · FFmpeg decode · D3D11 hardware acceleration"),
        new MediaPlayerChoice(MediaPlayerKind.FFmpeg, "FFmpeg", "Native FFmpeg/Flyleaf engine with Direct3D 11 rendering"),
        new MediaPlayerChoice(MediaPlayerKind.External, "External player", "Use VLC, MPC, PotPlayer or another player already installed on this PC")
    };
    public IReadOnlyList<ExternalPlayerModeChoice> ExternalPlayerModes { get; } = new[]
    {
        new ExternalPlayerModeChoice(ExternalPlayerMode.ExternalWindow, "Separate window", "The selected media player owns its normal window and controls."),
        new ExternalPlayerModeChoice(ExternalPlayerMode.Embedded, "Inside weldaRo", "Try to host a classic Win32 player in the weldaRo screen; unsupported players fall back to their own window.")
    };
    public IReadOnlyList<string> SubtitleColors { get; } = new[] { "White", "Yellow", "Cyan", "Green" };
    public IReadOnlyList<LiveStreamFormatChoice> LiveStreamFormats { get; } = new[]
    {
        new LiveStreamFormatChoice(LiveStreamFormat.Auto, "Auto", "Detect provider support and prefer a verified M3U8 manifest"),
        new LiveStreamFormatChoice(LiveStreamFormat.Ts, "TS", "Use a continuous MPEG transport stream"),
        new LiveStreamFormatChoice(LiveStreamFormat.M3U8, "M3U8", "Force HTTP Live Streaming playlists and chunks"),
        new LiveStreamFormatChoice(LiveStreamFormat.SyntheticTs, "Synthetic TS", "Segment a continuous TS stream into a local HLS playlist for providers that only serve endless TS")
    };
    /// <summary>
    /// Hours 0 to 23 for the scheduled reload time.
    /// </summary>
    public IReadOnlyList<int> AutoReloadHours { get; } = Enumerable.Range(0, 24).ToArray();
    /// <summary>
    /// Picker offers quarter-hour minutes only, but the property itself accepts any minute from 0
    /// to 59.
    /// </summary>
    public IReadOnlyList<int> AutoReloadMinutes { get; } = new[] { 0, 15, 30, 45 };
    /// <summary>
    /// These lists follow the enums directly, so a new enum value appears in the picker with no
    /// change here.
    /// </summary>
    public IReadOnlyList<AspectMode> AspectModes { get; } = Enum.GetValues<AspectMode>();
    public IReadOnlyList<AudioLanguagePreference> AudioLanguages { get; } = Enum.GetValues<AudioLanguagePreference>();
    public IReadOnlyList<SubtitleLanguagePreference> SubtitleLanguages { get; } = Enum.GetValues<SubtitleLanguagePreference>();
    public IReadOnlyList<MultiScreenLayout> MultiScreenLayouts { get; } = Enum.GetValues<MultiScreenLayout>();
    /// <summary>
    /// Categories for the selected provider and the current order kind, in their saved order; moves
    /// change this list and then persist it.
    /// </summary>
    public ObservableCollection<Category> OrderedCategories { get; } = new();
    public IReadOnlyList<MediaKind> OrderKinds { get; } = new[] { MediaKind.Live, MediaKind.Movie, MediaKind.Series };

    /// <summary>
    /// A new selection re-evaluates the provider commands, then starts the category-order load and
    /// the cache status refresh without awaiting either, so the setter returns before they finish.
    /// </summary>
    public ProviderProfile? SelectedProvider { get => _selectedProvider; set { if (!Set(ref _selectedProvider, value)) { return; } ((AsyncRelayCommand)ResetCategoryAccessCommand).RaiseCanExecuteChanged(); ((AsyncRelayCommand)ResetCategoryOrderCommand).RaiseCanExecuteChanged(); RaiseReloadState(); LoadCategoryOrderAsync(); RefreshCacheStatusAsync(); } }
    /// <summary>
    /// Each setter below swaps in a copy of the record with one field changed; nothing is written
    /// to storage until a save command runs.
    /// </summary>
    public string Theme { get => _settings.Theme; set { _settings = _settings with { Theme = value }; Raise(); } }
    /// <summary>
    /// Also raises the summary, because its text depends on the layout.
    /// </summary>
    public ApplicationLayout ApplicationLayout { get => _settings.ApplicationLayout; set { _settings = _settings with { ApplicationLayout = value }; Raise(); Raise(nameof(ApplicationLayoutSummary)); } }
    /// <summary>
    /// Text chosen by layout value; any layout not named here gets the last message.
    /// </summary>
    public string ApplicationLayoutSummary => ApplicationLayout == ApplicationLayout.Cinema
        ? "Cinema layout uses Live cache so its Home rows, favorites, recent titles and scoped search are ready together. Applying it changes only the cache mode; your playlists and personal data are preserved."
        : ApplicationLayout == ApplicationLayout.Nova
            ? "Nova keeps the weldaRo shell and section pages, and restyles only the Home screen into a futuristic command deck of glowing section cards under a hero band."
            : ApplicationLayout == ApplicationLayout.Nebula
                ? "Nebula adds a left icon rail (Live TV, Movies, Series, DVR, Settings) for smart-TV style navigation and a flat guide home. Section pages keep the normal weldaRo presentation."
                : ApplicationLayout == ApplicationLayout.LiveTvList
                    ? "Live TV keeps its categories, channel list and preview visible together. Movies and Series keep the normal weldaRo presentation."
                    : "The original weldaRo dashboard, navigation and catalog presentation.";
    public CatalogLayout MoviesLayout { get => _settings.MoviesLayout; set { _settings = _settings with { MoviesLayout = value }; Raise(); } }
    public CatalogLayout SeriesLayout { get => _settings.SeriesLayout; set { _settings = _settings with { SeriesLayout = value }; Raise(); } }
    /// <summary>
    /// Raising the summary lets the memory estimate update as soon as another grid mode is picked.
    /// </summary>
    public PosterGridMode PosterGrid { get => _settings.PosterGrid; set { _settings = _settings with { PosterGrid = value }; Raise(); Raise(nameof(PosterGridSummary)); } }
    public string PosterGridSummary
    {
        get
        {
            // Tile and decode sizes come from the metrics for the mode, so this text always
            // matches what the grid uses.
            PosterGridMetrics metrics = PosterGridMetrics.For(PosterGrid);
            // A rough figure for one poster bitmap, so the cost of the mode is visible.
            double megabytes = metrics.EstimatedBitmapBytes(600) / 1024d / 1024d;
            // Modes that decode to fit report their decode width; the others report full-size
            // decoding.
            string decode = metrics.DecodesToFit ? $"decoded to {metrics.DecodeWidth} px" : "decoded at full size";
            // The estimate in bytes is divided by 1024 twice to give megabytes, formatted to two
            // decimals.
            return $"{metrics.TileWidth:0}×{metrics.PosterHeight:0} tiles, {decode} · about {megabytes:0.00} MB of memory per poster.";
        }
    }
    public MultiScreenMode MultiScreenMode { get => _settings.MultiScreenMode; set { _settings = _settings with { MultiScreenMode = value }; Raise(); Raise(nameof(MultiScreenModeSummary)); } }
    public string MultiScreenModeSummary => MultiScreenMode == MultiScreenMode.Tabs
        ? "Built for a mouse: the layout, the channel list and Assign sit in a bar under the panes, so everything is one click away and always on screen."
        : "Built for a touch screen: the panes get the whole window, and the channel list only appears when you ask for it. Long press a pane to open it, with categories along the top.";
    /// <summary>
    /// Raises the auto reload visibility too, since only the two cache modes offer a schedule.
    /// </summary>
    public M3uSource M3uSource { get => _settings.M3uSource; set { _settings = _settings with { M3uSource = value }; Raise(); Raise(nameof(M3uSourceSummary)); Raise(nameof(ShowAutoReload)); } }
    /// <summary>
    /// Describes the cache mode in effect; any value other than live cache and network fetch gets
    /// the SQLite text.
    /// </summary>
    public string M3uSourceSummary => M3uSource == M3uSource.LiveCache
        ? "Live cache: SQLite stays open for the app session, important categories and rows warm in the background, duplicate loads share one operation, and opened section pages keep their selection, search and content."
        : M3uSource == M3uSource.Memory
            ? "Network fetch: nothing is downloaded when you open a playlist. Only the section you enter is requested, then its working copy is kept so favourites, hidden categories and resume points continue to work."
            : "SQLite cache: the whole provider is downloaded and stored locally the moment you open it. The first open is slow, but every open after is instant and favourites, resume points and hidden categories survive a restart.";
    public CatalogBrowsing CatalogBrowsing { get => _settings.CatalogBrowsing; set { _settings = _settings with { CatalogBrowsing = value }; Raise(); Raise(nameof(CatalogBrowsingSummary)); } }
    public string CatalogBrowsingSummary => CatalogBrowsing == CatalogBrowsing.Continuous
        ? "The scrollbar covers the whole category, so on the largest ones it becomes a very small handle."
        : "Each category is served 120 titles at a time.";
    /// <summary>
    /// Raises the external player flag so the path and argument fields appear or hide together.
    /// </summary>
    public MediaPlayerKind MediaPlayer { get => _settings.MediaPlayer; set { _settings = _settings with { MediaPlayer = value }; Raise(); Raise(nameof(IsExternalPlayerSelected)); } }
    public bool IsExternalPlayerSelected => MediaPlayer == MediaPlayerKind.External;
    /// <summary>
    /// A stored null path reads back as empty text so the text box binds cleanly.
    /// </summary>
    public string ExternalPlayerPath { get => _settings.ExternalPlayerPath ?? string.Empty; set { _settings = _settings with { ExternalPlayerPath = value }; Raise(); } }
    /// <summary>
    /// Blank or whitespace arguments become the url placeholder again, so the external player
    /// always receives the stream address.
    /// </summary>
    public string ExternalPlayerArguments { get => _settings.ExternalPlayerArguments; set { _settings = _settings with { ExternalPlayerArguments = string.IsNullOrWhiteSpace(value) ? "{url}" : value }; Raise(); } }
    public ExternalPlayerMode ExternalPlayerMode { get => _settings.ExternalPlayerMode; set { _settings = _settings with { ExternalPlayerMode = value }; Raise(); } }
    public bool HardwareDecoding { get => _settings.HardwareDecoding; set { _settings = _settings with { HardwareDecoding = value }; Raise(); } }
    /// <summary>
    /// Out-of-range input is pulled back inside the limits, for example 50 becomes 100 and 20000
    /// becomes 15000.
    /// </summary>
    public int NetworkCachingMs { get => _settings.NetworkCachingMs; set { _settings = _settings with { NetworkCachingMs = Math.Clamp(value, 100, 15000) }; Raise(); } }
    /// <summary>
    /// Seconds are held between 10 and 3600; 5 becomes 10.
    /// </summary>
    public int VodCachingSeconds { get => _settings.VodCachingSeconds; set { _settings = _settings with { VodCachingSeconds = Math.Clamp(value, 10, 3600) }; Raise(); } }
    public bool AutoReloadEnabled { get => _settings.AutoReloadEnabled; set { _settings = _settings with { AutoReloadEnabled = value }; Raise(); } }
    /// <summary>
    /// The scheduled time is clamped to a valid hour and minute, so 25 becomes 23.
    /// </summary>
    public int AutoReloadHour { get => _settings.AutoReloadHour; set { _settings = _settings with { AutoReloadHour = Math.Clamp(value, 0, 23) }; Raise(); } }
    public int AutoReloadMinute { get => _settings.AutoReloadMinute; set { _settings = _settings with { AutoReloadMinute = Math.Clamp(value, 0, 59) }; Raise(); } }
    /// <summary>
    /// True only for the SQLite and live cache modes; network fetch keeps no local copy to reload.
    /// </summary>
    public bool ShowAutoReload => M3uSource is M3uSource.Database or M3uSource.LiveCache;

    /// <summary>
    /// Reads one flag from the day bitmask, so each checkbox reflects exactly its own day.
    /// </summary>
    private bool GetDay(ReloadDays day) => _settings.AutoReloadDays.HasFlag(day);

    /// <summary>
    /// The calling property's name is filled in automatically, so each day checkbox raises its own
    /// notification.
    /// </summary>
    private void SetDay(ReloadDays day, bool selected, [System.Runtime.CompilerServices.CallerMemberName] string? property = null)
    {
        // Selecting ORs the day into the mask and clearing ANDs with its complement; clearing
        // Monday from All leaves the other six days set.
        ReloadDays days = selected ? _settings.AutoReloadDays | day : _settings.AutoReloadDays & ~day;
        _settings = _settings with { AutoReloadDays = days };
        Raise(property);
        // Any change to a single day can move the mask to or away from All, so the every-day
        // switch is re-raised too.
        Raise(nameof(AutoReloadEveryDay));
    }

    /// <summary>
    /// The auto reload days as seven checkboxes rather than a bitmask anyone should type in.
    /// Every day is on by default.
    /// </summary>
    public bool AutoReloadMondayOn { get => GetDay(ReloadDays.Monday); set => SetDay(ReloadDays.Monday, value); }
    /// <summary>
    /// Each day property only reads or flips its own flag; the others are left alone.
    /// </summary>
    public bool AutoReloadTuesdayOn { get => GetDay(ReloadDays.Tuesday); set => SetDay(ReloadDays.Tuesday, value); }
    public bool AutoReloadWednesdayOn { get => GetDay(ReloadDays.Wednesday); set => SetDay(ReloadDays.Wednesday, value); }
    public bool AutoReloadThursdayOn { get => GetDay(ReloadDays.Thursday); set => SetDay(ReloadDays.Thursday, value); }
    public bool AutoReloadFridayOn { get => GetDay(ReloadDays.Friday); set => SetDay(ReloadDays.Friday, value); }
    public bool AutoReloadSaturdayOn { get => GetDay(ReloadDays.Saturday); set => SetDay(ReloadDays.Saturday, value); }
    public bool AutoReloadSundayOn { get => GetDay(ReloadDays.Sunday); set => SetDay(ReloadDays.Sunday, value); }

    /// <summary>
    /// Tri-state in effect: true only when the mask equals All exactly, false for any partial set
    /// or for none.
    /// </summary>
    public bool AutoReloadEveryDay
    {
        get => _settings.AutoReloadDays == ReloadDays.All;
        set
        {
            // Turning it off clears every day, which leaves the schedule with no day selected, not
            // a default.
            _settings = _settings with { AutoReloadDays = value ? ReloadDays.All : ReloadDays.None };
            Raise();
            // Every day checkbox is re-raised because all seven change at once.
            foreach (string name in new[] { nameof(AutoReloadMondayOn), nameof(AutoReloadTuesdayOn), nameof(AutoReloadWednesdayOn), nameof(AutoReloadThursdayOn), nameof(AutoReloadFridayOn), nameof(AutoReloadSaturdayOn), nameof(AutoReloadSundayOn) })
            { Raise(name); }
        }
    }
    /// <summary>
    /// Attempts are held between 0 and 10.
    /// </summary>
    public int ReconnectAttempts { get => _settings.ReconnectAttempts; set { _settings = _settings with { ReconnectAttempts = Math.Clamp(value, 0, 10) }; Raise(); } }
    public LiveStreamFormat LiveStreamFormat { get => _settings.LiveStreamFormat; set { _settings = _settings with { LiveStreamFormat = value }; Raise(); } }
    public bool M3uHttpsCompatibility { get => _settings.M3uHttpsCompatibility; set { _settings = _settings with { M3uHttpsCompatibility = value }; Raise(); } }
    public AspectMode AspectMode { get => _settings.AspectMode; set { _settings = _settings with { AspectMode = value }; Raise(); } }
    public bool AdaptivePlayback { get => _settings.AdaptivePlayback; set { _settings = _settings with { AdaptivePlayback = value }; Raise(); } }
    public AudioLanguagePreference PreferredAudioLanguage { get => _settings.PreferredAudioLanguage; set { _settings = _settings with { PreferredAudioLanguage = value }; Raise(); } }
    public SubtitleLanguagePreference PreferredSubtitleLanguage { get => _settings.PreferredSubtitleLanguage; set { _settings = _settings with { PreferredSubtitleLanguage = value }; Raise(); } }
    public bool AutomaticSubtitles { get => _settings.AutomaticSubtitles; set { _settings = _settings with { AutomaticSubtitles = value }; Raise(); } }
    public bool AutoplayNext { get => _settings.AutoplayNext; set { _settings = _settings with { AutoplayNext = value }; Raise(); } }
    public bool RememberPlaybackPosition { get => _settings.RememberPlaybackPosition; set { _settings = _settings with { RememberPlaybackPosition = value }; Raise(); } }
    public bool ReconnectEnabled { get => _settings.ReconnectEnabled; set { _settings = _settings with { ReconnectEnabled = value }; Raise(); } }
    public MultiScreenLayout MultiScreenLayout { get => _settings.MultiScreenLayout; set { _settings = _settings with { MultiScreenLayout = value }; Raise(); } }
    /// <summary>
    /// At least one and at most four downloads run side by side; 0 becomes 1 and 9 becomes 4.
    /// </summary>
    public int DownloadsParallel { get => _settings.DownloadsParallel; set { _settings = _settings with { DownloadsParallel = Math.Clamp(value, 1, 4) }; Raise(); } }

    public bool DownloadsSkipMetered { get => _settings.DownloadsSkipMetered; set { _settings = _settings with { DownloadsSkipMetered = value }; Raise(); } }

    public bool DeleteWatchedDownloads { get => _settings.DeleteWatchedDownloads; set { _settings = _settings with { DeleteWatchedDownloads = value }; Raise(); } }

    /// <summary>
    /// Asked of the autostart service each time the value is read.
    /// </summary>
    public bool AutostartSupported => _autostart.IsSupported;

    /// <summary>
    /// Unlike most settings, this takes effect at once by registering or removing the startup
    /// entry, before any save.
    /// </summary>
    public bool AutostartEnabled
    {
        get => _settings.AutostartEnabled;
        set
        {
            // Skipping an unchanged value avoids re-registering and a repeated status message.
            if (_settings.AutostartEnabled == value) { return; }
            _settings = _settings with { AutostartEnabled = value };
            // Passes the current minimised choice so the entry opens the window in the right mode.
            _autostart.Apply(value, _settings.AutostartMinimized);
            Raise();
            Status = value ? "weldaRo will start when you sign in." : "weldaRo will no longer start automatically.";
        }
    }

    /// <summary>
    /// Stored every time, but re-registration only happens while autostart is on.
    /// </summary>
    public bool AutostartMinimized
    {
        get => _settings.AutostartMinimized;
        set
        {
            if (_settings.AutostartMinimized == value) { return; }
            _settings = _settings with { AutostartMinimized = value };
            // Re-register immediately so the open mode matches the switch, not just the next login
            if (_settings.AutostartEnabled) { _autostart.Apply(true, value); }
            Raise();
        }
    }
    /// <summary>
    /// A new kind reloads the list without awaiting it; the load itself discards results that
    /// arrive for a kind no longer chosen.
    /// </summary>
    public MediaKind OrderKind { get => _orderKind; set { if (Set(ref _orderKind, value)) { LoadCategoryOrderAsync(); } } }
    /// <summary>
    /// The move commands depend on the selected row's position, so they are re-evaluated on every
    /// selection change.
    /// </summary>
    public Category? SelectedOrderCategory { get => _selectedOrderCategory; set { if (Set(ref _selectedOrderCategory, value)) { RaiseMoveCommands(); } } }
    /// <summary>
    /// Applies at once: the debug service, the command's CanExecute and the debug window all follow
    /// the switch before the save starts.
    /// </summary>
    public bool LiveDebugEnabled
    {
        get => _settings.LiveDebugEnabled;
        set
        {
            if (_settings.LiveDebugEnabled == value) { return; }

            // The updated record is captured before the save begins, so the save writes this state
            // even if later edits replace the field meanwhile.
            AppSettings updated = _settings with { LiveDebugEnabled = value };
            _settings = updated;
            _liveDebug.IsEnabled = value;
            Raise();
            ((RelayCommand)OpenLiveDebugCommand).RaiseCanExecuteChanged();
            if (value) { _openLiveDebug(); }
            else { _closeLiveDebug(); }
            // The save is not awaited; its outcome arrives later as a status message, and any
            // other unsaved edits in the record are saved with it.
            _ = PersistLiveDebugAsync(value, updated);
        }
    }

    public bool ShowPlaybackBitstreamInfo { get => _settings.ShowPlaybackBitstreamInfo; set { _settings = _settings with { ShowPlaybackBitstreamInfo = value }; Raise(); } }
    /// <summary>
    /// Subtitle size is held between 60 and 180 percent, opacity between 20 and 100.
    /// </summary>
    public int SubtitleSizePercent { get => _settings.SubtitleSizePercent; set { _settings = _settings with { SubtitleSizePercent = Math.Clamp(value, 60, 180) }; Raise(); } }
    public int SubtitleOpacityPercent { get => _settings.SubtitleOpacityPercent; set { _settings = _settings with { SubtitleOpacityPercent = Math.Clamp(value, 20, 100) }; Raise(); } }
    public string SubtitleColor { get => _settings.SubtitleColor; set { _settings = _settings with { SubtitleColor = value }; Raise(); } }

    public bool EnableEpg
    {
        get => _settings.EnableEpg;
        // Turning the guide on or off changes both whether the URL box is editable and the summary
        // text.
        set { _settings = _settings with { EnableEpg = value }; Raise(); Raise(nameof(IsCustomEpgEditable)); Raise(nameof(EpgSummary)); }
    }

    public EpgSource EpgSource
    {
        get => _settings.EpgSource;
        set { _settings = _settings with { EpgSource = value }; Raise(); Raise(nameof(IsCustomEpgEditable)); Raise(nameof(EpgSummary)); }
    }

    public string CustomEpgUrl
    {
        get => _settings.CustomEpgUrl ?? string.Empty;
        // Blank input is stored as null and other input is trimmed, so "  " clears the URL and " x
        // " is saved as "x".
        set { _settings = _settings with { CustomEpgUrl = string.IsNullOrWhiteSpace(value) ? null : value.Trim() }; Raise(); Raise(nameof(EpgSummary)); }
    }

    /// <summary>
    /// The URL box is editable only with the guide on and the XMLTV source chosen.
    /// </summary>
    public bool IsCustomEpgEditable => EnableEpg && EpgSource == EpgSource.Xmltv;

    /// <summary>
    /// Checked in order: guide off, provider source, then XMLTV with or without a URL.
    /// </summary>
    public string EpgSummary => !EnableEpg
        ? "Programme information is off. Live TV shows channel names only."
        : EpgSource == EpgSource.Provider
            ? "Each channel's guide is fetched from your provider as you select it."
            : string.IsNullOrWhiteSpace(CustomEpgUrl)
                ? "Enter the URL of an XMLTV file, or the guide will fall back to the URL set on the provider."
                : "The XMLTV file is read once and matched to channels by their tvg-id.";

    /// <summary>
    /// Bound to the on-screen switch only; the stored value changes when parental controls are
    /// saved.
    /// </summary>
    public bool ParentalControlEnabled
    {
        get => _parentalControlEnabled;
        set => Set(ref _parentalControlEnabled, value);
    }

    public bool HideAdultCategories
    {
        get => _hideAdultCategories;
        set => Set(ref _hideAdultCategories, value);
    }

    /// <summary>
    /// A PIN counts as set only when both the hash and the salt are present.
    /// </summary>
    public bool HasParentalPin => !string.IsNullOrWhiteSpace(_settings.ParentalPinHash) && !string.IsNullOrWhiteSpace(_settings.ParentalPinSalt);

    /// <summary>
    /// Null input is stored as empty text, so the PIN checks below never see null.
    /// </summary>
    public string CurrentParentalPin
    {
        get => _currentParentalPin;
        set => Set(ref _currentParentalPin, value ?? string.Empty);
    }

    public string NewParentalPin
    {
        get => _newParentalPin;
        set => Set(ref _newParentalPin, value ?? string.Empty);
    }

    public string ConfirmParentalPin
    {
        get => _confirmParentalPin;
        set => Set(ref _confirmParentalPin, value ?? string.Empty);
    }
    /// <summary>
    /// Only this class sets the status; views just read it.
    /// </summary>
    public string Status { get => _status; private set => Set(ref _status, value); }

    /// <summary>
    /// The assembly running this code, used for its version, file location and build time.
    /// </summary>
    private static System.Reflection.Assembly AppAssembly => System.Reflection.Assembly.GetExecutingAssembly();

    public string AppProductName => "weldaRo Desktop";
    /// <summary>
    /// Prefers the product version of the running executable and falls back to the assembly version
    /// when none can be read.
    /// </summary>
    public string AppVersion
    {
        get
        {
            try
            {
                // The process path comes first because it names the executable file that carries
                // the product version.
                string path = Environment.ProcessPath ?? AppAssembly.Location;
                if (!string.IsNullOrEmpty(path))
                {
                    string? productVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).ProductVersion;
                    // Build metadata after a plus sign is dropped, so "2.4.1+a1b2" is shown as
                    // "2.4.1".
                    if (!string.IsNullOrWhiteSpace(productVersion)) { return productVersion.Split('+')[0].Trim(); }
                }
            }
            catch (Exception ex) when (ex is FileNotFoundException or UnauthorizedAccessException)
            {
                // Fall back to the assembly version below
            }
            // Three parts of the assembly version, or a fixed value when it has none.
            return AppAssembly.GetName().Version?.ToString(3) ?? "1.0.0";
        }
    }
    public string AppRuntime => System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
    public string AppOs => System.Runtime.InteropServices.RuntimeInformation.OSDescription.Trim();
    /// <summary>
    /// Lowercased name of the process architecture, such as "x64".
    /// </summary>
    public string AppArchitecture => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
    public string AppMediaEngine => "libmpv (primary) · FFmpeg · libVLC";
    public string AppPortal => "https://www.portal.example";
    public string AppWebsite => "www.portal.example";
    public string AppBuildDate
    {
        get
        {
            try
            {
                string path = AppAssembly.Location;
                // Single-file apps report an empty assembly location, so the executable path is
                // used instead.
                if (string.IsNullOrEmpty(path)) { path = Environment.ProcessPath ?? string.Empty; }
                return string.IsNullOrEmpty(path) ? "—" : File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A dash is shown when the file cannot be read.
                return "—";
            }
        }
    }

    /// <summary>
    /// Everything on the about panel in one block, one item per line, for pasting into a support
    /// request.
    /// </summary>
    public string AboutClipboardText =>
        $"{AppProductName} {AppVersion}\n" +
        $"Runtime: {AppRuntime}\n" +
        $"OS: {AppOs}\n" +
        $"Architecture: {AppArchitecture}\n" +
        $"Media engine: {AppMediaEngine}\n" +
        $"Build date: {AppBuildDate}\n" +
        $"Website: {WebsiteUrl}\n" +
        $"Portal: {AppPortal}";

    public const string WebsiteUrl = "http://www.portal.example";

    public const string PrivacyPolicyUrl = "https://www.portal.example/privacy-policy";

    /// <summary>
    /// Each command is created in the constructor and never replaced; the typed casts elsewhere
    /// depend on their concrete types.
    /// </summary>
    public ICommand AddProviderCommand { get; }
    public ICommand ActivationCommand { get; }
    public ICommand SetActiveCommand { get; }
    public ICommand RefreshProviderCommand { get; }
    public ICommand DeleteProviderCommand { get; }
    public ICommand ApplyAppearanceCommand { get; }
    public ICommand SaveParentalControlsCommand { get; }
    public ICommand ResetCategoryAccessCommand { get; }
    public ICommand OpenLiveDebugCommand { get; }
    public ICommand OpenMultiScreenCommand { get; }
    public ICommand OpenPrivacyPolicyCommand { get; }
    public ICommand MoveCategoryUpCommand { get; }
    public ICommand MoveCategoryDownCommand { get; }
    public ICommand ResetCategoryOrderCommand { get; }
    public ICommand OpenDownloadsCommand { get; }
    public ICommand BrowseExternalPlayerCommand { get; }
    public ICommand OpenPlaylistHubCommand { get; }
    public ICommand CopyAboutCommand { get; }
    public ICommand OpenWebsiteCommand { get; }
    public ICommand ReloadCatalogCommand { get; }
    public ICommand ClearCacheCommand { get; }

    public ICommand SaveEpgCommand { get; }

    /// <summary>
    /// Saves the whole settings record, then clears the guide service so guide data is read again
    /// with the new settings.
    /// </summary>
    private async Task SaveEpgAsync()
    {
        await SaveSettingsAsync(_settings);
        _epg?.Clear();
        // Live TV must be reopened before the new guide settings are visible.
        Status = EnableEpg ? "Programme guide settings saved. Reopen Live TV to see them applied." : "Programme guide turned off.";
    }

    /// <summary>
    /// Counts and disk size for the selected provider's cache; the empty value stands for no
    /// provider or nothing cached.
    /// </summary>
    private CatalogCacheStatus _cacheStatus = CatalogCacheStatus.Empty;

    public CatalogCacheStatus CacheStatus
    {
        get => _cacheStatus;
        // Both derived texts are raised only when the status value actually changes.
        private set { if (Set(ref _cacheStatus, value)) { Raise(nameof(CacheSummary)); Raise(nameof(CacheLastRefresh)); } }
    }

    /// <summary>
    /// Bytes are divided by 1048576 for megabytes with one decimal, so 5,242,880 bytes shows as
    /// "5.0 MB".
    /// </summary>
    public string CacheSummary => CacheStatus.IsEmpty
        ? "Nothing is cached for this provider yet."
        : $"{CacheStatus.LiveChannels:N0} live · {CacheStatus.Movies:N0} movies · {CacheStatus.Series:N0} series · {CacheStatus.Categories:N0} categories · {CacheStatus.DatabaseBytes / 1048576d:0.0} MB on disk";

    /// <summary>
    /// The stored UTC refresh time is shown in local time; a null time gives the never-reloaded
    /// note.
    /// </summary>
    public string CacheLastRefresh => CacheStatus.LastRefreshUtc is { } last
        ? $"Last reloaded {last.ToLocalTime():d MMMM yyyy, HH:mm}."
        : "This provider has never been reloaded.";

    public bool IsReloading => _reload.IsReloading;
    /// <summary>
    /// Requires a selected provider and no reload already running, so a second reload cannot start
    /// while one is in progress.
    /// </summary>
    public bool CanReload => SelectedProvider != null && !_reload.IsReloading;
    public string ReloadLabel => IsReloading ? "Reloading…" : "Reload now";

    /// <summary>
    /// Clears and refetches through the reload service, then refreshes the provider row and cache
    /// figures.
    /// </summary>
    private async Task ReloadCatalogAsync()
    {
        Status = "Clearing the cache and fetching the catalog again…";
        // The reload service returns a result with its own message instead of throwing, so the
        // status always changes.
        CatalogReloadResult result = await _reload.ReloadAsync(SelectedProvider);
        Status = result.Message;

        if (result.IsSuccess && SelectedProvider is not null)
        {
            // The provider row carries the new refresh time; keep it so the
            // "never" note is replaced without reopening the dialog.
            ProviderProfile? updated = (await _providers.GetAllAsync()).FirstOrDefault(provider => provider.Id == SelectedProvider.Id);
            if (updated is not null)
            {
                // The collection entry is swapped for the new copy so the list binds to the
                // provider with its latest refresh time.
                int index = Providers.IndexOf(SelectedProvider);
                if (index >= 0) { Providers[index] = updated; }
                // Writes the field directly so the setter's category reload and cache refresh are
                // not started; the cache is refreshed below instead.
                _selectedProvider = updated;
                Raise(nameof(SelectedProvider));
            }
            await _providerChanged(updated!);
        }

        // Runs whether or not the reload succeeded, so the figures match what is stored.
        await RefreshCacheStatusAsync();
    }

    /// <summary>
    /// Clears the selected provider's cache only after the user confirms.
    /// </summary>
    private async Task ClearCacheAsync()
    {
        if (SelectedProvider is null) { return; }
        // Anything other than Yes cancels and nothing is cleared.
        if (MessageBox.Show(
                $"Clear the cached catalog for {SelectedProvider.Name}?\n\nFavourites, resume points and hidden categories for this provider are cleared with it. Reload afterwards to fetch the catalog again.",
                "Clear cache", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) { return; }

        CatalogReloadResult result = await _reload.ClearAsync(SelectedProvider);
        Status = result.Message;
        await RefreshCacheStatusAsync();
    }

    /// <summary>
    /// Reads the cache figures for the selected provider, or the empty status when none is
    /// selected, then refreshes the reload controls.
    /// </summary>
    private async Task RefreshCacheStatusAsync()
    {
        CacheStatus = SelectedProvider is null
            ? CatalogCacheStatus.Empty
            : await _catalog.GetCacheStatusAsync(SelectedProvider.Id);
        RaiseReloadState();
    }

    /// <summary>
    /// Re-raises every reload-related property and both reload command states together, so the
    /// button label and enabled state always agree.
    /// </summary>
    private void RaiseReloadState()
    {
        Raise(nameof(IsReloading));
        Raise(nameof(CanReload));
        Raise(nameof(ReloadLabel));
        ((AsyncRelayCommand)ReloadCatalogCommand).RaiseCanExecuteChanged();
        ((AsyncRelayCommand)ClearCacheCommand).RaiseCanExecuteChanged();
    }
    private readonly IEpgService? _epg;
    private readonly CatalogReloadService _reload;

    /// <summary>
    /// The only way to build this view model: constructs it, loads stored settings and adopts the
    /// services' actual state before returning.
    /// </summary>
    public static async Task<SettingsViewModel> CreateAsync(IProviderRepository providers, ICatalogRepository catalog, ISettingsStore settingsStore,
        IProviderClientFactory clients, ThemeService themes, ILiveDebugService liveDebug, Func<ProviderProfile, Task> providerChanged, Action addProvider,
        Action showActivation, Action openLiveDebug, Action closeLiveDebug, IAutostartService autostart,
        Action openPlaylistHub, Action openMultiScreen, Action openDownloads, CatalogReloadService reload,
        IEpgService? epg = null, Action<AppSettings>? settingsApplied = null)
    {
        SettingsViewModel model = new(providers, catalog, settingsStore, clients, themes, liveDebug, providerChanged, addProvider, showActivation, openLiveDebug, closeLiveDebug, autostart, openPlaylistHub, openMultiScreen, openDownloads, reload, epg, settingsApplied);
        // Replaces the defaults; nothing else has read them yet, so no change notification is
        // needed.
        model._settings = await settingsStore.LoadAsync();
        // The live debug preference is owned by ILiveDebugService; keep the two
        // in step so the view model, the startup hook and the window all agree.
        if (model._settings.LiveDebugEnabled != liveDebug.IsEnabled)
        { model._settings = model._settings with { LiveDebugEnabled = liveDebug.IsEnabled }; }

        // The checkbox reflects what is actually registered with Windows, which
        // also catches a startup entry that was removed outside the app.
        bool registered = autostart.IsEnabled();
        // The stored autostart flag gives way to the current registration, whether the entry was
        // added or removed elsewhere.
        if (model._settings.AutostartEnabled != registered)
        { model._settings = model._settings with { AutostartEnabled = registered }; }
        // The parental switches and the last saved enabled flag start from the stored settings.
        model._parentalControlEnabled = model._settings.ParentalControlEnabled;
        model._loadedParentalControlEnabled = model._settings.ParentalControlEnabled;
        model._hideAdultCategories = model._settings.HideAdultCategories;
        // Providers are added in the order the repository returns them.
        foreach (ProviderProfile profile in await providers.GetAllAsync()) { model.Providers.Add(profile); }
        // Selects the active provider, or the first one if none is active; with no providers the
        // selection stays null.
        model.SelectedProvider = model.Providers.FirstOrDefault(provider => provider.IsActive) ?? model.Providers.FirstOrDefault();
        // Awaited here so the category list is filled before the model is returned; the load
        // started by the selection setter is superseded or repeated.
        await model.LoadCategoryOrderAsync();
        return model;
    }
    /// <summary>
    /// Fills the ordering list with the selected provider's categories for the current kind.
    /// </summary>
    private async Task LoadCategoryOrderAsync()
    {
        // Cleared first so an old provider's categories never stay on screen while the fetch runs,
        // or when no provider is selected.
        OrderedCategories.Clear();
        if (SelectedProvider is not { } provider) { return; }
        // Provider and kind are captured before the await, so the checks below compare against the
        // values this fetch was made for.
        MediaKind kind = OrderKind;
        IReadOnlyList<Category> categories = await _catalog.GetCategoriesAsync(provider.Id, kind);
        // Loads overlap when the provider or kind changes again before a fetch ends. Only a load
        // for the current provider and kind fills the list, and it clears it again first, so no
        // category is listed twice or under another kind.
        if (provider != SelectedProvider || kind != OrderKind) { return; }
        // Cleared again because another load may have filled the list during the await.
        OrderedCategories.Clear();
        foreach (Category category in categories)
        { OrderedCategories.Add(category); }
        // Selects the first category, or none when the list is empty, which also disables the move
        // buttons.
        SelectedOrderCategory = OrderedCategories.FirstOrDefault();
    }

    /// <summary>
    /// True only when the selected category is in the list and its new position stays inside it;
    /// the first item cannot move up and the last cannot move down.
    /// </summary>
    private bool CanMoveCategory(int delta)
    {
        if (SelectedOrderCategory is null) { return false; }
        int index = OrderedCategories.IndexOf(SelectedOrderCategory);
        return index >= 0 && index + delta >= 0 && index + delta < OrderedCategories.Count;
    }

    /// <summary>
    /// Moves the selected category one place, then saves the complete order for this provider and
    /// kind.
    /// </summary>
    private async Task MoveCategoryAsync(int delta)
    {
        if (SelectedOrderCategory is null) { return; }
        int index = OrderedCategories.IndexOf(SelectedOrderCategory);
        // Repeats the bounds check because the command can run after the list has changed.
        if (index < 0 || index + delta < 0 || index + delta >= OrderedCategories.Count) { return; }

        Category moved = SelectedOrderCategory;
        // With [A, B, C] and B selected, moving up gives [B, A, C].
        OrderedCategories.Move(index, index + delta);
        // Keeps the moved category selected so repeated presses keep moving the same one.
        SelectedOrderCategory = moved;
        if (SelectedProvider is null) { return; }
        // The full list of ids in the new order is saved, not just the two that swapped.
        await _catalog.SetCategoryOrderAsync(SelectedProvider.Id, OrderKind, OrderedCategories.Select(category => category.Id).ToArray());
        Status = $"{moved.Name} moved. Reopen the catalog to see the new order.";
        RaiseMoveCommands();
    }

    /// <summary>
    /// Asks the catalog to drop the saved order for this kind, then reloads the list to show the
    /// restored order.
    /// </summary>
    private async Task ResetCategoryOrderAsync()
    {
        if (SelectedProvider is null) { return; }
        await _catalog.ResetCategoryOrderAsync(SelectedProvider.Id, OrderKind);
        await LoadCategoryOrderAsync();
        Status = "Category order reset to alphabetical.";
    }

    /// <summary>
    /// Both buttons are re-evaluated because one move can change which ends the selection is at.
    /// </summary>
    private void RaiseMoveCommands()
    {
        (MoveCategoryUpCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (MoveCategoryDownCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Opens the policy page through the shell's default browser; if that fails the status shows
    /// the address to visit instead.
    /// </summary>
    private void OpenPrivacyPolicy()
    {
        try
        {
            // Shell execute is needed for a web address to be opened by the default browser and
            // not run as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PrivacyPolicyUrl)
            { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Status = $"The privacy policy could not be opened: {ex.Message}. Visit {PrivacyPolicyUrl}";
        }
    }

    private void CopyAbout()
    {
        try
        {
            // The clipboard can be held by another process, which surfaces as one of the two
            // exceptions caught below.
            System.Windows.Clipboard.SetText(AboutClipboardText);
            Status = "About information copied to the clipboard.";
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
        { Status = $"Could not copy: {ex.Message}"; }
    }

    /// <summary>
    /// Same shell launch as the privacy policy, with the address shown in the status on failure.
    /// </summary>
    private void OpenWebsite()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(WebsiteUrl)
            { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Status = $"The website could not be opened: {ex.Message}. Visit {WebsiteUrl}";
        }
    }

    /// <summary>
    /// Lets the user pick an executable and switches the player kind to external; nothing is saved
    /// until the next save.
    /// </summary>
    private void BrowseExternalPlayer()
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = "Choose an installed media player",
            Filter = "Applications (*.exe)|*.exe|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        // Cancelling the dialog leaves the path and player unchanged.
        if (dialog.ShowDialog() != true) { return; }
        ExternalPlayerPath = dialog.FileName;
        MediaPlayer = MediaPlayerKind.External;
        // The status names the file without its folder or extension.
        Status = $"Selected {System.IO.Path.GetFileNameWithoutExtension(dialog.FileName)}. Save playback settings to apply it.";
    }

    /// <summary>
    /// Saves appearance and playback settings, applies the theme and tells the host about the new
    /// settings.
    /// </summary>
    private async Task SaveAsync()
    {
        // External playback needs an existing executable path; otherwise the save is refused and
        // nothing is written.
        if (_settings.MediaPlayer == MediaPlayerKind.External &&
            (string.IsNullOrWhiteSpace(_settings.ExternalPlayerPath) || !System.IO.File.Exists(_settings.ExternalPlayerPath)))
        { Status = "Choose a valid external media-player executable before selecting External player."; return; }

        // Cinema with network fetch is changed to live cache before saving, so the two are never
        // stored together.
        bool switchedCinemaCache = _settings.ApplicationLayout == ApplicationLayout.Cinema && _settings.M3uSource == M3uSource.Memory;
        if (switchedCinemaCache)
        {
            _settings = _settings with { M3uSource = M3uSource.LiveCache };
            // The picker and its summary are re-raised because the record changed without going
            // through the setter.
            Raise(nameof(M3uSource));
            Raise(nameof(M3uSourceSummary));
        }

        await SaveSettingsAsync(_settings);
        // Theme and the host callback run only after the record has been saved.
        _themes.Apply(_settings.Theme);
        _settingsApplied?.Invoke(_settings);
        Status = switchedCinemaCache ? "Cinema layout applied. Cache mode changed to Live cache; playlists, favorites, history and resume data were preserved." : "Appearance and playback preferences saved.";
    }

    /// <summary>
    /// Saves the snapshot taken when live debug changed, reporting success or failure in the
    /// status; the switch stays as set either way.
    /// </summary>
    private async Task PersistLiveDebugAsync(bool enabled, AppSettings snapshot)
    {
        try
        {
            await SaveSettingsAsync(snapshot);
            Status = enabled ? "Live Debug enabled and saved." : "Live Debug disabled and saved.";
        }
        catch (Exception ex)
        {
            Status = $"Live Debug changed for this session, but the preference could not be saved: {ex.Message}";
        }
    }

    /// <summary>
    /// Every save goes through here, so writes reach the store one after another in the order they
    /// get the gate.
    /// </summary>
    private async Task SaveSettingsAsync(AppSettings snapshot)
    {
        await _settingsSaveGate.WaitAsync();
        // The gate is released in finally so a failed save does not block every later one.
        try { await _settingsStore.SaveAsync(snapshot); }
        finally { _settingsSaveGate.Release(); }
    }

    /// <summary>
    /// Checks the PIN rules, then stores the parental switches with the existing or a new PIN hash
    /// and salt.
    /// </summary>
    private async Task SaveParentalControlsAsync()
    {
        // Any text in either new-PIN box counts as a request to change the PIN.
        bool requestingPinChange = !string.IsNullOrWhiteSpace(NewParentalPin) || !string.IsNullOrWhiteSpace(ConfirmParentalPin);
        // With a PIN set, both disabling controls that were saved as on and changing the PIN
        // require the current PIN; enabling, or keeping them on, does not.
        if (HasParentalPin && ((_loadedParentalControlEnabled && !ParentalControlEnabled) || requestingPinChange) &&
            !ParentalControl.VerifyPin(CurrentParentalPin, _settings.ParentalPinHash, _settings.ParentalPinSalt))
        {
            Status = "The current parental PIN is incorrect.";
            return;
        }

        // Controls cannot be turned on with no PIN unless one is being created in the same save.
        if (ParentalControlEnabled && !HasParentalPin && !requestingPinChange)
        {
            Status = "Create a four-digit PIN before enabling parental controls.";
            return;
        }

        // The stored hash and salt carry over unchanged when no new PIN is entered.
        string hash = _settings.ParentalPinHash;
        string salt = _settings.ParentalPinSalt;
        if (requestingPinChange)
        {
            // New PIN rules are checked in order: valid format first, then a match with the
            // confirmation.
            if (!ParentalControl.IsValidPin(NewParentalPin)) { Status = "The new parental PIN must contain exactly four digits."; return; }
            if (!string.Equals(NewParentalPin, ConfirmParentalPin, StringComparison.Ordinal)) { Status = "The new parental PIN entries do not match."; return; }
            (hash, salt) = ParentalControl.HashPin(NewParentalPin);
        }

        // Only here do the parental switches and the PIN reach the settings record.
        _settings = _settings with { ParentalControlEnabled = ParentalControlEnabled, HideAdultCategories = HideAdultCategories, ParentalPinHash = hash, ParentalPinSalt = salt };
        await SaveSettingsAsync(_settings);
        // Records the saved state so the next save knows whether controls were on.
        _loadedParentalControlEnabled = ParentalControlEnabled;
        // PIN text is cleared from memory and the boxes after saving.
        NewParentalPin = ConfirmParentalPin = CurrentParentalPin = string.Empty;
        // Raised because a first PIN changes whether one is set.
        Raise(nameof(HasParentalPin));
        Status = ParentalControlEnabled ? "Parental controls are active." : "Parental controls are disabled.";
    }

    /// <summary>
    /// After confirmation, makes every hidden or locked category of the selected provider visible
    /// again.
    /// </summary>
    private async Task ResetCategoryAccessAsync()
    {
        if (SelectedProvider is null ||
            MessageBox.Show($"Make every hidden or locked category visible again for {SelectedProvider.Name}?", "Restore category access",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { return; }
        await _catalog.ResetCategoryAccessAsync(SelectedProvider.Id);
        Status = "All hidden and locked categories were restored. Reopen a catalog to refresh it.";
    }

    /// <summary>
    /// Makes the selected provider the active one in storage and in the list, then notifies the
    /// host.
    /// </summary>
    private async Task SetActiveAsync()
    {
        if (SelectedProvider is null) { return; }
        Guid activeId = SelectedProvider.Id;
        await _providers.SetActiveAsync(activeId);
        // Each entry is replaced by a copy whose active flag is true only for the chosen id, so
        // exactly that one shows as active.
        for (int index = 0; index < Providers.Count; index++)
        { Providers[index] = Providers[index] with { IsActive = Providers[index].Id == activeId }; }
        // Reselects by id because the previous instance is no longer in the list.
        SelectedProvider = Providers.FirstOrDefault(provider => provider.Id == activeId);
        await _providerChanged(SelectedProvider!);
        Status = SelectedProvider is null ? "Provider activated." : $"{SelectedProvider.Name} is active.";
    }

    /// <summary>
    /// Fetches the whole catalog through the client for the provider's kind, replaces the stored
    /// catalog and stamps the refresh time.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (SelectedProvider is null) { return; }
        try
        {
            Status = "Refreshing provider catalog…";
            // Missing credentials become an exception, which the catch turns into a failure
            // status.
            ProviderCredentials credentials = await _providers.GetCredentialsAsync(SelectedProvider.Id) ?? throw new InvalidOperationException("Provider credentials are unavailable.");
            CatalogSnapshot snapshot = await _clients.Get(SelectedProvider.Kind).LoadCatalogAsync(SelectedProvider, credentials);
            // Categories and items replace the stored catalog for this provider in one call.
            await _catalog.ReplaceAsync(SelectedProvider.Id, snapshot.Categories, snapshot.Items);
            // The new refresh time is saved with the same credentials so they are kept.
            ProviderProfile updated = SelectedProvider with { LastRefreshUtc = snapshot.LoadedAtUtc };
            await _providers.SaveAsync(updated, credentials);
            int index = Providers.IndexOf(SelectedProvider);
            // Replacing the entry lets the list show the new refresh time.
            Providers[index] = updated;
            SelectedProvider = updated;
            Status = $"Catalog refreshed: {snapshot.Items.Count:N0} items.";
        }
        catch (Exception ex) { Status = $"Refresh failed: {ex.Message}"; }
    }

    /// <summary>
    /// Deletes the selected provider after confirmation, selects the first remaining one and makes
    /// sure it is active.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (SelectedProvider is null || MessageBox.Show($"Delete {SelectedProvider.Name} and its encrypted credentials?", "Delete provider", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) { return; }
        Guid deletedId = SelectedProvider.Id;
        await _providers.DeleteAsync(deletedId);
        // The selection moves to the first remaining provider, or to none when the list becomes
        // empty.
        Providers.Remove(SelectedProvider); SelectedProvider = Providers.FirstOrDefault();
        // A remaining provider that is not active is activated, which also notifies the host;
        // otherwise the host is notified directly.
        if (SelectedProvider is not null && !SelectedProvider.IsActive) { await SetActiveAsync(); }
        else { await _providerChanged(SelectedProvider!); }
        Status = "Provider deleted.";
    }

    /// <summary>
    /// One theme entry: internal name, spaced display name and the swatch brushes read from its
    /// palette.
    /// </summary>
    public sealed record ThemeChoice(string Name, string Display, Brush Background, Brush Surface, Brush Accent, Brush AccentGradient, Brush Text);
}
