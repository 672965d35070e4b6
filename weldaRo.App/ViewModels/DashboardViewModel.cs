/*
 * Backs a home screen in two modes. The first is a fixed set of four navigation tiles whose
 * artwork depends on the current theme. The second, for the Cinema and Nebula layouts, is a
 * discovery home built from the catalog. ReloadCinemaAsync fills _cinemaItems from the repository
 * and drops items in hidden, locked or parentally restricted categories. When TMDB is configured,
 * it also matches TMDB shelves to local titles and writes the enriched metadata back.
 * ApplyCinemaFilter then derives HeroItem and CinemaRows from that pool, the selected
 * pseudo-category and the query, and runs again whenever either input changes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using weldaRo.App.Mvvm;
using weldaRo.App.Services;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using weldaRo.Core.Security;
using weldaRo.Protocols.Tmdb;

namespace weldaRo.App.ViewModels;

/// <summary>Landing screen with the large media-category buttons.</summary>
public sealed class DashboardViewModel : ObservableObject
{
    /// <summary>
    /// Optional; when null, ShowReload, CanReload and IsReloading report false and ReloadAsync
    /// returns at once.
    /// </summary>
    private readonly CatalogReloadService? _reload;
    /// <summary>
    /// Evaluated on each use, so ShowReload and ReloadAsync see the provider that is active at that
    /// moment.
    /// </summary>
    private readonly Func<ProviderProfile?>? _activeProvider;
    /// <summary>
    /// Awaited only after a reload reports success.
    /// </summary>
    private readonly Func<Task>? _reloaded;
    private readonly ICommand _navigateCommand;
    /// <summary>
    /// Both this and _provider must be non-null for the discovery home to load; otherwise
    /// ReloadCinemaAsync returns without touching CinemaStatus.
    /// </summary>
    private readonly ICatalogRepository? _catalog;
    private readonly ProviderProfile? _provider;
    /// <summary>
    /// Never null: falls back to a default AppSettings, whose parental-control flags decide which
    /// categories AddBlocked filters out.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly Func<MediaItem, Task>? _playItem;
    private readonly Func<MediaItem, Task>? _openItem;
    private readonly TmdbMetadataResolver? _tmdb;

    /// <summary>
    /// Filled with six pseudo-categories only for discovery layouts; their ids starting with __ are
    /// interpreted by ApplyCinemaFilter and SectionFor, not looked up in the catalog.
    /// </summary>
    public ObservableCollection<Category> CinemaCategories { get; } = [];
    private MediaItem? _heroItem;
    private Category? _selectedCinemaCategory;
    /// <summary>
    /// Unfiltered pool after blocked categories are removed; replaced as a whole on load and again
    /// when TMDB enrichment changes items.
    /// </summary>
    private IReadOnlyList<MediaItem> _cinemaItems = [];
    /// <summary>
    /// Shelves whose titles were matched to local items; kept across filter changes and intersected
    /// with the visible set on every rebuild.
    /// </summary>
    private IReadOnlyList<MatchedDiscoveryShelf> _discoveryShelves = [];
    private IReadOnlyList<CinemaDiscoveryRow> _cinemaRows = [];
    private string _cinemaQuery = string.Empty;
    private string _cinemaStatus = "Loading your library…";


    /// <summary>
    /// Only themes and navigateCommand are required, so the classic tile home can be built without
    /// a catalog, provider or TMDB resolver.
    /// </summary>
    public DashboardViewModel(ThemeService themes, ICommand navigateCommand,
        CatalogReloadService? reload = null, Func<ProviderProfile?>? activeProvider = null, Func<Task>? reloaded = null,
        ApplicationLayout applicationLayout = ApplicationLayout.WeldaRo,
        ICatalogRepository? catalog = null, ProviderProfile? provider = null, AppSettings? settings = null,
        Func<MediaItem, Task>? playItem = null, Func<MediaItem, Task>? openItem = null,
        TmdbMetadataResolver? tmdb = null)
    {
        _navigateCommand = navigateCommand;
        _reload = reload;
        _activeProvider = activeProvider;
        _reloaded = reloaded;
        _catalog = catalog;
        _provider = provider;
        _settings = settings ?? new AppSettings();
        _playItem = playItem;
        _openItem = openItem;
        _tmdb = tmdb;
        ApplicationLayout = applicationLayout;

        // The Gold theme uses vector icons from application resources and any other theme uses
        // bundled PNGs. All four tiles share one navigate command. The reload command's CanExecute
        // reads CanReload, which is why OnReloadStateChanged re-queries it.
        Tiles = themes.CurrentTheme == "Gold" ?
            [new("Live TV", null, Icon("IconTv"), navigateCommand), new("Movies", null, Icon("IconFilm"), navigateCommand),
                new("Series", null, Icon("IconStack"), navigateCommand), new("Settings", null, Icon("IconGear"), navigateCommand)] :
            [new("Live TV", "/Assets/Themes/Neon/Dashboard/LiveTv.png", null, navigateCommand), new("Movies", "/Assets/Themes/Neon/Dashboard/Movies.png", null, navigateCommand),
                new("Series", "/Assets/Themes/Neon/Dashboard/Series.png", null, navigateCommand), new("Settings", "/Assets/Themes/Neon/Dashboard/Settings.png", null, navigateCommand)]; ReloadCommand = new AsyncRelayCommand(_ => ReloadAsync(), _ => CanReload);
        OpenCinemaItemCommand = new AsyncRelayCommand(item => OpenCinemaItemAsync(item as MediaItem), item => item is MediaItem);
        PlayHeroCommand = new AsyncRelayCommand(_ => PlayHeroAsync(), _ => HeroItem is not null);
        // Lets IsReloading, CanReload and the label follow the service's state instead of only
        // this view model's own calls.
        if (_reload is not null) _reload.StateChanged += OnReloadStateChanged;
        if (UsesDiscoveryHome)
        {
            CinemaCategories.Add(new Category("__all", "All content", MediaKind.Movie, false, false, 0));
            CinemaCategories.Add(new Category("__favorites", "Favorites", MediaKind.Movie, false, false, 0));
            CinemaCategories.Add(new Category("__recent", "Recently viewed", MediaKind.Movie, false, false, 0));
            CinemaCategories.Add(new Category("__live", "Live TV", MediaKind.Live, false, false, 0));
            CinemaCategories.Add(new Category("__movies", "Movies", MediaKind.Movie, false, false, 0));
            CinemaCategories.Add(new Category("__series", "Series", MediaKind.Series, false, false, 0));
            // Assigned to the field directly, so the setter's ApplyCinemaFilter does not run
            // against the still-empty pool.
            _selectedCinemaCategory = CinemaCategories[0];
            // Not awaited: the constructor returns before loading finishes, and failures inside
            // the try are reported through CinemaStatus.
            _ = ReloadCinemaAsync();
        }
    }


    /// <summary>
    /// Yields null when there is no current application or the key is not a Geometry resource,
    /// leaving that tile without an icon.
    /// </summary>
    private static System.Windows.Media.Geometry? Icon(string key) => Application.Current?.TryFindResource(key) as System.Windows.Media.Geometry;
    public IReadOnlyList<DashboardTile> Tiles { get; }
    public ICommand ReloadCommand { get; }
    public ICommand OpenCinemaItemCommand { get; }
    public ICommand PlayHeroCommand { get; }
    public ApplicationLayout ApplicationLayout { get; }
    public bool IsCinemaLayout => ApplicationLayout == ApplicationLayout.Cinema;
    public bool IsNovaLayout => ApplicationLayout == ApplicationLayout.Nova;
    public bool IsNebulaLayout => ApplicationLayout == ApplicationLayout.Nebula;
    public bool UsesDiscoveryHome => IsCinemaLayout || IsNebulaLayout;
    /// <summary>
    /// True for Nova and Nebula as well, since only Cinema is excluded.
    /// </summary>
    public bool IsWeldaRoLayout => !IsCinemaLayout;
    public bool IsClassicHome => !IsCinemaLayout && !IsNovaLayout && !IsNebulaLayout;

    public Category? SelectedCinemaCategory
    {
        get => _selectedCinemaCategory;
        // Rows are rebuilt only when Set reports a change.
        set { if (Set(ref _selectedCinemaCategory, value)) ApplyCinemaFilter(); }
    }

    public string CinemaQuery
    {
        get => _cinemaQuery;
        set { if (Set(ref _cinemaQuery, value)) ApplyCinemaFilter(); }
    }

    public IReadOnlyList<CinemaDiscoveryRow> CinemaRows
    {
        get => _cinemaRows;
        private set { if (Set(ref _cinemaRows, value)) Raise(nameof(HasCinemaRows)); }
    }
    public bool HasCinemaRows => CinemaRows.Count > 0;

    public MediaItem? HeroItem
    {
        get => _heroItem;
        private set
        {
            // Dependents are notified only on a real change; the play command is re-queried
            // because its CanExecute tests HeroItem.
            if (!Set(ref _heroItem, value)) return;
            Raise(nameof(HasHero));
            Raise(nameof(HeroMeta));
            Raise(nameof(HeroInfoLabel));
            (PlayHeroCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
    }
    public bool HasHero => HeroItem is not null;

    public string HeroInfoLabel => HeroItem?.Kind == MediaKind.Live ? "Watch live" : "More information";
    public string HeroMeta
    {
        get
        {
            if (HeroItem is null) return string.Empty;
            // For a movie from 2019 rated 7.46 this gives "MOVIE   ·   2019   ·   ★ 7.5". Live
            // items show "LIVE TV" instead of the upper-cased kind, and a missing year or rating
            // is left out.
            List<string> parts = [HeroItem.Kind == MediaKind.Live ? "LIVE TV" : HeroItem.Kind.ToString().ToUpperInvariant()];
            if (HeroItem.Year is { } year) parts.Add(year.ToString());
            if (HeroItem.Rating is { } rating) parts.Add($"★ {rating:0.0}");
            return string.Join("   ·   ", parts);
        }
    }

    public string CinemaStatus
    {
        get => _cinemaStatus;
        private set => Set(ref _cinemaStatus, value);
    }


    /// <summary>
    /// Hidden when there is no reload service, no active provider, or the provider is an M3U
    /// playlist read from a local file.
    /// </summary>
    public bool ShowReload => _reload is not null && _activeProvider?.Invoke() is { } provider &&
        !(provider.Kind == ProviderKind.M3U && provider.Endpoint.IsFile);
    public bool CanReload => _reload is not null && !_reload.IsReloading;
    public bool IsReloading => _reload?.IsReloading ?? false;
    public string ReloadLabel => IsReloading ? "Reloading…" : "⟳ Reload";

    private string _status = string.Empty;
    public string Status { get => _status; private set { if (Set(ref _status, value)) Raise(nameof(HasStatus)); } }
    public bool HasStatus => !string.IsNullOrEmpty(_status);

    /// <summary>
    /// Status first shows a progress message and is then replaced by the result's message; the
    /// _reloaded callback runs only on success.
    /// </summary>
    private async Task ReloadAsync()
    {
        if (_reload is null) return;
        Status = "Clearing the cache and fetching the catalog again…";
        CatalogReloadResult result = await _reload.ReloadAsync(_activeProvider?.Invoke());
        Status = result.Message;
        if (result.IsSuccess && _reloaded is not null) await _reloaded();
    }

    public async Task ReloadCinemaAsync()
    {
        // Does nothing outside discovery layouts or when either the catalog or the provider is
        // absent.
        if (!UsesDiscoveryHome || _catalog is null || _provider is null) return;
        CinemaStatus = "Loading your home…";
        try
        {
            // All six queries start before any is awaited, so they run concurrently; a failure in
            // any of them reaches the catch below.
            Task<IReadOnlyList<MediaItem>> liveTask = _catalog.GetItemsAsync(_provider.Id, MediaKind.Live);
            Task<IReadOnlyList<MediaItem>> movieTask = _catalog.GetItemsAsync(_provider.Id, MediaKind.Movie);
            Task<IReadOnlyList<MediaItem>> seriesTask = _catalog.GetItemsAsync(_provider.Id, MediaKind.Series);
            Task<IReadOnlyList<Category>> liveCategoriesTask = _catalog.GetCategoriesAsync(_provider.Id, MediaKind.Live);
            Task<IReadOnlyList<Category>> movieCategoriesTask = _catalog.GetCategoriesAsync(_provider.Id, MediaKind.Movie);
            Task<IReadOnlyList<Category>> seriesCategoriesTask = _catalog.GetCategoriesAsync(_provider.Id, MediaKind.Series);
            await Task.WhenAll(liveTask, movieTask, seriesTask, liveCategoriesTask, movieCategoriesTask, seriesCategoriesTask);
            // Keyed by kind and category id, so a blocked category only excludes items of its own
            // kind.
            HashSet<(MediaKind Kind, string CategoryId)> blocked = [];
            AddBlocked(blocked, await liveCategoriesTask, _settings);
            AddBlocked(blocked, await movieCategoriesTask, _settings);
            AddBlocked(blocked, await seriesCategoriesTask, _settings);
            IEnumerable<MediaItem> movies = await movieTask;
            IEnumerable<MediaItem> series = await seriesTask;
            // Live, movie and series items are concatenated in that order, which sets the order
            // rows take items in and breaks ties in the hero ordering.
            _cinemaItems = [.. (await liveTask).Concat(movies).Concat(series)
                .Where(item => !blocked.Contains((item.Kind, item.CategoryId)))];
            // Skipped when no resolver was supplied or TMDB is not configured; _discoveryShelves
            // then keeps whatever it held before.
            if (_tmdb is not null && TmdbMetadataResolver.IsConfigured)
            {
                CinemaStatus = "Matching TMDB discovery lists to your SQLite catalog…";
                IReadOnlyList<TmdbDiscoveryShelf> tmdbShelves = await _tmdb.DiscoverCinemaAsync();
                await MatchDiscoveryShelvesAsync(tmdbShelves);
            }
            ApplyCinemaFilter();
            CinemaStatus = _cinemaItems.Count == 0
                ? "The SQLite catalog is empty. Use Reload to fetch this playlist, then Home will build its discovery rows."
                : $"{_cinemaItems.Count:N0} titles and channels ready.";
        }
        catch (Exception ex)
        {
            // Rows and hero are cleared, but _cinemaItems and _discoveryShelves are left as they
            // were at the point of failure.
            CinemaStatus = $"Cinema home could not read the catalog: {ex.Message}";
            CinemaRows = [];
            HeroItem = null;
        }
    }

    /// <summary>
    /// A category is blocked when it is hidden or locked. It is also blocked when parental control
    /// and adult hiding are both enabled and ParentalControl judges its name restricted.
    /// </summary>
    private static void AddBlocked(HashSet<(MediaKind Kind, string CategoryId)> blocked, IReadOnlyList<Category> categories, AppSettings settings)
    {
        foreach (Category category in categories.Where(category => category.IsHidden || category.IsLocked ||
            settings.ParentalControlEnabled && settings.HideAdultCategories && ParentalControl.IsRestrictedCategory(category.Name)))
            blocked.Add((category.Kind, category.Id));
    }

    private void ApplyCinemaFilter()
    {
        if (!UsesDiscoveryHome) return;
        // Pseudo-category ids pick a subset; null, __all and any other id fall through to the
        // whole pool.
        IEnumerable<MediaItem> selected = SelectedCinemaCategory?.Id switch
        {
            "__favorites" => _cinemaItems.Where(item => item.IsFavorite),
            "__recent" => _cinemaItems.Where(item => item.LastViewedAtUtc is not null),
            "__live" => _cinemaItems.Where(item => item.Kind == MediaKind.Live),
            "__movies" => _cinemaItems.Where(item => item.Kind == MediaKind.Movie),
            "__series" => _cinemaItems.Where(item => item.Kind == MediaKind.Series),
            _ => _cinemaItems
        };
        if (!string.IsNullOrWhiteSpace(CinemaQuery))
        {
            string query = CinemaQuery.Trim();
            // Matches the trimmed query against name or summary, case-insensitively in the current
            // culture; an item with no summary can only match by name.
            selected = selected.Where(item => item.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                (item.Summary?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false));
        }

        // Materialised once because the hero selection and every row enumerate it.
        MediaItem[] visible = selected.ToArray();
        // Non-live items come first, ranked by having a backdrop, then artwork, then rating and
        // then last viewed time, with missing values after present ones. A live item becomes hero
        // only when every visible item is live, and an empty set gives null.
        HeroItem = visible.Where(item => item.Kind != MediaKind.Live)
            .OrderByDescending(item => item.BackdropUri is not null)
            .ThenByDescending(item => item.ArtworkUri is not null)
            .ThenByDescending(item => item.Rating)
            .ThenByDescending(item => item.LastViewedAtUtc)
            .FirstOrDefault() ?? visible.FirstOrDefault();

        List<CinemaDiscoveryRow> rows = [];
        // Only the All view, or no selection, gets the multi-row layout; any other pseudo-category
        // gets a single row of its filtered results.
        if (SelectedCinemaCategory?.Id is null or "__all")
        {
            // Shelf items are limited to those that survive the current category and query, so a
            // search also narrows the TMDB shelves.
            HashSet<(MediaKind Kind, string Id)> visibleIds = visible.Select(item => (item.Kind, item.Id)).ToHashSet();
            foreach (MatchedDiscoveryShelf shelf in _discoveryShelves)
                Add(shelf.Title, shelf.Subtitle, shelf.Kind == MediaKind.Series ? "Series" : "Movies",
                    shelf.Items.Where(item => visibleIds.Contains((item.Kind, item.Id))));
            // Rows appear in the order they are added here, after the discovery shelves.
            Add("Continue watching", "Resume movies and episodes where you left them", string.Empty,
                visible.Where(item => item.Kind != MediaKind.Live && item.ResumeProgress > 0));
            Add("Recently viewed", "Recently opened across this playlist", string.Empty,
                visible.Where(item => item.LastViewedAtUtc is not null).OrderByDescending(item => item.LastViewedAtUtc));
            Add("My favorites", "Saved channels, movies and series", string.Empty,
                visible.Where(item => item.IsFavorite));
            Add("Live now", "Channels from your provider", "Live TV",
                visible.Where(item => item.Kind == MediaKind.Live));
            Add("Movies", "Explore the movie catalog", "Movies",
                visible.Where(item => item.Kind == MediaKind.Movie).OrderByDescending(item => item.ArtworkUri is not null));
            Add("Series", "Pick up a series or discover another", "Series",
                visible.Where(item => item.Kind == MediaKind.Series).OrderByDescending(item => item.ArtworkUri is not null));
        }
        else Add(SelectedCinemaCategory?.Name ?? "Results",
            string.IsNullOrWhiteSpace(CinemaQuery) ? "From this playlist" : $"Matches for “{CinemaQuery.Trim()}”",
            SectionFor(SelectedCinemaCategory?.Id), visible);
        CinemaRows = rows;

        // Takes at most 18 items in source order and drops a row with none, so an empty result
        // leaves CinemaRows empty and HasCinemaRows false.
        void Add(string title, string subtitle, string section, IEnumerable<MediaItem> source)
        {
            MediaItem[] items = source.Take(18).ToArray();
            if (items.Length > 0) rows.Add(new CinemaDiscoveryRow(title, subtitle, section, items, _navigateCommand));
        }
    }

    /// <summary>
    /// Gives the section label stored on a single-row result; favorites, recent and all get an
    /// empty string.
    /// </summary>
    private static string SectionFor(string? categoryId) => categoryId switch
    {
        "__live" => "Live TV",
        "__movies" => "Movies",
        "__series" => "Series",
        _ => string.Empty
    };


    /// <summary>
    /// Completes immediately when there is no item or no open callback was supplied.
    /// </summary>
    private Task OpenCinemaItemAsync(MediaItem? item) => item is null || _openItem is null
        ? Task.CompletedTask : _openItem(item);

    private Task PlayHeroAsync() => HeroItem is null || _playItem is null ? Task.CompletedTask : _playItem(HeroItem);

    private async Task MatchDiscoveryShelvesAsync(IReadOnlyList<TmdbDiscoveryShelf> shelves)
    {
        // Clearing here means a run with no shelves also drops shelves left from an earlier load.
        if (_catalog is null || _provider is null || shelves.Count == 0)
        {
            _discoveryShelves = [];
            return;
        }
        // Index from (kind, match key) to the distinct movie or series items whose names yield
        // that key. Keys shorter than three characters are left out.
        Dictionary<(MediaKind Kind, string Key), MediaItem[]> index = _cinemaItems
            .Where(item => item.Kind is MediaKind.Movie or MediaKind.Series)
            .SelectMany(item => TmdbTitle.MatchKeys(item.Name).Select(key => (key, item)))
            .Where(pair => pair.key.Length >= 3)
            .GroupBy(pair => (pair.item.Kind, pair.key))
            .ToDictionary(group => group.Key, group => group.Select(pair => pair.item).DistinctBy(item => item.Id).ToArray());
        Dictionary<(MediaKind Kind, string Id), MediaItem> replacements = [];
        List<MatchedDiscoveryShelf> matchedShelves = [];
        foreach (TmdbDiscoveryShelf shelf in shelves)
        {
            List<MediaItem> matched = [];
            HashSet<string> seen = new(StringComparer.Ordinal);
            foreach (TmdbDiscoveryTitle title in shelf.Titles)
            {
                // Keys come from both the TMDB title and its original title and are looked up only
                // under the shelf's kind, so a movie shelf cannot pick up a series.
                MediaItem[] candidates = TmdbTitle.MatchKeys(title.Title).Concat(TmdbTitle.MatchKeys(title.OriginalTitle)).Distinct(StringComparer.Ordinal)
                    .SelectMany(key => index.TryGetValue((shelf.Kind, key), out MediaItem[]? items) ? items : [])
                    .DistinctBy(item => item.Id).ToArray();
                if (candidates.Length == 0) continue;
                // The nearest year wins, with a missing year on either side counting as 100 apart,
                // and ties prefer items with artwork. With local years 2010 and 2014 and TMDB year
                // 2013, the distances are 3 and 1, so the 2014 item is chosen.
                MediaItem candidate = candidates.OrderBy(item => YearDistance(item.Year, title.Metadata.Year)).ThenByDescending(item => item.ArtworkUri is not null).First();
                // Within one shelf a local item appears once; it may still appear on other
                // shelves.
                if (!seen.Add(candidate.Id)) continue;
                MediaItem enriched = MergeMetadata(candidate, title.Metadata);
                // MergeMetadata builds a record with with, so this compares by value, and the
                // catalog is written only when some field changed.
                if (enriched != candidate)
                {
                    await _catalog.UpdateMetadataAsync(_provider.Id, enriched);
                    // Collected so the in-memory pool can be patched once after all shelves are
                    // processed.
                    replacements[(candidate.Kind, candidate.Id)] = enriched;
                }
                matched.Add(enriched);
            }
            if (matched.Count > 0) matchedShelves.Add(new MatchedDiscoveryShelf(shelf.Title, shelf.Subtitle, shelf.Kind, matched));
        }
        // Swaps the enriched copies into the pool, so hero selection and the built-in rows also
        // see the added artwork, rating and summary.
        if (replacements.Count > 0) _cinemaItems = _cinemaItems.Select(item =>
            replacements.GetValueOrDefault((item.Kind, item.Id), item)).ToArray();
        _discoveryShelves = matchedShelves;
    }

    private static int YearDistance(int? providerYear, int? tmdbYear) =>
        providerYear is not null && tmdbYear is not null ? Math.Abs(providerYear.Value - tmdbYear.Value) : 100;

    /// <summary>
    /// Fills only gaps: local values are kept, except that the summary is replaced by TMDB's
    /// overview when IsMissing judges it missing and an overview exists. Poster and backdrop
    /// strings that are not absolute URIs become null.
    /// </summary>
    private static MediaItem MergeMetadata(MediaItem item, TmdbMetadata metadata) => item with
    {
        Summary = TmdbMetadataResolver.IsMissing(item.Summary) ? metadata.Overview ?? item.Summary : item.Summary,
        Year = item.Year ?? metadata.Year,
        Rating = item.Rating ?? metadata.Rating,
        ArtworkUri = item.ArtworkUri ?? Absolute(metadata.PosterUrl),
        BackdropUri = item.BackdropUri ?? Absolute(metadata.BackdropUrl)
    };

    private static Uri? Absolute(string? value) => Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ? uri : null;

    private void OnReloadStateChanged(object? sender, EventArgs args)
    {
        // Notifications are posted to the UI dispatcher, so the handler works from any thread;
        // with no current application nothing is raised.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            Raise(nameof(IsReloading));
            Raise(nameof(CanReload));
            Raise(nameof(ReloadLabel));
            (ReloadCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        });
    }
}
