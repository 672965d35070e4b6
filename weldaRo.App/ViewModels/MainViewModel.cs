using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using weldaRo.App.Mvvm;
using weldaRo.App.Services;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using weldaRo.Core.Playback;
using weldaRo.Core.Search;
using weldaRo.Infrastructure.Licensing;
using weldaRo.Core.Security;
using weldaRo.Player;
using weldaRo.Protocols.Stalker;
using weldaRo.Protocols.Tmdb;

namespace weldaRo.App.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    private readonly IProviderRepository _providers;
    private readonly IPlaylistRepository _playlists;
    private readonly ICatalogRepository _catalog;
    private readonly ILiveCatalogCache _liveCache;
    private readonly ISettingsStore _settingsStore;
    private readonly IDeviceIdentityService _identityService;
    private readonly ILicenseClient _licenseClient;
    private readonly IProviderClientFactory _clientFactory;
    private readonly MediaPlayerEngineSelector _player;
    private readonly IPlaybackSourceResolver _playbackResolver;
    private readonly TmdbMetadataResolver _tmdb;
    private readonly IEpgService _epg;
    private readonly ThemeService _themeService;
    private readonly ILiveDebugService _liveDebug;
    private readonly LiveDebugWindowManager _liveDebugWindow;
    private readonly IResumeRepository _resume;
    private readonly IAutostartService _autostart;
    private readonly IDownloadService _downloads;
    private readonly CatalogReloadService _reload;
    private readonly Func<IMediaPlayerEngine> _paneEngineFactory;
    private readonly PortalPlaylistSync _portalSync;
    private CancellationTokenSource? _preloadCancellation;
    private Task? _catalogFetchTask;
    private Guid? _catalogFetchProviderId;
    private CancellationTokenSource? _catalogFetchCancellation;
    private readonly Stack<object> _history = [];
    private readonly Stack<object> _sectionHistory = [];
    private readonly Dictionary<string, object> _persistentPages = new Dictionary<string, object>(StringComparer.Ordinal);
    private readonly HashSet<string> _sectionsBuilding = new(StringComparer.Ordinal);
    private object? _currentPage;
    private ApplicationLayout _applicationLayout;
    private bool _isCinemaCategoriesOpen;
    private int _navigationVersion;
    private ProviderProfile? _activeProvider;
    private string _activeProviderName = "No provider";
    private string _licenseLabel = "License unknown";
    private string _searchText = string.Empty;
    private AppSettings _settings = new AppSettings();
    private LicenseState _license = new LicenseState(default, DateTimeOffset.MinValue, null, null, null, null, true, null, false, null);
    private bool _isNoticeVisible;
    private string _noticeTitle = string.Empty;
    private string _noticeMessage = string.Empty;

    /// <summary>
    /// Non-blocking notice shown over the shell. Used for background
    /// diagnostics that must not stop the user, such as a portal reporting
    /// that the playlist's MAC address is not bound to an account.
    /// </summary>
    public bool IsNoticeVisible
    {
        get => _isNoticeVisible;
        private set => Set(ref _isNoticeVisible, value);
    }

    public string NoticeTitle
    {
        get => _noticeTitle;
        private set => Set(ref _noticeTitle, value);
    }

    public string NoticeMessage
    {
        get => _noticeMessage;
        private set => Set(ref _noticeMessage, value);
    }

    public ICommand DismissNoticeCommand { get; }

    private void ShowNotice(string title, string message)
    {
        NoticeTitle = title;
        NoticeMessage = message;
        IsNoticeVisible = true;
    }

    public MainViewModel(
        IProviderRepository providers,
        IPlaylistRepository playlists,
        ICatalogRepository catalog,
        ILiveCatalogCache liveCache,
        ISettingsStore settingsStore,
        IDeviceIdentityService identityService,
        ILicenseClient licenseClient,
        IProviderClientFactory clientFactory,
        MediaPlayerEngineSelector player,
        IPlaybackSourceResolver playbackResolver,
        ThemeService themeService,
        ILiveDebugService liveDebug,
        LiveDebugWindowManager liveDebugWindow,
        IResumeRepository resume,
        IAutostartService autostart,
        IDownloadService downloads,
        TmdbMetadataResolver tmdb,
        IEpgService epg,
        PortalPlaylistSync portalSync,
        Func<IMediaPlayerEngine> paneEngineFactory)
    {
        _tmdb = tmdb;
        _epg = epg;
        _providers = providers;
        _playlists = playlists;
        _catalog = catalog;
        _liveCache = liveCache;
        _settingsStore = settingsStore;
        _identityService = identityService;
        _licenseClient = licenseClient;
        _clientFactory = clientFactory;
        _player = player;
        _playbackResolver = playbackResolver;
        _themeService = themeService;
        _liveDebug = liveDebug;
        _liveDebugWindow = liveDebugWindow;
        _resume = resume;
        _autostart = autostart;
        _downloads = downloads;
        _paneEngineFactory = paneEngineFactory;
        _portalSync = portalSync;
        _reload = new CatalogReloadService(providers, catalog, clientFactory);
        // The download service may raise Changed from another thread, so the toolbar refresh is
        // dispatched to the UI thread.
        _downloads.Changed += (_, _) => Application.Current?.Dispatcher.BeginInvoke(RaiseDownloadState);
        BackCommand = new AsyncRelayCommand(_ => BackAsync(), _ => CanGoBack);
        HomeCommand = new AsyncRelayCommand(_ => ShowDashboardAsync());
        SearchCommand = new AsyncRelayCommand(_ => SearchAsync());
        NavigateCommand = new AsyncRelayCommand(NavigateAsync, null, true);
        ToggleCinemaCategoriesCommand = new RelayCommand(_ => IsCinemaCategoriesOpen = !IsCinemaCategoriesOpen);
        DismissNoticeCommand = new RelayCommand(_ => IsNoticeVisible = false);
        // Scheduled catalogue reload check; cheap until work is due.
        var autoReloadTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        // The tick handler catches its own exceptions, so a failing reload never reaches the
        // dispatcher.
        autoReloadTimer.Tick += async (_, _) => await AutoReloadTickAsync();
        autoReloadTimer.Start();
        // The Stalker client raises this event when a portal reports that the
        // playlist's MAC address is not bound to an account; the notice gives
        // the user the one thing they need to fix: the MAC address, confirmed
        // with their provider.
        if (_clientFactory.Get(ProviderKind.Stalker) is StalkerPortalClient stalkerForNotices)
        {
            stalkerForNotices.UnboundProfileDetected += (_, host) =>
                Application.Current?.Dispatcher.BeginInvoke(() => ShowNotice(
                    "Stalker portal: MAC not registered",
                    $"The portal at {host} answered the handshake, but reports that this playlist's MAC address is not bound to an account. " +
                    "Channels may load slowly or refuse to play. Please check the MAC with your provider, then test the playlist again. You can keep using the playlist meanwhile."));
        }
    }

    public object? CurrentPage
    {
        get => _currentPage;
        private set
        {
            // Leaving a page closes the category flyout and clears the search, so the query of one
            // section never filters the next.
            if (!Set(ref _currentPage, value)) return;
            IsCinemaCategoriesOpen = false;
            if (_searchText.Length > 0)
            {
                _searchText = string.Empty;
                Raise(nameof(SearchText));
            }
            ApplyScopedSearch(string.Empty);
            RaiseCinemaShellState();
        }
    }

    public string ActiveProviderName { get => _activeProviderName; private set => Set(ref _activeProviderName, value); }
    public string LicenseLabel { get => _licenseLabel; private set => Set(ref _licenseLabel, value); }
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (!Set(ref _searchText, value)) return;
            ApplyScopedSearch(value);
        }
    }

    public ApplicationLayout ApplicationLayout => _applicationLayout;
    public bool IsCinemaShellVisible => _applicationLayout == ApplicationLayout.Cinema && CurrentPage is DashboardViewModel or CatalogViewModel or LiveTvViewModel or SectionLoadingViewModel;
    public bool IsClassicShellVisible => !IsCinemaShellVisible;
    public double ShellHeaderHeight => IsCinemaShellVisible ? 74 : 56;

    // ---- nebula ------------------------------------------------------
    public bool IsNebulaShellVisible => _applicationLayout == ApplicationLayout.Nebula
        && CurrentPage is DashboardViewModel or CatalogViewModel or LiveTvViewModel or SectionLoadingViewModel;

    public Thickness ShellContentMargin => IsNebulaShellVisible
        ? new Thickness(NebulaRailWidth, 0, 0, 0)
        : default;

    /// <summary>Whether the current shell offers the discovery home (banner, rails).</summary>
    private bool UsesDiscoveryHome => _applicationLayout is ApplicationLayout.Cinema or ApplicationLayout.Nebula;

    private const double NebulaRailWidth = 92;

    public bool IsCinemaCategoriesOpen { get => _isCinemaCategoriesOpen; set => Set(ref _isCinemaCategoriesOpen, value); }
    public IEnumerable<Category> CinemaCategories => CurrentPage switch { LiveTvViewModel live => live.Categories, CatalogViewModel catalog => catalog.Categories, _ => new ObservableCollection<Category>() };
    public bool CanOpenCinemaCategories => CurrentPage is LiveTvViewModel or CatalogViewModel;
    public string CinemaCategoriesToolTip => CanOpenCinemaCategories ? $"Browse {CurrentSection} categories" : "Choose Live TV, Movies or Series before opening Categories";
    public Category? SelectedCinemaCategory
    {
        get => CurrentPage switch { DashboardViewModel dashboard => dashboard.SelectedCinemaCategory, LiveTvViewModel live => live.SelectedCategory, CatalogViewModel catalog => catalog.SelectedCategory, _ => null };
        set
        {
            if (CurrentPage is DashboardViewModel dash) dash.SelectedCinemaCategory = value;
            else if (CurrentPage is LiveTvViewModel live) live.SelectedCategory = value;
            else if (CurrentPage is CatalogViewModel catalog) catalog.SelectedCategory = value;
            IsCinemaCategoriesOpen = false;
            Raise(nameof(SelectedCinemaCategory));
        }
    }
    public string CurrentSection => CurrentPage switch { DashboardViewModel => "Home", LiveTvViewModel => "Live TV", CatalogViewModel catalog => catalog.Title, SectionLoadingViewModel loading => loading.Title, _ => string.Empty };
    public string CinemaSearchPlaceholder => CurrentSection == "Home" ? "Search all content…" : $"Search {CurrentSection}…";
    public bool IsHomeActive => CurrentSection == "Home";
    public bool IsLiveTvActive => CurrentSection == "Live TV";
    public bool IsMoviesActive => CurrentSection == "Movies";
    public bool IsSeriesActive => CurrentSection == "Series";
    public bool CanGoBack => _history.Count > 0 || _sectionHistory.Count > 0 || CanReturnToRoot;
    private bool CanReturnToRoot => CurrentPage is SettingsViewModel or LiveTvViewModel or CatalogViewModel or MultiScreenViewModel or DownloadsViewModel;
    /// <summary>Number of downloads that are queued or transferring right now.</summary>
    public int ActiveDownloadCount => _downloads.Active.Count(item =>
        item.State is DownloadState.Queued or DownloadState.Downloading);

    /// <summary>True while at least one download is queued or transferring.</summary>
    public bool HasActiveDownloads => ActiveDownloadCount > 0;

    public ICommand BackCommand { get; }
    public ICommand HomeCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand NavigateCommand { get; }
    public ICommand ToggleCinemaCategoriesCommand { get; }

    /// <summary>Whether audible playback is running; drives the player-pane header.</summary>
    internal bool PlayerIsPlaying => _player.IsPlaying;

    public async Task InitializeAsync()
    {
        var settings = await _settingsStore.LoadAsync();
        ApplySettings(settings);
        _themeService.Apply(settings.Theme);
        _liveDebug.IsEnabled = settings.LiveDebugEnabled;
        if (settings.LiveDebugEnabled) _liveDebugWindow.Show();
        _activeProvider = await _providers.GetActiveAsync();
        // The live cache is only active for the LiveCache source and is bound to the active provider.
        _liveCache.Configure(settings.M3uSource == M3uSource.LiveCache, _activeProvider?.Id);
        ActiveProviderName = _activeProvider?.Name ?? "No provider";
        // The licence check runs in the background; navigation proceeds with the default state
        // until it arrives.
        _ = RefreshLicenseAsync();
        ShowPlaylists(remember: false);
    }

    public void ShowPlaylists(bool remember = true)
    {
        // Incrementing the version discards any section page still being built for the old
        // playlist.
        Interlocked.Increment(ref _navigationVersion);
        if (_activeProvider is not null) _ = DisconnectActivePlaylistAsync();
        Navigate(new PlaylistLandingViewModel(_providers, _playlists, _catalog, _clientFactory, _identityService, _licenseClient, ApplyLicense, OpenPlaylistAsync, ShowProviderSetup, ShowPlaylistEditor, PlaylistDeletedAsync, _portalSync), remember);
    }

    private async Task PlaylistDeletedAsync(Guid providerId)
    {
        if (_activeProvider?.Id == providerId)
        {
            await DisconnectActivePlaylistAsync();
            _activeProvider = await _providers.GetActiveAsync();
            ActiveProviderName = _activeProvider?.Name ?? "No provider";
            RaiseNavigationState();
        }
    }

    private async Task OpenPlaylistAsync(ProviderProfile provider)
    {
        // Opening a playlist requires a licence that allows playback; otherwise activation is
        // shown.
        if (!PlaybackAllowed())
        {
            ShowActivation();
            return;
        }
        await DisconnectActivePlaylistAsync();
        // A fresh opening must be able to report an unbound-MAC
        // fallback again: the session the user left may have carried on
        // silently under a wrong MAC, and that is exactly the case to flag.
        if (_clientFactory.Get(ProviderKind.Stalker) is StalkerPortalClient stalkerForOpen)
            stalkerForOpen.ResetUnboundNotices();
        _activeProvider = provider;
        ActiveProviderName = provider.Name;
        RaiseNavigationState();
        _settings = await _settingsStore.LoadAsync();
        ApplySettings(_settings);
        ShowDashboard();
        if (_settings.M3uSource is M3uSource.Database or M3uSource.LiveCache)
        {
            // Discovery layouts wait for the catalogue so the home rails have content; other
            // layouts load it in the background.
            await EnsureCatalogAsync(background: !UsesDiscoveryHome);
            if (UsesDiscoveryHome && CurrentPage is DashboardViewModel cinema) await cinema.ReloadCinemaAsync();
            if (_settings.M3uSource == M3uSource.LiveCache) StartLiveCachePreload(provider);
        }
        else if (provider.Kind == ProviderKind.Stalker)
        {
            // Stalker playlists in Memory mode have no cache to load, so the portal session is
            // warmed instead.
            StartStalkerWarmup(provider);
        }
    }

    /// <summary>
    /// Opens and prepares the portal conversation as soon as a playlist can
    /// serve — selection, not the first Live TV click.
    /// The client holds the session, genres and whole channel table in
    /// memory, so entering Live TV is instant and there is no loading
    /// screen at all. The work runs best-effort, one attempt: tapping Live
    /// TV in the meantime starts it directly instead of joining a retry
    /// chain that a server's short connection limit would make slower.
    /// </summary>
    private void StartStalkerWarmup(ProviderProfile provider)
    {
        if (_clientFactory.Get(ProviderKind.Stalker) is not StalkerPortalClient stalker) return;
        // A warm-up for a previous playlist is cancelled before the new one starts.
        _preloadCancellation?.Cancel();
        _preloadCancellation?.Dispose();
        var cancellation = _preloadCancellation = new CancellationTokenSource();
        _ = WarmAsync(cancellation.Token);

        async Task WarmAsync(CancellationToken cancellationToken)
        {
            var timer = Stopwatch.StartNew();
            try
            {
                _liveDebug.Write(LiveDebugLevel.Info, "STALKER", "WARMUP",
                    $"Portal connection started at playlist open for {provider.Name}: handshake → profile → genres → channel table.");
                var credentials = await _providers.GetCredentialsAsync(provider.Id, cancellationToken);
                // Without stored credentials there is nothing to warm, and Live TV connects on
                // entry.
                if (credentials is null) return;
                await stalker.WarmUpAsync(provider, credentials, cancellationToken);
                _liveDebug.Write(LiveDebugLevel.Info, "STALKER", "WARMUP",
                    $"Portal session, genres and channel table warm for {provider.Name} in {timer.Elapsed.TotalSeconds:N0}s; Live TV opens from memory.");
            }
            catch (OperationCanceledException)
            {
                // A new playlist was opened; its own warm-up runs now.
            }
            catch (Exception exception)
            {
                _liveDebug.Write(LiveDebugLevel.Warning, "STALKER", "WARMUP_FAILED",
                    $"Portal warm-up did not finish: {exception.Message}. Live TV will connect on entry instead.");
            }
        }
    }

    /// <summary>
    /// Loads the selected portal before a section is opened, when the active
    /// playlist does not have a usable cache. Guide preparation can then use
    /// the cache, while normal entry remains responsive.
    /// </summary>
    private async Task EnsureCatalogAsync(bool background)
    {
        var provider = _activeProvider;
        if (provider is null) return;
        var current = await _catalog.GetCacheStatusAsync(provider.Id);
        // A cached catalogue counts as usable only when the provider has a refresh time and the
        // cache is not empty; either missing triggers a reload.
        if (provider.LastRefreshUtc.HasValue && !current.IsEmpty) return;
        // Only one catalogue fetch per provider runs at a time; a foreground caller joins the
        // running task and a background caller returns at once.
        if (_catalogFetchProviderId == provider.Id && _catalogFetchTask is { IsCompleted: false } task)
        {
            if (!background) await task;
            return;
        }

        _catalogFetchCancellation?.Cancel();
        _catalogFetchCancellation?.Dispose();
        var cancellation = _catalogFetchCancellation = new CancellationTokenSource();
        // The task is started before the provider id and task are recorded, but since it runs
        // until its first await synchronously, both fields are set before any other caller can
        // observe them.
        var fetch = RefreshCatalogAsync(cancellation.Token);
        _catalogFetchProviderId = provider.Id;
        _catalogFetchTask = fetch;
        if (!background) await fetch;

        async Task RefreshCatalogAsync(CancellationToken cancellationToken)
        {
            try
            {
                var result = await _reload.ReloadAsync(provider, cancellationToken);
                if (result.IsSuccess)
                {
                    var providers = await _providers.GetAllAsync();
                    // The refreshed profile replaces the active one only if the user has not
                    // switched playlists meanwhile, compared by reference to the profile captured
                    // at start.
                    if (providers.FirstOrDefault(candidate => candidate.Id == provider.Id) is { } refreshed &&
                        _activeProvider == provider)
                        _activeProvider = refreshed;
                }
                else if (_activeProvider == provider)
                    ActiveProviderName = $"{provider.Name} — {result.Message}";
            }
            catch (OperationCanceledException)
            {
                // The user switched playlists before the catalogue finished.
            }
            catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or IOException)
            {
                // Connection and catalogue detail is shown by the friendly state in each view.
                if (_activeProvider == provider) ActiveProviderName = $"{provider.Name} (catalog unavailable)";
            }
        }
    }

    /// <summary>
    /// A VOD section opens without warming a whole-library cache in the
    /// background. The section's categories are fetched before the page is
    /// constructed, so the visible page already contains selectable
    /// categories and their on-demand contents.
    /// </summary>
    private async Task FetchNetworkSectionAsync(MediaKind kind)
    {
        var provider = _activeProvider;
        if (provider is null) return;
        // The header shows progress while the section loads and is restored only if the same
        // provider is still active.
        ActiveProviderName = $"{provider.Name} — loading {SectionName(kind)}…";
        var result = await _reload.ReloadSectionAsync(provider, kind);
        if (_activeProvider == provider)
            ActiveProviderName = result.IsSuccess ? provider.Name : $"{provider.Name} — {result.Message}";
    }

    private static string SectionName(MediaKind kind) => kind switch
    {
        MediaKind.Live => "Live TV",
        MediaKind.Movie => "Movies",
        MediaKind.Series => "Series",
        _ => "catalog"
    };

    private async Task DisconnectActivePlaylistAsync()
    {
        if (_activeProvider is null) return;
        _preloadCancellation?.Cancel();
        _preloadCancellation?.Dispose();
        _preloadCancellation = null;
        _catalogFetchCancellation?.Cancel();
        _catalogFetchCancellation?.Dispose();
        _catalogFetchCancellation = null;
        _catalogFetchTask = null;
        _catalogFetchProviderId = null;
        // The current page is deactivated first so its engine stops before the parked pages are
        // disposed.
        await DeactivateCurrentPlaybackAsync();

        // Before the provider's session, caches and streams are dropped,
        // every parked page is closed deliberately: multi-screen pages own
        // player panes, and the plain navigation bookkeeping closes none of that.
        var pagesClosed = 0;
        // Every page held in the Back stack, the section stack, the persistent pages and the
        // current page is visited once by reference, since the same page may sit in several of
        // them.
        foreach (var page in ((IEnumerable<object?>)[.. _history, .. _sectionHistory, .. _persistentPages.Values, CurrentPage])
                     .Where(page => page is not null).Distinct(ReferenceEqualityComparer.Instance))
        {
            switch (page)
            {
                case MultiScreenViewModel multiScreen:
                    await multiScreen.DisposeAsync();
                    pagesClosed++;
                    break;
                case PlaybackViewModel playback:
                    await playback.DeactivateAsync();
                    pagesClosed++;
                    break;
                case LiveTvViewModel live:
                    await live.DisposeAsync();
                    pagesClosed++;
                    break;
                case CatalogViewModel catalog:
                    await catalog.DisposeAsync();
                    pagesClosed++;
                    break;
            }
        }
        _history.Clear();
        _sectionHistory.Clear();
        _persistentPages.Clear();
        // Caches and the player are dropped only after the pages that use them were closed above.
        _liveCache.Invalidate(_activeProvider.Id);
        var wasPlaying = _player.IsPlaying;
        if (wasPlaying) await _player.StopAsync();
        _epg.Clear();
        StreamHeaderRegistry.Clear();
        _liveDebug.Write(LiveDebugLevel.Info, "PLAYLIST", "DISCONNECT",
            $"Disconnected {_activeProvider.Name}: {pagesClosed} parked page(s) closed, " +
            $"player {(wasPlaying ? "stopped" : "was idle")}, guide and stream headers cleared.");
    }

    private void ShowPlaylistEditor(ProviderProfile provider, ProviderCredentials credentials)
    {
        if (!PlaybackAllowed()) { ShowActivation(); return; }
        Navigate(new ProviderSetupViewModel(_providers, _catalog, _clientFactory, ProviderConfiguredAsync, provider, credentials));
    }

    public void ShowProviderSetup()
    {
        if (!PlaybackAllowed()) { ShowActivation(); return; }
        Navigate(new ProviderSetupViewModel(_providers, _catalog, _clientFactory, ProviderConfiguredAsync));
    }

    public void ShowActivation() => Navigate(new ActivationViewModel(_identityService, _licenseClient,
        state => ApplyLicense(state)));

    private async Task<LiveTvViewModel> CreateLiveTvPageAsync(ProviderProfile provider)
    {
        var settings = await _settingsStore.LoadAsync();
        var client = _clientFactory.Get(provider.Kind);
        if (settings.M3uSource == M3uSource.Memory && client is IOnDemandCatalogClient onDemand)
        {
            return new LiveTvViewModel(provider, _catalog, _settingsStore, _player,
                channel => _playbackResolver.ResolveAsync(provider, channel),
                (channel, channels, previewSource, reusePreview) => PlayLiveChannelAsync(channel, channels, previewSource, reusePreview),
                PlaybackAllowed, ShowActivation, _epg,
                async cancellationToken => await onDemand.LoadCategoriesAsync(provider,
                    await _providers.GetCredentialsAsync(provider.Id, cancellationToken) ??
                    throw new InvalidOperationException("Provider credentials are unavailable."),
                    MediaKind.Live, cancellationToken),
                async (genreId, cancellationToken) => await onDemand.LoadCategoryItemsAsync(provider,
                    await _providers.GetCredentialsAsync(provider.Id, cancellationToken) ??
                    throw new InvalidOperationException("Provider credentials are unavailable."),
                    MediaKind.Live, genreId, cancellationToken));
        }
        return new LiveTvViewModel(provider, _catalog, _settingsStore, _player,
            channel => _playbackResolver.ResolveAsync(provider, channel),
            (channel, channels, previewSource, reusePreview) => PlayLiveChannelAsync(channel, channels, previewSource, reusePreview),
            PlaybackAllowed, ShowActivation, _epg, null, null);
    }

    private async Task<CatalogViewModel> CreateCatalogPageAsync(string title, MediaKind kind, ProviderProfile provider, bool skipEnsure = false)
    {
        var settings = await _settingsStore.LoadAsync();
        var client = _clientFactory.Get(provider.Kind);
        if (settings.M3uSource == M3uSource.Memory && client is IOnDemandCatalogClient onDemand)
        {
            return await CatalogViewModel.CreateNetworkAsync(title, kind, provider, _catalog, _settingsStore,
                PlayCatalogItemAsync, LoadSeriesDetailsAsync, PlaybackAllowed, ShowActivation,
                async cancellationToken => await onDemand.LoadCategoriesAsync(provider,
                    await _providers.GetCredentialsAsync(provider.Id, cancellationToken) ??
                    throw new InvalidOperationException("Provider credentials are unavailable."),
                    kind, cancellationToken),
                async (categoryId, cancellationToken) => await onDemand.LoadCategoryItemsAsync(provider,
                    await _providers.GetCredentialsAsync(provider.Id, cancellationToken) ??
                    throw new InvalidOperationException("Provider credentials are unavailable."),
                    kind, categoryId, cancellationToken), DownloadItemAsync, _downloads, EnrichAsync, _liveDebug);
        }
        if (settings.M3uSource == M3uSource.Memory)
        {
            await FetchNetworkSectionAsync(kind);
        }
        else
        {
            var status = await _catalog.GetCacheStatusAsync(provider.Id);
            // Any other kind counts live channels.
            var hasSection = kind switch { MediaKind.Movie => status.Movies > 0, MediaKind.Series => status.Series > 0, _ => status.LiveChannels > 0 };
            // A replaced loading page has already waited for the catalogue, so skipEnsure avoids a
            // second wait.
            if (!skipEnsure && !hasSection) await EnsureCatalogAsync(false);
        }
        return await CatalogViewModel.CreateAsync(title, kind, provider, _catalog, _settingsStore, PlayCatalogItemAsync, LoadSeriesDetailsAsync, PlaybackAllowed, ShowActivation, DownloadItemAsync, _downloads, EnrichAsync, _liveDebug);
    }

    private async Task NavigateAsync(object? parameter)
    {
        // A section that is already being built ignores repeated clicks.
        var guarded = parameter is "Live TV" or "Movies" or "Series";
        // HashSet.Add returns false while the same section is still building, which makes a
        // repeated click a no-op; the finally block frees the section even when building throws.
        if (guarded && !_sectionsBuilding.Add((string)parameter!)) return;
        try
        {
            await NavigateCoreAsync(parameter);
        }
        finally
        {
            if (guarded) _sectionsBuilding.Remove((string)parameter!);
        }
    }

    private async Task NavigateCoreAsync(object? parameter)
    {
        var switchTimer = Stopwatch.StartNew();
        var section = parameter as string;
        // Content sections, settings and multi-screen require a licence that allows playback;
        // otherwise activation is shown instead.
        if (parameter is "Live TV" or "Movies" or "Series" or "Settings" or "Multi-screen" && !PlaybackAllowed()) { ShowActivation(); return; }
        // Clicking the section being built again must not start a second load of the same cache.
        if (section is not null && CurrentPage is SectionLoadingViewModel inFlight && string.Equals(inFlight.Title, section, StringComparison.Ordinal)) { LogPageSwitch(section, switchTimer, "identical load already running"); return; }
        var navigationVersion = Interlocked.Increment(ref _navigationVersion);
        // Deactivating a player page stops its engine (required by the
        // contract: pages whose player is not visible must not keep playing).
        if (parameter is "Live TV" or "Movies" or "Series" or "Settings" or "Activation" or "Multi-screen" or "Downloads")
            await DeactivateCurrentPlaybackAsync();
        // Section pages are long-lived: in Memory and LiveCache mode a section page is a persistent
        // residence (stopped by deactivation, recreated only when gone).
        var persistentMode = _settings.M3uSource is M3uSource.Memory or M3uSource.LiveCache;
        // A parked section page is shown again instead of rebuilt and told it was loaded, so it
        // can resume its own work.
        if (persistentMode && parameter is "Live TV" or "Movies" or "Series" or "Settings" &&
            _persistentPages.TryGetValue(PersistentPageKey(section!), out var persistent))
        { NavigateSection(persistent); if (persistent is LiveTvViewModel persistentLive) persistentLive.OnViewLoaded(); else if (persistent is CatalogViewModel persistentCatalog) persistentCatalog.OnViewLoaded(); LogPageSwitch(section!, switchTimer, "persistent page HIT"); return; }
        // Cached modes (Database and LiveCache) show a loading page while a missing section is
        // fetched; LiveCache mode always loads its VOD sections behind one.
        var replaceLoadingPage = false;
        if (parameter is "Live TV" or "Movies" or "Series" && _activeProvider is not null)
        {
            var settings = await _settingsStore.LoadAsync();
            if (settings.M3uSource is M3uSource.Database or M3uSource.LiveCache)
            {
                var kind = parameter as string == "Live TV" ? MediaKind.Live :
                    parameter as string == "Series" ? MediaKind.Series : MediaKind.Movie;
                var status = await _catalog.GetCacheStatusAsync(_activeProvider.Id);
                var hasSection = kind switch
                {
                    MediaKind.Live => status.LiveChannels > 0,
                    MediaKind.Movie => status.Movies > 0,
                    MediaKind.Series => status.Series > 0,
                    _ => false
                };
                // In LiveCache mode Movies and Series always take the loading page, even with cached
                // items; && binds tighter than ||, so the LiveCache test applies only to the VOD
                // sections.
                if (!hasSection || settings.M3uSource == M3uSource.LiveCache && parameter is "Movies" or "Series")
                {
                    var loadingPage = new SectionLoadingViewModel(parameter.ToString()!);
                    NavigateSection(loadingPage);
                    replaceLoadingPage = true;
                    // A missing section waits for the single in-flight
                    // catalogue fetch; a newer navigation that replaced the
                    // loading page meanwhile wins.
                    if (!hasSection) await EnsureCatalogAsync(background: false);
                    // The loading page was replaced by a later navigation while the catalogue
                    // loaded; that newer intent wins and this one stops without building a page.
                    if (CurrentPage != loadingPage)
                    {
                        return;
                    }
                }
            }
        }
        // Live TV opened without a loading page still makes sure its
        // channels are available before the page is built.
        if (parameter as string == "Live TV" && _activeProvider is not null)
        {
            if (!replaceLoadingPage)
            {
                var settings = await _settingsStore.LoadAsync();
                if (settings.M3uSource == M3uSource.Memory)
                {
                    // Capable engines fetch the selected category on demand,
                    // so Live TV entry never waits for the whole channel list.
                    if (_clientFactory.Get(_activeProvider.Kind) is not IOnDemandCatalogClient)
                        await FetchNetworkSectionAsync(MediaKind.Live);
                }
                else
                {
                    var liveStatus = await _catalog.GetCacheStatusAsync(_activeProvider.Id);
                    // When the source is not LiveCache, the first clause is always true, so the
                    // whole test reduces to an empty Live TV cache; in LiveCache mode it is also
                    // only the empty-cache case that blocks entry.
                    if ((settings.M3uSource != M3uSource.LiveCache || liveStatus.LiveChannels == 0) && liveStatus.LiveChannels == 0)
                    {
                        await EnsureCatalogAsync(background: false);
                    }
                }
            }
        }
        switch (parameter as string)
        {
            case "Live TV" when _activeProvider is not null:
                {
                    // Live TV checks the navigation version before building its page, so a
                    // superseded click never constructs one, and again after, since a newer
                    // navigation can win while the page is built; Movies and Series build first
                    // and dispose the page afterwards if a newer navigation won.
                    if (navigationVersion != Volatile.Read(ref _navigationVersion)) break;
                    var page = await CreateLiveTvPageAsync(_activeProvider);
                    if (navigationVersion != Volatile.Read(ref _navigationVersion)) { await page.DisposeAsync(); break; }
                    RememberPersistentPage("Live TV", page);
                    NavigateSection(page, replaceLoadingPage);
                    page.OnViewLoaded();
                    break;
                }
            case "Movies" when _activeProvider is not null:
                {
                    var page = await CreateCatalogPageAsync("Movies", MediaKind.Movie, _activeProvider, replaceLoadingPage);
                    // A newer navigation, Back or Home bumped the version while this page was
                    // built; the page is disposed here because it was never remembered or shown.
                    if (navigationVersion != Volatile.Read(ref _navigationVersion)) { await page.DisposeAsync(); break; }
                    RememberPersistentPage("Movies", page);
                    NavigateSection(page, replaceLoadingPage);
                }
                break;
            case "Series" when _activeProvider is not null:
                {
                    var page = await CreateCatalogPageAsync("Series", MediaKind.Series, _activeProvider, replaceLoadingPage);
                    // Same rule as Movies: a page built for a superseded navigation is disposed,
                    // not parked.
                    if (navigationVersion != Volatile.Read(ref _navigationVersion)) { await page.DisposeAsync(); break; }
                    RememberPersistentPage("Series", page);
                    NavigateSection(page, replaceLoadingPage);
                }
                break;
            case "Settings":
                {
                    var settingsPage = await SettingsViewModel.CreateAsync(_providers, _catalog, _settingsStore, _clientFactory,
                        _themeService, _liveDebug, ProviderChangedAsync, ShowProviderSetup, ShowActivation,
                        _liveDebugWindow.Show, _liveDebugWindow.Close, _autostart, () => ShowPlaylists(), () => _ = NavigateAsync("Multi-screen"),
                        () => _ = NavigateAsync("Downloads"), _reload, _epg, ApplySettings);
                    if (navigationVersion != Volatile.Read(ref _navigationVersion)) break;
                    RememberPersistentPage("Settings", settingsPage);
                    NavigateSection(settingsPage);
                } break;
            case "Multi-screen" when _activeProvider is not null:
                if (!PlaybackAllowed()) ShowActivation();
                else
                {
                    // The visible channels are filtered in one pipeline:
                    // hidden, user-locked and restricted categories.
                    var provider = _activeProvider;
                    var settings = await _settingsStore.LoadAsync();
                    var channels = await VisibleLiveChannelsAsync(provider, settings);
                    var categories = await VisibleLiveCategoriesAsync(provider, settings);
                    Navigate(await MultiScreenViewModel.CreateAsync(settings, _settingsStore, channels, categories,
                        channel => _playbackResolver.ResolveAsync(provider, channel), _paneEngineFactory,
                        () => _playbackResolver.GetConcurrentStreamLimitAsync(provider)));
                }
                break;
            case "Downloads":
                Navigate(await DownloadsViewModel.CreateAsync(_downloads, PlayLocalFileAsync));
                break;
            case "Activation": ShowActivation(); break;
        }
        if (section is not null) LogPageSwitch(section, switchTimer, "page created or activated");
    }

    /// <summary>
    /// Plays a file from the Downloads folder through the regular playback
    /// pipeline, so local files share the player, subtitles and position saving
    /// of server streams.
    /// </summary>
    private async Task PlayLocalFileAsync(string path)
    {
        var settings = await _settingsStore.LoadAsync();
        await _player.SelectAsync(settings);
        var item = new MediaItem(path, Path.GetFileNameWithoutExtension(path), MediaKind.Movie, "__downloads", new Uri(path),
            null, null, null, null, null, null, null, 0, false, null, Path.GetExtension(path).TrimStart('.'), null);
        var page = new PlaybackViewModel(item, _player, settings, _settingsStore, null, null, null, null, null);
        Navigate(page);
        await page.StartAsync(new PlaybackSource(new Uri(path), "Downloaded file"));
    }

    /// <summary>
    /// Starts an offline download of a VOD item and reports the outcome as a
    /// short message for the details panel.
    /// </summary>
    private async Task<string> DownloadItemAsync(MediaItem item)
    {
        if (_activeProvider is null) return "No provider is active.";
        if (item.Kind == MediaKind.Live) return "Live channels cannot be downloaded.";
        var source = await _playbackResolver.ResolveAsync(_activeProvider, item);
        // Live channels and unresolved items are refused with a message rather than an exception,
        // because the result is shown as text in the details panel.
        if (source is null) return "The provider did not return a downloadable stream.";
        var queued = await _downloads.StartAsync(item, source.Uri);
        // A null queue entry means the download service refused; its last refusal reason is shown
        // when it has one.
        return queued is not null
            ? $"Downloading {item.Name} to {_downloads.DownloadsFolder}."
            : _downloads.LastRefusal ?? "The download could not be started.";
    }

    /// <summary>Live channels after hidden, user-locked and restricted-category filtering.</summary>
    private async Task<IReadOnlyList<MediaItem>> VisibleLiveChannelsAsync(ProviderProfile provider, AppSettings settings)
    {
        var channels = await _catalog.GetItemsAsync(provider.Id, MediaKind.Live);
        var categories = await _catalog.GetCategoriesAsync(provider.Id, MediaKind.Live);
        var restricted = RestrictedLiveCategoryIds(categories, settings);
        // With no restricted categories the catalogue list is returned unchanged, without copying.
        return restricted.Count == 0 ? channels : channels.Where(channel => !restricted.Contains(channel.CategoryId)).ToArray();
    }

    /// <summary>Live categories after hidden, user-locked and restricted ones are dropped.</summary>
    private async Task<IReadOnlyList<Category>> VisibleLiveCategoriesAsync(ProviderProfile provider, AppSettings settings)
    {
        var categories = await _catalog.GetCategoriesAsync(provider.Id, MediaKind.Live);
        var restricted = RestrictedLiveCategoryIds(categories, settings);
        return categories.Where(category => !restricted.Contains(category.Id)).ToArray();
    }

    private static HashSet<string> RestrictedLiveCategoryIds(IReadOnlyList<Category> categories, AppSettings settings) =>
        categories
            .Where(category => category.IsHidden || category.IsLocked || settings.ParentalControlEnabled && settings.HideAdultCategories && ParentalControl.IsRestrictedCategory(category.Name))
            .Select(category => category.Id)
            .ToHashSet(StringComparer.Ordinal);

    private async Task SearchAsync()
    {
        if (_activeProvider is null || string.IsNullOrWhiteSpace(SearchText)) return;
        // The cinema shell filters the visible page in place instead of opening a results page.
        if (IsCinemaShellVisible) { ApplyScopedSearch(SearchText); return; }
        await DeactivateCurrentPlaybackAsync();
        var settings = await _settingsStore.LoadAsync();
        var all = new List<MediaItem>();
        foreach (var kind in new[] { MediaKind.Live, MediaKind.Movie, MediaKind.Series })
        {
            var items = await _catalog.GetItemsAsync(_activeProvider.Id, kind);
            var categories = await _catalog.GetCategoriesAsync(_activeProvider.Id, kind);
            // Same filter as RestrictedLiveCategoryIds, applied here per media kind.
            var restrictedCategoryIds = categories.Where(category => category.IsHidden || category.IsLocked || settings.ParentalControlEnabled && settings.HideAdultCategories && ParentalControl.IsRestrictedCategory(category.Name)).Select(category => category.Id).ToHashSet(StringComparer.Ordinal);
            if (restrictedCategoryIds.Count > 0)
                items = items.Where(item => !restrictedCategoryIds.Contains(item.CategoryId)).ToArray();
            all.AddRange(items);
        }
        var index = new NormalizedSearchIndex();
        index.Rebuild(all);
        // The index is rebuilt from the filtered items on each search and returns at most 100
        // results.
        Navigate(CatalogViewModel.ForSearch(SearchText, index.Search(SearchText, null, 100), _activeProvider, _catalog, PlayCatalogItemAsync, PlaybackAllowed, ShowActivation));
    }

    private async Task RefreshLicenseAsync()
    {
        try
        {
            var identity = await _identityService.GetOrCreateAsync();
            // The version is sent as three parts, for example 1.4.2; without assembly version
            // 1.0.0 is sent.
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
            var state = await _licenseClient.CheckAsync(identity, version, RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant());
            // A device code returned by the licence server is stored for later checks.
            if (!string.IsNullOrWhiteSpace(state.DeviceCode))
                await _identityService.StoreServerDeviceCodeAsync(state.DeviceCode);
            ApplyLicense(state);
        }
        catch { LicenseLabel = "License offline"; }
    }

    private void ApplyLicense(LicenseState state)
    {
        _license = state;
        // Blocked overrides every status; a trial with an expiry shows its local date.
        LicenseLabel = state.Blocked ? "Blocked" : state.Status switch
        {
            LicenseStatus.Paid => "Paid",
            LicenseStatus.Trial => state.ExpiresAtUtc is { } expiresAt
                ? $"Trial · {expiresAt.LocalDateTime:d}"
                : "Trial",
            LicenseStatus.Expired => "Expired",
            LicenseStatus.OfflineGrace => "Offline grace",
            _ => "License unknown"
        };
    }

    /// <summary>
    /// The download count and state changed; refresh the toolbar indicators.
    /// </summary>
    private void RaiseDownloadState()
    {
        Raise(nameof(ActiveDownloadCount));
        Raise(nameof(HasActiveDownloads));
    }

    /// <summary>
    /// Evaluated against the current time on every call, so an expiring trial stops playback
    /// without a new check.
    /// </summary>
    private bool PlaybackAllowed() => _license.AllowsPlayback(DateTimeOffset.UtcNow);
    private Task<MediaItem> EnrichAsync(MediaItem item) => _tmdb.EnrichAsync(item);
    private Task<SeriesDetails?> LoadSeriesDetailsAsync(MediaItem series) => _activeProvider is null ? Task.FromResult<SeriesDetails?>(null) : _playbackResolver.GetSeriesDetailsAsync(_activeProvider, series);

    private async Task PlayCatalogItemAsync(MediaItem item)
    {
        if (_activeProvider is null) return;
        // A null source throws, with a series-specific message when no episode came back.
        var source = await _playbackResolver.ResolveAsync(_activeProvider, item) ?? throw new InvalidOperationException(item.Kind == MediaKind.Series ? "The provider did not return an episode for this series." : "The provider did not return a playable stream.");
        var playbackSettings = await _settingsStore.LoadAsync();
        await _player.SelectAsync(playbackSettings);
        var playbackPage = new PlaybackViewModel(item, _player, playbackSettings, _settingsStore, null, null, _resume, await BuildContinuationAsync(_activeProvider, item), _downloads);
        Navigate(playbackPage);
        await playbackPage.StartAsync(source);
    }

    private async Task<PlaybackContinuation?> BuildContinuationAsync(ProviderProfile provider, MediaItem item)
    {
        IReadOnlyList<MediaItem> siblings = [];
        if (item.Kind is MediaKind.Series or MediaKind.Episode)
        {
            var series = await LoadSeriesDetailsAsync(item);
            // For series and episodes the siblings are all episodes across seasons in order, so
            // continuation runs from the end of one season into the next.
            if (series is not null) siblings = series.Seasons.SelectMany(season => season.Episodes).ToArray();
        }
        else if (item.Kind == MediaKind.Movie)
        {
            // Movie continuation stays within the current movie's category.
            siblings = await _catalog.GetItemsAsync(provider.Id, MediaKind.Movie, item.CategoryId);
        }
        return new PlaybackContinuation(
            provider.Id,
            current => siblings.ToList().FindIndex(candidate => candidate.Id == current.Id && candidate.Kind == current.Kind) is var index
                       && index >= 0 && index + 1 < siblings.Count ? siblings[index + 1] : null,
            next => _playbackResolver.ResolveAsync(provider, next));
    }

    private async Task PlayLiveChannelAsync(MediaItem item, IReadOnlyList<MediaItem> channels, PlaybackSource? previewSource = null, bool reusePreview = false)
    {
        if (_activeProvider is null) return;
        var provider = _activeProvider;
        // A preview source, when given, is used as is; otherwise the channel is resolved, and a
        // null result throws.
        var source = previewSource ?? await _playbackResolver.ResolveAsync(provider, item) ??
            throw new InvalidOperationException("The provider did not return a playable Live TV stream.");
        var playbackSettings = await _settingsStore.LoadAsync();
        await _player.SelectAsync(playbackSettings);
        var playbackPage = new PlaybackViewModel(item, _player, playbackSettings, _settingsStore,
            channels, channel => _playbackResolver.ResolveAsync(provider, channel), null, null, null);
        // The Live TV page leaves here and consumes its hand-off flag, so the player keeps playing.
        if (CurrentPage is LiveTvViewModel liveTv) await liveTv.OnViewUnloadedAsync();
        Navigate(playbackPage);
        // Reusing the preview only works while the engine is still playing; otherwise the stream
        // is started fresh.
        if (reusePreview && _player.IsPlaying) await playbackPage.AdoptActivePlaybackAsync(source);
        else await playbackPage.StartAsync(source);
    }

    private void ShowDashboard(bool remember = true)
    {
        // Without remember the departing page is not kept for Back, as a replaced loading page is not.
        if (_settings.M3uSource == M3uSource.LiveCache && _persistentPages.TryGetValue(PersistentPageKey("Dashboard"), out var persistent)) { NavigateSection(persistent, !remember); return; }
        var page = new DashboardViewModel(_themeService, NavigateCommand, _reload, () => _activeProvider, CatalogReloadedAsync, _applicationLayout, _catalog, _activeProvider, _settings, PlayCinemaItemAsync, OpenCinemaItemAsync, _tmdb);
        RememberPersistentPage("Dashboard", page);
        NavigateSection(page, !remember);
    }

    /// <summary>
    /// Scheduled reload. Fires when: auto reload is enabled,
    /// the current weekday is in the selected days, the time of day has
    /// passed and the cache has not already been refreshed today.
    /// </summary>
    private async Task AutoReloadTickAsync()
    {
        try
        {
            var settings = await _settingsStore.LoadAsync();
            // Only cached sources (Database and LiveCache) have a catalogue to reload; Memory mode
            // fetches on demand.
            if (!settings.AutoReloadEnabled || settings.M3uSource is not (M3uSource.Database or M3uSource.LiveCache)) return;
            var now = DateTime.Now;
            // The date is written in invariant yyyy-MM-dd form, for example 2024-03-05 style, so
            // the once-per-day comparison does not depend on the user's culture.
            var day = now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            if (settings.LastAutoReloadDate == day) return;
            // DayOfWeek values are mapped one by one because ReloadDays is a flag set checked with
            // HasFlag, not a numeric match.
            var weekday = now.DayOfWeek switch
            {
                DayOfWeek.Monday => ReloadDays.Monday,
                DayOfWeek.Tuesday => ReloadDays.Tuesday,
                DayOfWeek.Wednesday => ReloadDays.Wednesday,
                DayOfWeek.Thursday => ReloadDays.Thursday,
                DayOfWeek.Friday => ReloadDays.Friday,
                DayOfWeek.Saturday => ReloadDays.Saturday,
                _ => ReloadDays.Sunday
            };
            if (!settings.AutoReloadDays.HasFlag(weekday)) return;
            // Example: with hour 4 and minute 0, every tick before 04:00 local time returns; the
            // first tick after it on a selected day runs the reload.
            if (now.TimeOfDay < new TimeSpan(settings.AutoReloadHour, settings.AutoReloadMinute, 0)) return;
            var provider = _activeProvider ?? await _providers.GetActiveAsync();
            if (provider is null) return;
            // Mark today as handled before the run so a failing reload
            // does not retry every minute.
            await _settingsStore.SaveAsync((await _settingsStore.LoadAsync()) with { LastAutoReloadDate = day });
            _liveDebug.Write(LiveDebugLevel.Info, "CACHE", "AUTO_RELOAD",
                $"Scheduled reload started for {provider.Name} ({now:HH\\:mm}, {now.DayOfWeek}).");
            var result = await _reload.ReloadAsync(provider);
            _liveDebug.Write(result.IsSuccess ? LiveDebugLevel.Info : LiveDebugLevel.Warning,
                "CACHE", "AUTO_RELOAD", $"Scheduled reload for {provider.Name}: {result.Message}");
            if (result.IsSuccess) await CatalogReloadedAsync();
        }
        catch (Exception exception)
        {
            _liveDebug.Write(LiveDebugLevel.Warning, "CACHE", "AUTO_RELOAD",
                $"Scheduled reload failed: {exception.Message}");
        }
    }

    private async Task CatalogReloadedAsync()
    {
        if (_activeProvider is not null) _activeProvider = await _providers.GetActiveAsync();
        ActiveProviderName = _activeProvider?.Name ?? "No provider";
        _history.Clear(); _sectionHistory.Clear();
        await DropPersistentContentPagesAsync();
        RaiseNavigationState();
        if (CurrentPage is DashboardViewModel cinema && cinema.UsesDiscoveryHome) await cinema.ReloadCinemaAsync();
        if (_activeProvider is not null && _settings.M3uSource == M3uSource.LiveCache) StartLiveCachePreload(_activeProvider);
    }

    private async Task ProviderConfiguredAsync(ProviderProfile provider)
    {
        // A saved form points at a different playlist: the open one is
        // disconnected first, so its pages and caches cannot outlive the switch.
        await DisconnectActivePlaylistAsync();
        _activeProvider = provider;
        ActiveProviderName = provider.Name;
        RaiseNavigationState();
        ShowPlaylists(remember: false);
    }

    private async Task ProviderChangedAsync(ProviderProfile? provider)
    {
        _activeProvider = provider;
        ActiveProviderName = provider?.Name ?? "No provider";
        await Task.CompletedTask;
    }

    private void Navigate(object page, bool remember = true)
    {
        // The departing page is remembered by reference for Back, except
        // playback and multi-screen pages.
        if (remember && CurrentPage is not null and not PlaybackViewModel and not MultiScreenViewModel)
            _history.Push(CurrentPage);
        CurrentPage = page;
        RaiseNavigationState();
    }

    /// <summary>
    /// Side navigation uses the same reference-only retention as the Back
    /// stack. Replacement loading pages are not retained, so section history
    /// never collapses into a chain of transient "Loading…" surfaces.
    /// </summary>
    private void NavigateSection(object page, bool replaceLoadingPage = false)
    {
        // The departing page is pushed only when it is a real page, not a loading page, not the
        // page being shown, and not already on top, so repeated section clicks do not stack
        // duplicates.
        if (!replaceLoadingPage && CurrentPage is not null and not SectionLoadingViewModel && !ReferenceEquals(CurrentPage, page) &&
            (_sectionHistory.Count == 0 || !ReferenceEquals(_sectionHistory.Peek(), CurrentPage)))
            _sectionHistory.Push(CurrentPage);
        CurrentPage = page;
        RaiseNavigationState();
    }

    private async Task BackAsync()
    {
        // Without a valid licence Back does not restore content pages; the user goes back to the
        // playlists and all history is dropped.
        if (!PlaybackAllowed())
        {
            ShowPlaylists(remember: false);
            _history.Clear();
            _sectionHistory.Clear();
            return;
        }
        // A Back command must not race an already-started replacement from a
        // rapid section click. The last navigation intent wins.
        Interlocked.Increment(ref _navigationVersion);
        // The page stack is tried before section history; with both empty, Back from a root
        // section goes to the dashboard, or to the playlists without an active provider.
        if (!_history.TryPop(out var page) && !_sectionHistory.TryPop(out page))
        {
            if (CanReturnToRoot)
            {
                if (_activeProvider is not null) await ShowDashboardAsync();
                else ShowPlaylists(remember: true);
            }
            return;
        }
        await DeactivateCurrentPlaybackAsync();
        CurrentPage = page;
        if (page is LiveTvViewModel live) live.OnViewLoaded();
        else if (page is CatalogViewModel catalog) catalog.OnViewLoaded();
        RaiseNavigationState();
    }

    private async Task ShowDashboardAsync()
    {
        if (!PlaybackAllowed())
        {
            ShowPlaylists(remember: true);
            return;
        }
        Interlocked.Increment(ref _navigationVersion);
        await DeactivateCurrentPlaybackAsync();
        ShowDashboard(remember: false);
        // Only the Cinema layout waits for the catalogue and reloads the dashboard rails here, and
        // only with a provider and a cached source (Database or LiveCache); "is … or …" is one
        // pattern, so the source test does not bypass the layout and provider checks.
        if (_applicationLayout == ApplicationLayout.Cinema && _activeProvider is not null && _settings.M3uSource is M3uSource.Database or M3uSource.LiveCache)
        {
            await EnsureCatalogAsync(background: false);
            if (CurrentPage is DashboardViewModel cinema) await cinema.ReloadCinemaAsync();
        }
    }

    private async Task DeactivateCurrentPlaybackAsync()
    {
        switch (CurrentPage)
        {
            case PlaybackViewModel playback:
                await playback.DeactivateAsync();
                // The player overlay is detached so the next page can attach its own view.
                if (_player.View is IPlayerOverlayHost host) host.DetachOverlay();
                break;
            case LiveTvViewModel liveTv:
                await liveTv.OnViewUnloadedAsync();
                break;
            case CatalogViewModel catalog:
                await catalog.OnViewUnloadedAsync();
                break;
            case MultiScreenViewModel multiScreen:
                await multiScreen.DisposeAsync();
                break;
        }
    }

    private void RaiseNavigationState()
    {
        Raise(nameof(CanGoBack));
        if (BackCommand is AsyncRelayCommand asyncBack) asyncBack.RaiseCanExecuteChanged();
    }

    private void ApplySettings(AppSettings settings)
    {
        var previous = _settings;
        _settings = settings;
        _liveCache.Configure(settings.M3uSource == M3uSource.LiveCache, _activeProvider?.Id);
        // A source or layout change must not leave the persistent Live TV
        // and VOD pages available through the Back stack as they were.
        var scopeChanged =
            previous.M3uSource != settings.M3uSource ||
            previous.ApplicationLayout != settings.ApplicationLayout;
        // A source or layout change invalidates both the history and every parked page, since the
        // persistent key and page contents depend on them.
        if (scopeChanged)
        {
            _history.Clear(); _sectionHistory.Clear();
            RaiseNavigationState();
            _ = DropAllPersistentPagesAsync();
        }
        // Switching to LiveCache mode needs its cache warmed even though the
        // preload normally runs after playlist entry.
        if (settings.M3uSource == M3uSource.LiveCache && _activeProvider is not null &&
            CurrentPage is not PlaylistLandingViewModel)
            StartLiveCachePreload(_activeProvider);
        // The rest runs only when the layout itself changed, so saving other settings does not
        // rebuild the shell.
        if (_applicationLayout == settings.ApplicationLayout) return;
        _applicationLayout = settings.ApplicationLayout;
        Raise(nameof(ApplicationLayout));
        RaiseCinemaShellState();
        // A layout switch made from Settings moves to the new dashboard, because the settings page
        // belongs to the old layout key.
        if (CurrentPage is SettingsViewModel && _activeProvider is not null)
        {
            _history.Clear(); _sectionHistory.Clear();
            ShowDashboard(remember: false);
            // A discovery home with a cached source (Database or LiveCache) refreshes; "is … or …"
            // is one pattern, so a layout without a discovery home never does.
            if (UsesDiscoveryHome && _settings.M3uSource is M3uSource.Database or M3uSource.LiveCache) _ = RefreshCinemaHomeAsync();
        }
    }

    private void ApplyScopedSearch(string query)
    {
        if (CurrentPage is DashboardViewModel cinemaHome && cinemaHome.UsesDiscoveryHome) cinemaHome.CinemaQuery = query;
        else if (CurrentPage is LiveTvViewModel live) live.Filter = query;
        else if (CurrentPage is CatalogViewModel catalog) catalog.Query = query;
    }

    private async Task PlayCinemaItemAsync(MediaItem item)
    {
        if (_activeProvider is null) return;
        if (item.Kind == MediaKind.Live)
        {
            var channels = await VisibleLiveChannelsAsync(_activeProvider, _settings);
            await PlayLiveChannelAsync(item, channels);
        }
        else await PlayCatalogItemAsync(item);
    }

    private async Task OpenCinemaItemAsync(MediaItem item)
    {
        if (_activeProvider is null) return;
        // Live items open straight into playback rather than into a details page.
        if (item.Kind == MediaKind.Live) { await PlayCinemaItemAsync(item); return; }
        var title = item.Kind == MediaKind.Series ? "Series" : "Movies";
        var kind = item.Kind == MediaKind.Series ? MediaKind.Series : MediaKind.Movie;
        var page = await CreateCatalogPageAsync(title, kind, _activeProvider);
        Navigate(page);
        await page.OpenDetailsForAsync(item);
    }

    private async Task RefreshCinemaHomeAsync()
    {
        await EnsureCatalogAsync(background: false);
        if (CurrentPage is DashboardViewModel cinema) await cinema.ReloadCinemaAsync();
    }

    // ---- section pages -----------------------------------------------
    // Movies, Series, Live TV and Settings pages are kept per provider and
    // layout, so returning to a section keeps its state. They are disposed
    // when the catalogue, source or layout changes.

    private string PersistentPageKey(string section) => $"{_activeProvider?.Id.ToString("D") ?? "none"}|{_applicationLayout}|{section}";

    private void RememberPersistentPage(string section, object page)
    {
        // LiveCache mode parks every section including the dashboard; Memory mode parks only the
        // content sections and Settings; Database mode parks nothing.
        if (_settings.M3uSource == M3uSource.LiveCache ||
            (_settings.M3uSource == M3uSource.Memory && section is "Live TV" or "Movies" or "Series" or "Settings"))
            _persistentPages[PersistentPageKey(section)] = page;
    }

    /// <summary>
    /// Drops parked pages built from previous catalogue content.
    /// </summary>
    private async Task DropPersistentContentPagesAsync()
    {
        // Only catalogue-based pages are dropped after a reload; Settings and the dashboard stay
        // parked, and so does the page on screen, which a scheduled reload must not dispose while
        // it is shown. The list is copied first so the dictionary can be changed in the loop.
        var stale = _persistentPages.Where(pair => pair.Value is LiveTvViewModel or CatalogViewModel && !ReferenceEquals(pair.Value, CurrentPage)).ToArray();
        foreach (var pair in stale)
        {
            _persistentPages.Remove(pair.Key);
            await DisposePersistentPageAsync(pair.Value);
        }
    }

    private async Task DropAllPersistentPagesAsync()
    {
        // Pages are taken by reference once, then the dictionary is cleared before disposal, so no
        // lookup can return a page being disposed.
        var pages = _persistentPages.Values.Distinct(ReferenceEqualityComparer.Instance).ToArray();
        _persistentPages.Clear();
        foreach (var page in pages) await DisposePersistentPageAsync(page);
    }

    private static async Task DisposePersistentPageAsync(object page)
    {
        switch (page)
        {
            case LiveTvViewModel live: await live.DisposeAsync(); break;
            case CatalogViewModel catalog: await catalog.DisposeAsync(); break;
            case MultiScreenViewModel grid: await grid.DisposeAsync(); break;
        }
    }

    /// <summary>
    /// Warms the live catalogue cache for the provider in the background,
    /// after any catalogue fetch already in progress for it.
    /// </summary>
    private void StartLiveCachePreload(ProviderProfile provider)
    {
        // A new preload cancels the previous one, so at most one preload token is live.
        _preloadCancellation?.Cancel();
        _preloadCancellation?.Dispose();
        var cancellation = _preloadCancellation = new CancellationTokenSource();
        _ = PreloadAsync(provider, cancellation.Token);
    }

    private async Task PreloadAsync(ProviderProfile provider, CancellationToken cancellationToken)
    {
        try
        {
            // The live cache preload waits for a catalogue fetch of the same provider first, so it
            // reads the freshly written catalogue, not the stale one.
            if (_catalogFetchProviderId == provider.Id && _catalogFetchTask is { } fetchTask)
                await fetchTask.WaitAsync(cancellationToken);
            // Skips the preload once another playlist is active; the id comparison still lets it
            // run after the active profile was replaced by a refreshed copy of the same provider.
            if (_activeProvider != provider && _activeProvider?.Id != provider.Id) return;
            await _liveCache.PreloadAsync(provider.Id, cancellationToken);
        }
        catch (OperationCanceledException) { /* a newer playlist or preload replaced this one */ }
        catch (Exception exception)
        {
            _liveDebug.Write(LiveDebugLevel.Warning, "PERFORMANCE", "PRELOAD_FAILED", exception.Message);
        }
    }

    private void LogPageSwitch(string section, Stopwatch timer, string source)
    {
        _liveDebug.Write(LiveDebugLevel.Info, "PERFORMANCE", "PAGE_SWITCH", $"{section} page switch: {timer.ElapsedMilliseconds}ms ({source}).", null, null, null, timer.Elapsed);
    }

    private void RaiseCinemaShellState()
    {
        Raise(nameof(IsCinemaShellVisible));
        Raise(nameof(IsClassicShellVisible));
        Raise(nameof(IsNebulaShellVisible));
        Raise(nameof(ShellContentMargin));
        Raise(nameof(ShellHeaderHeight));
        // Category list, selection and section flags all depend on the current page and layout, so
        // each is raised when either changes.
        Raise(nameof(CinemaCategories));
        Raise(nameof(CanOpenCinemaCategories));
        Raise(nameof(CinemaCategoriesToolTip));
        Raise(nameof(SelectedCinemaCategory));
        Raise(nameof(CurrentSection));
        Raise(nameof(CinemaSearchPlaceholder));
        Raise(nameof(IsHomeActive));
        Raise(nameof(IsLiveTvActive));
        Raise(nameof(IsMoviesActive));
        Raise(nameof(IsSeriesActive));
    }
}
