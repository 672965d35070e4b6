/*
 * Backs a catalog browsing screen for one provider and one media kind. It keeps every known media
 * item in `_allItems` and narrows them by search text or selected category into `_filteredItems`.
 * The result is shown as tiles, either all at once or in pages of `PageSize`. `CreateAsync` fills
 * the catalog from the repository up front, while `CreateNetworkAsync` starts empty, fetches
 * category names, and then fetches one category's items each time one is selected, merging them
 * into the session list. Selection changes drive command availability, the details panel, series
 * seasons and episodes, metadata enrichment, favorites, recently viewed marks and download badges.
 * `DisposeAsync` cancels pending fetches and unsubscribes from download events.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using weldaRo.App.Mvvm;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using weldaRo.Core.Security;
using weldaRo.Protocols.Tmdb;

namespace weldaRo.App.ViewModels;

public sealed class CatalogViewModel : ObservableObject, IHasCategoryAccess
{
    /// <summary>
    /// Page slicing uses this size. For example, page index 2 covers filtered positions 240 to 359,
    /// which the summary reports as items 241–360.
    /// </summary>
    private const int PageSize = 120;

    private readonly ProviderProfile _provider;
    private readonly ICatalogRepository _catalog;
    private readonly ISettingsStore _settings;
    private readonly Func<MediaItem, Task> _playItem;
    private readonly Func<MediaItem, Task<SeriesDetails>> _loadSeriesDetails;
    /// <summary>
    /// Both play and download check this before doing anything; when it returns false,
    /// `_showActivation` runs instead.
    /// </summary>
    private readonly Func<bool> _playbackAllowed;
    private readonly Action _showActivation;
    private readonly Func<MediaItem, Task<string>> _downloadItem;
    private readonly IDownloadService _downloads;
    private readonly Func<MediaItem, Task<MediaItem>> _enrich;
    /// <summary>
    /// Together with `_loadNetworkCategoryItems` this turns on network browsing (`IsNetworkFetch`).
    /// Only `CreateNetworkAsync` passes both.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<Category>>> _loadNetworkCategories;
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<MediaItem>>> _loadNetworkCategoryItems;
    private readonly ILiveDebugService _liveDebug;
    /// <summary>
    /// Cancelled only in `DisposeAsync`. The category-name fetch uses its token directly, and every
    /// category fetch uses a token linked to it, so disposal stops both.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Holds the IDs of categories whose items are already merged into `_allItems`. Selecting one
    /// of these again reports its count from memory instead of fetching it again.
    /// </summary>
    private readonly HashSet<string> _loadedNetworkCategories = new(StringComparer.Ordinal);
    /// <summary>
    /// Source for the single category fetch in flight. `StartNetworkCategoryLoad` replaces it, and
    /// `CancelCategoryLoad` cancels, disposes and clears it.
    /// </summary>
    private CancellationTokenSource _categoryLoad;
    /// <summary>
    /// Incremented on every start and every cancel. A fetch compares the value it captured with
    /// this field, so a slow earlier response cannot overwrite the list for a category chosen
    /// later.
    /// </summary>
    private int _categoryLoadVersion;
    /// <summary>
    /// While true, `ShowItems` leaves `Status` untouched, so the "Fetching…" message is not
    /// replaced by an item count partway through a load.
    /// </summary>
    private bool _networkLoading;
    public ObservableCollection<Category> Categories { get; } = [];
    public ObservableCollection<SeriesSeason> Seasons { get; } = [];
    public ObservableCollection<CatalogTileViewModel> Episodes { get; } = [];
    /// <summary>
    /// The complete item set for this screen. Favorites, playback, hiding and network merges
    /// replace the array as a whole rather than changing it in place.
    /// </summary>
    private IReadOnlyList<MediaItem> _allItems;
    private IReadOnlyList<MediaItem> _filteredItems = [];
    private IReadOnlyList<CatalogTileViewModel> _items = [];
    /// <summary>
    /// Lazily built lookup from download key to tile. It is reset to null each time `ShowItems`
    /// builds new tiles.
    /// </summary>
    private ILookup<string, CatalogTileViewModel> _tilesByDownloadKey;
    private CatalogTileViewModel _selectedTile;
    private CatalogTileViewModel _selectedEpisodeTile;
    private Category _selectedCategory;
    private string _query = string.Empty;
    private string _status = string.Empty;
    private string _pageSummary = string.Empty;
    private CatalogLayout _layout;
    private int _pageIndex;
    private bool _isDetailsOpen;
    private SeriesSeason _selectedSeason;
    private string _seriesStatus = string.Empty;
    /// <summary>
    /// Private; instances come from the three factories. Categories is still empty when
    /// `ApplyFilter` runs at the end, so no category counts as locked and `Items` starts with every
    /// passed item that the filter lets through.
    /// </summary>
    private CatalogViewModel(
        string title,
        MediaKind kind,
        ProviderProfile provider,
        ICatalogRepository catalog,
        ISettingsStore settings,
        Func<MediaItem, Task> playItem,
        Func<MediaItem, Task<SeriesDetails>> loadSeriesDetails,
        Func<bool> playbackAllowed,
        Action showActivation,
        IReadOnlyList<MediaItem> items,
        CatalogLayout layout,
        PosterGridMetrics poster,
        CatalogBrowsing browsing,
        Func<MediaItem, Task<string>> downloadItem = null,
        IDownloadService downloads = null,
        Func<MediaItem, Task<MediaItem>> enrich = null,
        Func<CancellationToken, Task<IReadOnlyList<Category>>> loadNetworkCategories = null,
        Func<string, CancellationToken, Task<IReadOnlyList<MediaItem>>> loadNetworkCategoryItems = null,
        ILiveDebugService liveDebug = null,
        ApplicationLayout applicationLayout = ApplicationLayout.WeldaRo)
    {
        Poster = poster;
        Browsing = browsing;
        _enrich = enrich;
        _loadNetworkCategories = loadNetworkCategories;
        _loadNetworkCategoryItems = loadNetworkCategoryItems;
        _liveDebug = liveDebug;
        ApplicationLayout = applicationLayout;
        _downloadItem = downloadItem;
        _downloads = downloads;
        // The handler is removed again in `DisposeAsync`.
        if (downloads is not null)
            downloads.Changed += OnDownloadChanged;
        Title = title;
        Kind = kind;
        _provider = provider;
        _catalog = catalog;
        _settings = settings;
        _playItem = playItem;
        _loadSeriesDetails = loadSeriesDetails;
        _playbackAllowed = playbackAllowed;
        _showActivation = showActivation;
        _allItems = items;
        _layout = layout;
        // When no settings store is given, as in `ForSearch`, `CategoryAccess` stays null and the
        // `SelectedCategory` setter skips its access check.
        if (settings is not null)
            CategoryAccess = new CategoryAccessCoordinator(
                provider.Id, catalog, settings, CategoryAccessSavedAsync, CategoryUnlocked);
        PlayCommand = new AsyncRelayCommand(_ => PlayAsync(), _ => SelectedItem is not null);
        FavoriteCommand = new AsyncRelayCommand(_ => FavoriteAsync(), _ => SelectedItem is not null);
        OpenDetailsCommand = new AsyncRelayCommand(_ => OpenDetailsAsync(), _ => SelectedItem is not null);
        CloseDetailsCommand = new RelayCommand(_ => IsDetailsOpen = false);
        PlayEpisodeCommand = new AsyncRelayCommand(_ => PlayAsync(SelectedEpisode), _ => SelectedEpisode is not null);
        // Availability depends on `DownloadTarget`, which in turn depends on both selected tiles,
        // so both selection setters re-raise this command's `CanExecuteChanged`.
        DownloadCommand = new AsyncRelayCommand(_ => DownloadAsync(), _ => DownloadTarget?.ShowDownloadButton == true);
        DownloadEpisodeCommand = new AsyncRelayCommand(
            _ => DownloadAsync(SelectedEpisode), _ => _downloadItem is not null && SelectedEpisode is not null);
        ToggleLayoutCommand = new AsyncRelayCommand(_ => ToggleLayoutAsync());
        PreviousPageCommand = new RelayCommand(_ => ChangePage(-1), _ => CanPreviousPage);
        NextPageCommand = new RelayCommand(_ => ChangePage(1), _ => CanNextPage);
        ApplyFilter();
    }
    public string Title { get; }
    public MediaKind Kind { get; }
    public ApplicationLayout ApplicationLayout { get; }
    public bool IsCinemaLayout => ApplicationLayout == ApplicationLayout.Cinema;
    public bool IsWeldaRoLayout => !IsCinemaLayout;
    public PosterGridMetrics Poster { get; }
    /// <summary>
    /// `HasItems` is raised only when a different list reference is assigned.
    /// </summary>
    public IReadOnlyList<CatalogTileViewModel> Items { get => _items; private set { if (Set(ref _items, value)) Raise(nameof(HasItems)); } }
    public bool HasItems => _items.Count > 0;

    public bool IsSeries => Kind is MediaKind.Series;
    public bool IsNetworkFetch => _loadNetworkCategories is not null && _loadNetworkCategoryItems is not null;
    public MediaItem SelectedItem => _selectedTile?.Item;

    public CatalogTileViewModel SelectedTile
    {
        get => _selectedTile;
        set
        {
            // Dependent properties and command availability are refreshed only when the selected
            // tile actually changes.
            if (!Set(ref _selectedTile, value))
                return;
            Raise(nameof(SelectedItem));
            Raise(nameof(SelectedSummary));
            Raise(nameof(DownloadTarget));
            ((AsyncRelayCommand)PlayCommand).RaiseCanExecuteChanged();
            ((AsyncRelayCommand)FavoriteCommand).RaiseCanExecuteChanged();
            ((AsyncRelayCommand)OpenDetailsCommand).RaiseCanExecuteChanged();
            ((AsyncRelayCommand)DownloadCommand).RaiseCanExecuteChanged();
            Raise(nameof(SelectedMetaLine));
            Raise(nameof(FavoriteLabel));
            Raise(nameof(CanDownload));
        }
    }

    public Category SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // If the coordinator's `TryOpen` returns false, the field keeps its old value. Raising
            // the change anyway makes a bound selector snap back to the category that is still
            // selected.
            if (value is not null && CategoryAccess is not null && !CategoryAccess.TryOpen(value))
            {
                Raise(nameof(SelectedCategory));
                return;
            }

            if (!Set(ref _selectedCategory, value))
                return;
            ApplyFilter();
            // For network screens, a provider category starts a fetch. The built-in "__" entries
            // and null instead cancel any running fetch and report on the whole session.
            if (IsNetworkFetch && value is not null && !value.Id.StartsWith("__", StringComparison.Ordinal))
                StartNetworkCategoryLoad(value);
            else if (IsNetworkFetch)
            {
                CancelCategoryLoad();
                Status = _allItems.Count == 0 ? "Choose a provider category to fetch its titles." : $"{_allItems.Count:N0} titles loaded during this session.";
            }
        }
    }
    /// <summary>
    /// Every change of the text refilters and therefore returns to page 1.
    /// </summary>
    public string Query { get => _query; set { if (Set(ref _query, value)) ApplyFilter(); } }
    public string Status { get => _status; private set => Set(ref _status, value); }
    public string PageSummary { get => _pageSummary; private set => Set(ref _pageSummary, value); }
    public bool IsPaged => Browsing == CatalogBrowsing.Pages;
    public CatalogBrowsing Browsing { get; }
    public bool CanPreviousPage => IsPaged && _pageIndex > 0;
    /// <summary>
    /// Example: with 250 filtered items, page 0 gives 120 &lt; 250 (true) and page 2 gives 360 &lt;
    /// 250 (false).
    /// </summary>
    public bool CanNextPage => IsPaged && (_pageIndex + 1) * PageSize < _filteredItems.Count;
    public CatalogLayout Layout { get => _layout; private set { if (Set(ref _layout, value)) { Raise(nameof(IsNetflix)); Raise(nameof(IsGrid)); } } }
    public bool IsNetflix => Layout == CatalogLayout.Netflix;
    public bool IsGrid => Layout == CatalogLayout.Grid;
    public bool IsDetailsOpen { get => _isDetailsOpen; set => Set(ref _isDetailsOpen, value); }

    public SeriesSeason SelectedSeason
    {
        get => _selectedSeason;
        set
        {
            // Replacing the season rebuilds the episode tiles, selects the first episode, and
            // refreshes the download badges so the episode tiles show their download state.
            if (!Set(ref _selectedSeason, value))
                return;
            Episodes.Clear();
            if (value is not null)
                foreach (var episode in value.Episodes)
                    Episodes.Add(new CatalogTileViewModel(episode, _downloadItem is not null));
            SelectedEpisodeTile = Episodes.FirstOrDefault();
            RefreshDownloadBadgesAsync();
        }
    }

    public MediaItem SelectedEpisode => _selectedEpisodeTile?.Item;
    public CatalogTileViewModel SelectedEpisodeTile { get => _selectedEpisodeTile; set { if (!Set(ref _selectedEpisodeTile, value)) return; Raise(nameof(SelectedEpisode)); Raise(nameof(DownloadTarget)); ((AsyncRelayCommand)PlayEpisodeCommand).RaiseCanExecuteChanged(); ((AsyncRelayCommand)DownloadCommand).RaiseCanExecuteChanged(); Raise(nameof(PlayLabel)); } }
    /// <summary>
    /// For series, downloads act on the selected episode tile; for other kinds, they act on the
    /// main selected tile.
    /// </summary>
    public CatalogTileViewModel DownloadTarget => IsSeries ? _selectedEpisodeTile : _selectedTile;
    public string SeriesStatus { get => _seriesStatus; private set => Set(ref _seriesStatus, value); }
    /// <summary>
    /// Example: season 1, episode 3 gives "▶ Play S01 E03".
    /// </summary>
    public string PlayLabel => IsSeries && SelectedEpisode is not null
        ? $"▶ Play S{SelectedSeason?.Number:00} E{SelectedEpisode.Number:00}"
        : "▶ Play now";

    public string SelectedMetaLine
    {
        get
        {
            if (SelectedItem is null)
                return string.Empty;
            // Example: a movie with year 2019 and a 95-minute duration gives "MOVIE   ·   2019   ·
            // 1h 35m"; a 45-minute duration would show as "45m".
            var parts = new List<string> { IsSeries ? "SERIES" : "MOVIE" };
            if (SelectedItem.Year is { } year)
                parts.Add(year.ToString());
            if (SelectedItem.Rating is { } rating)
                parts.Add($"★ {rating:0.0}");
            // A missing, zero or negative duration is left out of the line.
            if (SelectedItem.Duration is { } duration && duration > TimeSpan.Zero)
                parts.Add(duration.TotalHours >= 1 ? $"{(int)duration.TotalHours}h {duration.Minutes}m" : $"{duration.Minutes}m");
            return string.Join("   ·   ", parts);
        }
    }

    /// <summary>
    /// When `TmdbMetadataResolver.IsMissing` reports the summary as missing, a fixed fallback
    /// sentence is shown instead.
    /// </summary>
    public string SelectedSummary => TmdbMetadataResolver.IsMissing(SelectedItem?.Summary)
        ? "No description is available for this title." : SelectedItem.Summary;
    public string FavoriteLabel => SelectedItem?.IsFavorite is true ? "★ In favorites" : "☆ Add favorite";
    /// <summary>
    /// Unlike `ShowDownload`, this also requires a selection. Both exclude live content.
    /// </summary>
    public bool CanDownload => _downloadItem is not null && SelectedItem is not null && Kind != MediaKind.Live;
    public bool ShowDownload => _downloadItem is not null && Kind != MediaKind.Live;
    public ICommand PlayCommand { get; }
    public ICommand FavoriteCommand { get; }
    public ICommand OpenDetailsCommand { get; }
    public ICommand CloseDetailsCommand { get; }
    public ICommand PlayEpisodeCommand { get; }
    public ICommand DownloadCommand { get; }
    public ICommand DownloadEpisodeCommand { get; }
    public ICommand ToggleLayoutCommand { get; }
    public ICommand PreviousPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public CategoryAccessCoordinator CategoryAccess { get; }

    /// <summary>
    /// Loads settings, cached items and categories in sequence. It then drops items that belong to
    /// hidden categories, or to restricted ones when parental control and the adult-category hiding
    /// option are both enabled. Movies use `MoviesLayout`; every other kind uses `SeriesLayout`. It
    /// adds three built-in categories ahead of the provider's own, selects the first, and logs a
    /// timing breakdown.
    /// </summary>
    public static async Task<CatalogViewModel> CreateAsync(
        string title,
        MediaKind kind,
        ProviderProfile provider,
        ICatalogRepository catalog,
        ISettingsStore settingsStore,
        Func<MediaItem, Task> playItem,
        Func<MediaItem, Task<SeriesDetails>> loadSeriesDetails,
        Func<bool> playbackAllowed,
        Action showActivation,
        Func<MediaItem, Task<string>> downloadItem = null,
        IDownloadService downloads = null,
        Func<MediaItem, Task<MediaItem>> enrich = null,
        ILiveDebugService liveDebug = null)
    {
        // The recorded milliseconds are cumulative, so the summary subtracts neighbouring values.
        // Example: 5, 120 and 130 are reported as settings 5, items 115, categories 10.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var settings = await settingsStore.LoadAsync();
        var settingsMs = stopwatch.ElapsedMilliseconds;
        var items = await catalog.GetItemsAsync(provider.Id, kind);
        var itemsMs = stopwatch.ElapsedMilliseconds;
        var categories = await catalog.GetCategoriesAsync(provider.Id, kind);
        var categoriesMs = stopwatch.ElapsedMilliseconds;
        var restrictedCategoryIds = settings.ParentalControlEnabled && settings.HideAdultCategories
            ? categories.Where(category => ParentalControl.IsRestrictedCategory(category.Name)).Select(category => category.Id).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>();
        var hiddenCategoryIds = categories.Where(category => category.IsHidden).Select(category => category.Id).ToHashSet(StringComparer.Ordinal);
        // When neither set has entries, the items are passed through without copying.
        if (restrictedCategoryIds.Count > 0 || hiddenCategoryIds.Count > 0)
            items = items.Where(item => !restrictedCategoryIds.Contains(item.CategoryId) && !hiddenCategoryIds.Contains(item.CategoryId)).ToArray();
        var viewModel = new CatalogViewModel(
            title,
            kind,
            provider,
            catalog,
            settingsStore,
            playItem,
            loadSeriesDetails,
            playbackAllowed,
            showActivation,
            items,
            kind == MediaKind.Movie ? settings.MoviesLayout : settings.SeriesLayout,
            PosterGridMetrics.For(settings.PosterGrid),
            settings.CatalogBrowsing,
            downloadItem,
            downloads,
            enrich,
            applicationLayout: settings.ApplicationLayout);
        // The "__" prefix is what other methods use to tell these built-in views apart from
        // provider categories.
        viewModel.Categories.Add(new Category("__all", "All", kind, false, false, 0));
        viewModel.Categories.Add(new Category("__favorites", "Favorites", kind, false, false, 0));
        viewModel.Categories.Add(new Category("__recent", "Recently viewed", kind, false, false, 0));
        foreach (var category in categories.Where(category =>
            !category.IsHidden && !restrictedCategoryIds.Contains(category.Id)))
            viewModel.Categories.Add(category);
        // Assigning through the setter runs the access check and `ApplyFilter`. `IsNetworkFetch`
        // is false here, so no fetch starts.
        viewModel.SelectedCategory = viewModel.Categories.FirstOrDefault();
        var summary = $"{title}: {items.Count:N0} items in {stopwatch.ElapsedMilliseconds}ms "
                      + $"(settings {settingsMs}, items {itemsMs - settingsMs}, categories {categoriesMs - itemsMs}, "
                      + $"filter+build {stopwatch.ElapsedMilliseconds - categoriesMs})";
        liveDebug?.Write(LiveDebugLevel.Info, "CATALOG", "OPEN", summary + ".");
        return viewModel;
    }

    /// <summary>
    /// Returns at once with no items and three built-in categories, where "All" is labelled as
    /// covering only what was loaded this session. Category names arrive later through
    /// `InitializeNetworkAsync`.
    /// </summary>
    public static async Task<CatalogViewModel> CreateNetworkAsync(
        string title,
        MediaKind kind,
        ProviderProfile provider,
        ICatalogRepository catalog,
        ISettingsStore settingsStore,
        Func<MediaItem, Task> playItem,
        Func<MediaItem, Task<SeriesDetails>> loadSeriesDetails,
        Func<bool> playbackAllowed,
        Action showActivation,
        Func<CancellationToken, Task<IReadOnlyList<Category>>> loadCategories,
        Func<string, CancellationToken, Task<IReadOnlyList<MediaItem>>> loadCategoryItems,
        Func<MediaItem, Task<string>> downloadItem = null,
        IDownloadService downloads = null,
        Func<MediaItem, Task<MediaItem>> enrich = null,
        ILiveDebugService liveDebug = null)
    {
        var settings = await settingsStore.LoadAsync();
        var viewModel = new CatalogViewModel(
            title,
            kind,
            provider,
            catalog,
            settingsStore,
            playItem,
            loadSeriesDetails,
            playbackAllowed,
            showActivation,
            [],
            kind == MediaKind.Movie ? settings.MoviesLayout : settings.SeriesLayout,
            PosterGridMetrics.For(settings.PosterGrid),
            settings.CatalogBrowsing,
            downloadItem,
            downloads,
            enrich,
            loadCategories,
            loadCategoryItems,
            liveDebug,
            settings.ApplicationLayout)
        {
            Categories =
            {
                new Category("__all", "Loaded this session", kind, false, false, 0),
                new Category("__favorites", "Favorites", kind, false, false, 0),
                new Category("__recent", "Recently viewed", kind, false, false, 0)
            },
            Status = "Loading provider categories…"
        };
        // Not awaited; `InitializeNetworkAsync` catches its own failures and reports them through
        // `Status`.
        _ = viewModel.InitializeNetworkAsync(settings);
        return viewModel;
    }

    /// <summary>
    /// Fetches category names and applies the same hidden and parental-control rules as
    /// `CreateAsync`. It then selects the first provider category, which makes the
    /// `SelectedCategory` setter fetch that category's items.
    /// </summary>
    private async Task InitializeNetworkAsync(AppSettings settings)
    {
        if (_loadNetworkCategories is null)
            return;
        try
        {
            var categories = await _loadNetworkCategories(_lifetime.Token);
            var restricted = settings.ParentalControlEnabled && settings.HideAdultCategories
                ? categories.Where(category => ParentalControl.IsRestrictedCategory(category.Name)).Select(category => category.Id).ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>();
            foreach (var category in categories.Where(category => !category.IsHidden && !restricted.Contains(category.Id)))
                Categories.Add(category);
            // Skips the built-in "__" entries, which are already in the list.
            var first = Categories.FirstOrDefault(category => !category.Id.StartsWith("__", StringComparison.Ordinal));
            if (first is null)
            {
                // Selecting first, since the setter writes its own prompt over the status.
                SelectedCategory = Categories.FirstOrDefault();
                Status = "The provider returned no visible categories for this section.";
                return;
            }
            Status = $"{categories.Count:N0} categories available. Loading {first.Name}…";
            SelectedCategory = first; // loads only this category
            _liveDebug?.Write(LiveDebugLevel.Info, "CATALOG", "NETWORK_CATEGORIES", $"{Title}: loaded {categories.Count:N0} category names; fetching only the selected category.");
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            Status = "Categories unavailable: " + exception.Message;
            _liveDebug?.Write(LiveDebugLevel.Warning, "CATALOG", "NETWORK_CATEGORIES_FAILED", Status);
        }
    }

    /// <summary>
    /// Cancels any earlier fetch first. A category that is already loaded only gets its count
    /// recomputed from `_allItems`; anything else starts an unawaited `LoadNetworkCategoryAsync`
    /// with a fresh version number.
    /// </summary>
    private void StartNetworkCategoryLoad(Category category)
    {
        if (_loadNetworkCategoryItems is null)
            return;
        CancelCategoryLoad();
        if (_loadedNetworkCategories.Contains(category.Id))
        {
            Status = $"{_allItems.Count(item => item.CategoryId == category.Id):N0} items in {category.Name}.";
            return;
        }
        // Linked to `_lifetime`, so cancelling either this source or the view model's lifetime
        // stops the fetch.
        _categoryLoad = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // `CancelCategoryLoad` has just incremented the counter; this second increment yields the
        // value that this particular fetch owns.
        var version = Interlocked.Increment(ref _categoryLoadVersion);
        _networkLoading = true;
        Status = "Fetching " + category.Name + " from the provider…";
        _ = LoadNetworkCategoryAsync(category, version, _categoryLoad.Token);
    }

    private async Task LoadNetworkCategoryAsync(Category category, int version, CancellationToken cancellationToken)
    {
        if (_loadNetworkCategoryItems is null)
            return;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var items = await _loadNetworkCategoryItems(category.Id, cancellationToken);
            // Results are dropped if the token was cancelled, a newer start or cancel changed the
            // version, or the user moved to another category. The category is then not marked as
            // loaded, so selecting it later fetches it again.
            if (cancellationToken.IsCancellationRequested || version != _categoryLoadVersion || SelectedCategory?.Id != category.Id)
                return;
            // Earlier items of this category are removed before the new ones are appended.
            // Example: 300 items from category A plus 80 fetched for B gives 380.
            _allItems = _allItems.Where(item => item.CategoryId != category.Id).Concat(items).ToArray();
            _loadedNetworkCategories.Add(category.Id);
            _networkLoading = false;
            // `_networkLoading` is cleared first so `ShowItems` can write its status; the next
            // line then replaces that with the fetch timing.
            ApplyFilter();
            Status = $"{items.Count:N0} items in {category.Name} · network fetch {stopwatch.ElapsedMilliseconds:N0} ms";
            _liveDebug?.Write(LiveDebugLevel.Info, "CATALOG", "NETWORK_CATEGORY", $"{Title}: {category.Name} returned {items.Count:N0} items in {stopwatch.ElapsedMilliseconds:N0} ms.");
        }
        // Only this load's own cancellation is quiet; a timeout is reported like any failure, so
        // the fetching status does not stay.
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // A failure from a superseded fetch, or one after disposal, changes nothing on screen.
            if (version != _categoryLoadVersion || _lifetime.IsCancellationRequested)
                return;
            _networkLoading = false;
            Status = category.Name + " could not be loaded: " + exception.Message;
            _liveDebug?.Write(LiveDebugLevel.Warning, "CATALOG", "NETWORK_CATEGORY_FAILED", Status);
        }
    }

    /// <summary>
    /// Incrementing the version makes a pending fetch discard its results even if the loader
    /// ignores the token. The null-conditional calls let this run when no fetch exists.
    /// </summary>
    private void CancelCategoryLoad()
    {
        Interlocked.Increment(ref _categoryLoadVersion);
        _categoryLoad?.Cancel();
        _categoryLoad?.Dispose();
        _categoryLoad = null;
        _networkLoading = false;
    }

    /// <summary>
    /// Stops a running fetch when the view goes away; `OnViewLoaded` restarts it if the selected
    /// category never finished loading.
    /// </summary>
    public Task OnViewUnloadedAsync()
    {
        CancelCategoryLoad();
        return Task.CompletedTask;
    }

    public void OnViewLoaded()
    {
        // Only a provider category that has not been loaded yet triggers a fetch.
        if (!IsNetworkFetch || SelectedCategory is null || SelectedCategory.Id.StartsWith("__", StringComparison.Ordinal) || _loadedNetworkCategories.Contains(SelectedCategory.Id))
            return;
        StartNetworkCategoryLoad(SelectedCategory);
    }

    /// <summary>
    /// Pending category work is cancelled before `_lifetime`. After that, a cancellation surfacing
    /// in `InitializeNetworkAsync` matches its quiet catch filter.
    /// </summary>
    public Task DisposeAsync()
    {
        CancelCategoryLoad();
        _lifetime.Cancel();
        if (_downloads is not null)
            _downloads.Changed -= OnDownloadChanged;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called by the category access coordinator after a category's hidden or locked state is
    /// saved. The entry is matched by both Id and Kind. `Status` is updated even when no entry
    /// matches.
    /// </summary>
    private Task CategoryAccessSavedAsync(Category updated)
    {
        var existing = Categories.FirstOrDefault(category =>
            category.Id == updated.Id && category.Kind == updated.Kind);
        if (existing is not null)
        {
            var index = Categories.IndexOf(existing);
            if (updated.IsHidden)
            {
                // Selection moves to "All" while the entry is still in the list. `ApplyFilter`
                // then runs again after the entry and its items are removed, so the final list
                // excludes them.
                if (SelectedCategory?.Id == updated.Id)
                    SelectedCategory = Categories.FirstOrDefault(category => category.Id == "__all");
                Categories.RemoveAt(index);
                // Hidden categories lose their items from this session's item set, not just from
                // the current view.
                _allItems = _allItems.Where(item => item.CategoryId != updated.Id).ToArray();
                ApplyFilter();
            }
            else
            {
                Categories[index] = updated;
                // A newly locked category that is currently open is left for "All". Otherwise
                // refiltering is enough to apply the new lock state to the "All", favorites and
                // recent views.
                if (updated.IsLocked && SelectedCategory?.Id == updated.Id)
                    SelectedCategory = Categories.FirstOrDefault(category => category.Id == "__all");
                else
                    ApplyFilter();
            }
        }
        Status = updated.IsHidden ? updated.Name + " is hidden."
            : updated.IsLocked ? updated.Name + " is locked."
            : updated.Name + " is visible.";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Prefers the matching entry already in `Categories` so the selection refers to the listed
    /// object, and falls back to the passed category.
    /// </summary>
    private void CategoryUnlocked(Category category) => SelectedCategory = Categories.FirstOrDefault(item => item.Id == category.Id) ?? category;

    /// <summary>
    /// Built without a settings store or series loader, so search results have no category access
    /// coordinator, no downloads, no enrichment and no season loading. Their layout toggle is not
    /// saved.
    /// </summary>
    public static CatalogViewModel ForSearch(string query, IReadOnlyList<MediaItem> results, ProviderProfile provider, ICatalogRepository catalog, Func<MediaItem, Task> playItem, Func<bool> playbackAllowed, Action showActivation) => new($"Search results for “{query}”", MediaKind.Movie, provider, catalog, null, playItem, null, playbackAllowed, showActivation, results, CatalogLayout.Grid, PosterGridMetrics.For(PosterGridMode.Default), CatalogBrowsing.Continuous);

    public async Task OpenDetailsForAsync(MediaItem item)
    {
        // The new tile wraps the given item and need not be one of `Items`.
        SelectedTile = new(item, _downloadItem is not null);
        await OpenDetailsAsync();
    }

    /// <summary>
    /// A non-empty trimmed query searches across all categories, excluding locked ones, and ignores
    /// the selected category. Without a query, favorites, recent (newest first) and "All" also
    /// exclude locked categories. A selected provider category shows only its own items; locks are
    /// enforced by the access check when it is selected.
    /// </summary>
    private void ApplyFilter()
    {
        // The lock set is rebuilt from `Categories` on every call, so lock changes take effect on
        // the next filter.
        var lockedCategoryIds = Categories.Where(category => category.IsLocked).Select(category => category.Id).ToHashSet(StringComparer.Ordinal);
        var query = Query.Trim();
        IEnumerable<MediaItem> filtered = query.Length > 0
            ? _allItems.Where(item => !lockedCategoryIds.Contains(item.CategoryId) && Matches(item, query))
            : SelectedCategory?.Id switch
            {
                "__favorites" => _allItems.Where(item => item.IsFavorite && !lockedCategoryIds.Contains(item.CategoryId)),
                "__recent" => _allItems.Where(item => item.LastViewedAtUtc is not null && !lockedCategoryIds.Contains(item.CategoryId))
                    .OrderByDescending(item => item.LastViewedAtUtc),
                "__all" or null => _allItems.Where(item => !lockedCategoryIds.Contains(item.CategoryId)),
                _ => _allItems.Where(item => item.CategoryId == SelectedCategory.Id)
            };
        _filteredItems = filtered.ToArray();
        // Any refilter returns to the first page.
        _pageIndex = 0;
        ShowItems();
    }

    /// <summary>
    /// Name and summary are compared ignoring case under the current culture, and the year's
    /// invariant digits are compared ordinally. Example: "19" matches a 2019 title as well as any
    /// name containing "19".
    /// </summary>
    private static bool Matches(MediaItem item, string query)
        => item.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
           || (item.Summary?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false)
           || item.Year?.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(query, StringComparison.Ordinal) == true;

    /// <summary>
    /// Builds tiles for the current page (or the whole list when not paged), selects the first
    /// tile, starts a badge refresh, and updates status, page summary and paging commands.
    /// </summary>
    private void ShowItems()
    {
        var canDownload = _downloadItem is not null;
        IEnumerable<MediaItem> visible = IsPaged
            ? _filteredItems.Skip(_pageIndex * PageSize).Take(PageSize)
            : _filteredItems;
        Items = visible.Select(item => new CatalogTileViewModel(item, canDownload)).ToArray();
        // New tile objects invalidate the cached key lookup, which is rebuilt on its next use.
        _tilesByDownloadKey = null;
        SelectedTile = Items.FirstOrDefault();
        _ = RefreshDownloadBadgesAsync();
        var hasQuery = Query.Trim().Length > 0;
        if (!_networkLoading)
            Status = _filteredItems.Count == 0
                ? hasQuery
                    ? "No results for \"" + Query.Trim() + "\". Clear the search or try a different term."
                    : IsNetworkFetch
                        ? "Choose a provider category to fetch its titles."
                        : "No cached items match this view. Refresh the provider in Settings."
                : hasQuery
                    ? $"{_filteredItems.Count:N0} results for \"{Query.Trim()}\" across loaded categories"
                    : $"{_filteredItems.Count:N0} items";
        // Example: 250 filtered items on page 2 give "Showing 241–250 of 250".
        var first = _filteredItems.Count == 0 ? 0 : _pageIndex * PageSize + 1;
        var last = Math.Min((_pageIndex + 1) * PageSize, _filteredItems.Count);
        PageSummary = _filteredItems.Count == 0 ? "No results" : $"Showing {first:N0}–{last:N0} of {_filteredItems.Count:N0}";
        Raise(nameof(CanPreviousPage));
        Raise(nameof(CanNextPage));
        ((RelayCommand)PreviousPageCommand).RaiseCanExecuteChanged();
        ((RelayCommand)NextPageCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Takes any offset and ignores targets before page 0 or beyond the last item. Because
    /// `_pageIndex` is 0 right after `ApplyFilter`, `FavoriteAsync` can pass the target page number
    /// directly as the offset.
    /// </summary>
    private void ChangePage(int offset)
    {
        var nextIndex = _pageIndex + offset;
        if (nextIndex < 0 || nextIndex * PageSize >= _filteredItems.Count)
            return;
        _pageIndex = nextIndex;
        ShowItems();
    }

    /// <summary>
    /// The layout flips on screen first; it is saved only when a settings store exists, reading the
    /// latest settings before writing.
    /// </summary>
    private async Task ToggleLayoutAsync()
    {
        Layout = Layout == CatalogLayout.Netflix ? CatalogLayout.Grid : CatalogLayout.Netflix;
        if (_settings is not null)
        {
            var settings = await _settings.LoadAsync();
            settings = Kind == MediaKind.Movie
                ? settings with { MoviesLayout = Layout }
                : settings with { SeriesLayout = Layout };
            await _settings.SaveAsync(settings);
        }
    }

    /// <summary>
    /// Built on first use from downloadable tiles only, with case-insensitive keys, and kept until
    /// `ShowItems` clears it.
    /// </summary>
    private ILookup<string, CatalogTileViewModel> TilesByDownloadKey
        => _tilesByDownloadKey ??= Items
            .Where(tile => tile.CanDownload)
            .ToLookup(tile => tile.DownloadKey, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Marks tiles whose files are completed, then applies the state of each active download. IO
    /// and access errors are ignored. Neither caller awaits the returned task, so other errors go
    /// unobserved.
    /// </summary>
    private async Task RefreshDownloadBadgesAsync()
    {
        if (_downloads is null)
            return;
        try
        {
            var completed = (await _downloads.ListAsync()).Select(file => file.Key).ToList();
            var active = _downloads.Active.ToList();
            if (completed.Count == 0 && active.Count == 0)
                return;
            foreach (var key in completed)
                foreach (var tile in TilesForKey(key))
                    tile.MarkDownloaded(true);
            foreach (var download in active)
                foreach (var tile in TilesForKey(download.Key))
                    tile.Apply(download);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Combines grid tiles with the current episode tiles. Indexing an `ILookup` with an unknown
    /// key yields an empty sequence rather than throwing.
    /// </summary>
    private IEnumerable<CatalogTileViewModel> TilesForKey(string key)
        => TilesByDownloadKey[key].Concat(Episodes.Where(tile =>
            tile.CanDownload && string.Equals(tile.DownloadKey, key, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The update is queued on the WPF application dispatcher before tiles or `Status` are touched.
    /// When no `Application` exists, nothing happens.
    /// </summary>
    private void OnDownloadChanged(object sender, DownloadItem download)
    {
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            foreach (var tile in TilesForKey(download.Key))
                tile.Apply(download);
            if (download.State == DownloadState.Completed)
                Status = download.Title + " downloaded.";
            else if (download.State == DownloadState.Failed)
                Status = download.Title + " failed to download: " + download.Error;
        });
    }

    private async Task FavoriteAsync()
    {
        if (SelectedItem is null)
            return;
        // The change is saved to the repository before the in-memory item set is replaced, so a
        // failed save leaves the list as it was.
        var updated = SelectedItem with { IsFavorite = !SelectedItem.IsFavorite };
        await _catalog.SetFavoriteAsync(_provider.Id, updated.Id, updated.IsFavorite);
        _allItems = _allItems.Select(item => item.Id == updated.Id ? updated : item).ToArray();
        ApplyFilter();
        // Refiltering restarts at the first page, so paged browsing turns back to the page that
        // holds the title.
        var position = _filteredItems.ToList().FindIndex(item => item.Id == updated.Id);
        // Example: if the title ends up at filtered position 250, 250 / 120 = 2 moves to page 2,
        // which holds positions 240 to 359.
        if (IsPaged && position >= PageSize) ChangePage(position / PageSize);
        // Falls back to the first tile when the title is no longer in view, as when it is
        // unfavorited inside the favorites view.
        SelectedTile = Items.FirstOrDefault(tile => tile.Item.Id == updated.Id) ?? Items.FirstOrDefault();
        Raise(nameof(FavoriteLabel));
    }

    /// <summary>
    /// Opens the panel and starts an unawaited enrichment of the current tile. For series with a
    /// loader, it clears the old seasons and episodes, loads new ones, and selects the first
    /// season.
    /// </summary>
    private async Task OpenDetailsAsync()
    {
        if (SelectedItem is null)
            return;
        IsDetailsOpen = true;
        _ = EnrichSelectedAsync(_selectedTile);
        if (!IsSeries || _loadSeriesDetails is null)
            return;
        Seasons.Clear();
        Episodes.Clear();
        SelectedSeason = null;
        SelectedEpisodeTile = null;
        SeriesStatus = "Loading seasons and episodes…";
        try
        {
            var details = await _loadSeriesDetails(SelectedItem);
            if (details is not null)
                foreach (var season in details.Seasons)
                    Seasons.Add(season);
            SelectedSeason = Seasons.FirstOrDefault();
            // Example: two seasons of 10 and 8 episodes give "2 seasons · 18 episodes".
            SeriesStatus = Seasons.Count == 0
                ? "No episode information was supplied by this provider."
                : $"{Seasons.Count} seasons · {Seasons.Sum(season => season.Episodes.Count)} episodes";
        }
        catch (Exception exception)
        {
            SeriesStatus = "Episode information unavailable: " + exception.Message;
        }
    }

    /// <summary>
    /// Stops if the enriched item compares equal to the original, or if another tile was selected
    /// while waiting. Only HTTP and IO failures are swallowed.
    /// </summary>
    private async Task EnrichSelectedAsync(CatalogTileViewModel tile)
    {
        if (_enrich is null || tile is null)
            return;
        try
        {
            var enriched = await _enrich(tile.Item);
            if (enriched == tile.Item || tile != _selectedTile)
                return;
            tile.Replace(enriched);
            Raise(nameof(SelectedItem));
            Raise(nameof(SelectedSummary));
            Raise(nameof(SelectedMetaLine));
            await _catalog.UpdateMetadataAsync(_provider.Id, enriched);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            // Metadata is optional; the local streaming provider metadata remains usable.
        }
    }

    /// <summary>
    /// For series, the selected episode is downloaded when there is one; otherwise the series item
    /// itself is used.
    /// </summary>
    private Task DownloadAsync() => DownloadAsync(IsSeries ? SelectedEpisode ?? SelectedItem : SelectedItem);

    private async Task DownloadAsync(MediaItem item)
    {
        if (_downloadItem is null || item is null)
            return;
        if (!_playbackAllowed())
        {
            _showActivation();
            return;
        }
        Status = "Preparing download for " + item.Name + "...";
        try
        {
            // The download delegate's returned text becomes the status.
            Status = await _downloadItem(item);
        }
        catch (Exception exception)
        {
            Status = "Download failed to start: " + exception.Message;
        }
    }

    private Task PlayAsync() => PlayAsync(IsSeries ? SelectedEpisode ?? SelectedItem : SelectedItem);

    /// <summary>
    /// A selected item is required even when the target is an episode. The recently viewed mark is
    /// recorded for `SelectedItem` (the series, not the episode), then details close and `target`
    /// plays. Any failure shows its message and reopens details.
    /// </summary>
    private async Task PlayAsync(MediaItem target)
    {
        if (SelectedItem is null || target is null)
            return;
        if (!_playbackAllowed())
        {
            _showActivation();
            return;
        }
        try
        {
            Status = Kind == MediaKind.Series ? "Opening selected episode…" : "Resolving movie stream…";
            var viewedAt = DateTimeOffset.UtcNow;
            await _catalog.SetRecentlyViewedAsync(_provider.Id, SelectedItem.Id, SelectedItem.Kind, viewedAt);
            var viewed = SelectedItem with { LastViewedAtUtc = viewedAt };
            _allItems = _allItems.Select(item => item.Id == viewed.Id ? viewed : item).ToArray();
            // The existing tile is updated in place instead of refiltering, so the "Recently
            // viewed" order on screen stays as it was until the next filter.
            Items.FirstOrDefault(tile => tile.Item.Id == viewed.Id)?.Replace(viewed);
            Raise(nameof(SelectedItem));
            IsDetailsOpen = false;
            await _playItem(target);
        }
        catch (Exception exception)
        {
            Status = exception.Message;
            IsDetailsOpen = true;
        }
    }
}
