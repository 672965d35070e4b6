/*
 * Keeps an in-memory copy of each provider's categories and item lists, keyed by provider and
 * media kind, in front of SqliteStore. Until Configure enables it, every read goes straight to
 * SQLite. When enabled, a read returns a fresh entry, or returns a stale entry and refreshes it in
 * the background, or on a miss joins a single shared load for that key. Writes always go to the
 * store first. Afterwards the provider's entries are either invalidated or the affected item
 * records are patched in place. A global counter and per-provider counters are captured when a
 * load starts, so a load that overlaps an invalidation never stores its result.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;

namespace weldaRo.Infrastructure.Storage;

/// <summary>Application-wide in-memory cache for the currently active IPTV catalog.</summary>
public sealed class LiveCatalogCache : ICatalogRepository, IResumeRepository, ILiveCatalogCache
{
    private readonly SqliteStore _store;
    private readonly ILiveDebugService _log;
    /// <summary>
    /// Category lists keyed by provider and kind. Each entry carries its load time and the version
    /// counters captured when its load began.
    /// </summary>
    private readonly ConcurrentDictionary<CategoryKey, CacheEntry<IReadOnlyList<Category>>> _categories = new();
    private readonly ConcurrentDictionary<ItemKey, CacheEntry<IReadOnlyList<MediaItem>>> _items = new();
    /// <summary>
    /// In-flight loads, one per key. Concurrent callers for the same key share the task inside the
    /// Lazy, and the entry is removed once that task finishes.
    /// </summary>
    private readonly ConcurrentDictionary<CategoryKey, Lazy<Task<IReadOnlyList<Category>>>> _categoryLoads = new();
    private readonly ConcurrentDictionary<ItemKey, Lazy<Task<IReadOnlyList<MediaItem>>>> _itemLoads = new();
    /// <summary>
    /// Preview rows keyed by "providerGuid:kind:purpose:category". Invalidation and updates find a
    /// provider's rows by prefix-matching its GUID in "D" format.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<MediaItem>> _warmPreviews = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-provider counter raised by each provider-scoped invalidation. A provider that has never
    /// been invalidated reads as 0.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, long> _providerVersions = new();
    private long _globalVersion;
    private Guid? _activeProviderId;
    /// <summary>
    /// Load states keyed by the LogKey strings of CategoryKey and ItemKey. Those keys begin with
    /// the provider GUID, so a provider's states can be removed by prefix.
    /// </summary>
    private readonly ConcurrentDictionary<string, CatalogLoadState> _states = new(StringComparer.Ordinal);
    /// <summary>
    /// Read on every call without a lock, so a Configure call on another thread is seen by the next
    /// read.
    /// </summary>
    private volatile bool _enabled;
    /// <summary>
    /// An entry stored exactly 15 minutes ago still counts as fresh; one second later it is served
    /// stale and refreshed.
    /// </summary>
    private static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(15);

    public LiveCatalogCache(SqliteStore store, ILiveDebugService log)
    {
        _store = store;
        _log = log;
    }

    public bool IsEnabled => _enabled;

    /// <summary>
    /// Copies the states into a new dictionary, so callers get a snapshot that later loads do not
    /// change.
    /// </summary>
    public IReadOnlyDictionary<string, CatalogLoadState> LoadingStates =>
        _states.ToDictionary(pair => pair.Key, pair => pair.Value);

    /// <summary>
    /// Disabling drops every cached entry. Enabling with a different provider drops only the
    /// previous provider's entries. Enabling with the same provider keeps everything cached.
    /// </summary>
    public void Configure(bool enabled, Guid? activeProviderId = null)
    {
        var previous = _activeProviderId;
        _activeProviderId = activeProviderId;
        _enabled = enabled;
        if (!enabled)
        {
            Invalidate();
            _log.Write(LiveDebugLevel.Trace, "PERFORMANCE", "LIVE_CACHE_DISABLED",
                "Live cache disabled; reads use SQLite directly.");
            return;
        }
        // Example: previous provider A and new provider B invalidate A only. Previous A with new
        // null also invalidates A. A previous value of null invalidates nothing.
        if (previous is { } oldProvider && oldProvider != activeProviderId)
        {
            Invalidate(oldProvider);
        }
        _log.Write(LiveDebugLevel.Trace, "PERFORMANCE", "LIVE_CACHE_ENABLED",
            "Live cache enabled" + (activeProviderId is null ? string.Empty :
                $" for {activeProviderId.Value:D}") + ".");
    }

    /// <summary>
    /// With no provider, the global version is raised and all four caches are cleared. Loads
    /// already running captured the old version, so they return data to their waiters but never
    /// store it.
    /// </summary>
    public void Invalidate(Guid? providerId = null)
    {
        if (providerId is null)
        {
            Interlocked.Increment(ref _globalVersion);
            _categories.Clear();
            _items.Clear();
            _warmPreviews.Clear();
            _states.Clear();
            return;
        }
        // The first invalidation of a provider moves its counter from the implicit 0 to 1, and the
        // next one moves it to 2.
        _providerVersions.AddOrUpdate(providerId.Value, 1, (_, version) => version + 1);
        foreach (var key in _categories.Keys.Where(key => key.ProviderId == providerId))
            _categories.TryRemove(key, out _);
        foreach (var key in _items.Keys.Where(key => key.ProviderId == providerId))
            _items.TryRemove(key, out _);
        // Preview keys begin with the provider GUID in "D" format, so a prefix match selects only
        // this provider's rows.
        foreach (var key in _warmPreviews.Keys.Where(key => key.StartsWith(providerId.Value.ToString("D"), StringComparison.Ordinal)))
            _warmPreviews.TryRemove(key, out _);
        foreach (var key in _states.Keys.Where(key => key.StartsWith(providerId.Value.ToString("D"), StringComparison.Ordinal)))
            _states.TryRemove(key, out _);
    }

    /// <summary>
    /// Does nothing while the cache is disabled. Otherwise it fills the category lists, then
    /// personal and first-category previews, then broader previews.
    /// </summary>
    public async Task PreloadAsync(Guid providerId, CancellationToken cancellationToken = default)
    {
        if (!IsEnabled) return;
        var timer = Stopwatch.StartNew();
        MediaKind[] kinds = [MediaKind.Live, MediaKind.Movie, MediaKind.Series];
        // Load each surface's categories in parallel. Preloading one kind at a time made
        // opening an empty category wait behind unrelated catalogue queries.
        var categoryTasks = kinds
            .Select(kind => GetCategoriesAsync(providerId, kind, cancellationToken))
            .ToArray();
        // Task.WhenAll keeps input order, so categorySets[index] holds the categories for
        // kinds[index].
        var categorySets = await Task.WhenAll(categoryTasks).ConfigureAwait(false);
        for (var index = 0; index < kinds.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var kind = kinds[index];
            // The first category that is not hidden. A kind with no visible categories gets only
            // the favorites and recent rows.
            var firstCategory = categorySets[index].FirstOrDefault(category => !category.IsHidden);
            if (firstCategory is not null)
                await WarmPreviewAsync(providerId, kind, firstCategory.Id, false, false, 80, "first", cancellationToken).ConfigureAwait(false);
            await WarmPreviewAsync(providerId, kind, null, true, false, 80, "favorites", cancellationToken).ConfigureAwait(false);
            await WarmPreviewAsync(providerId, kind, null, false, true, 80, "recent", cancellationToken).ConfigureAwait(false);
        }
        // Broaden warming in small chunks so the Live list remains responsive.
        for (var index = 0; index < kinds.Length; index++)
        {
            // Skips the category already warmed and takes at most the next eight. Example: with 12
            // visible categories, the 2nd through 9th are warmed at 30 rows each.
            foreach (var category in categorySets[index].Where(category => !category.IsHidden).Skip(1).Take(8))
            {
                // Yields before each query so other queued work on the caller's context can run
                // between background previews.
                await Task.Yield();
                cancellationToken.ThrowIfCancellationRequested();
                await WarmPreviewAsync(providerId, kinds[index], category.Id, false, false, 30, "background", cancellationToken).ConfigureAwait(false);
            }
        }
        _log.Write(LiveDebugLevel.Trace, "PERFORMANCE", "PRELOAD_COMPLETE",
            $"Live cache preloaded categories, personal rows and bounded previews in {timer.ElapsedMilliseconds}ms.",
            elapsed: timer.Elapsed);
    }

    /// <summary>
    /// Three paths: disabled reads SQLite directly, a cached entry is returned (refreshing it when
    /// stale), and a miss waits on the shared load.
    /// </summary>
    public async Task<IReadOnlyList<Category>> GetCategoriesAsync(Guid providerId, MediaKind kind, CancellationToken cancellationToken = default)
    {
        if (!IsEnabled)
        {
            return await _store.GetCategoriesAsync(providerId, kind, cancellationToken).ConfigureAwait(false);
        }
        var key = new CategoryKey(providerId, kind);
        if (_categories.TryGetValue(key, out var entry))
        {
            if (IsFresh(entry.StoredAtUtc))
            {
                State(key.LogKey, CatalogLoadState.Loaded);
                Hit(key.LogKey, entry.Value.Count);
                return entry.Value;
            }
            State(key.LogKey, CatalogLoadState.Stale);
            // The refresh task is not awaited. If a load for this key is already running, that
            // load is reused and no second query starts.
            StartCategoryLoad(key);
            _log.Write(LiveDebugLevel.Trace, "CACHE", "STALE", $"{key.LogKey}: returned stale categories and refreshing in background.");
            return entry.Value;
        }
        Miss(key.LogKey);
        // WaitAsync lets this caller stop waiting when cancelled. The shared load takes no token
        // and keeps running for other waiters.
        return await StartCategoryLoad(key).WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<MediaItem>> GetItemsAsync(Guid providerId, MediaKind kind,
        string? categoryId = null, CancellationToken cancellationToken = default)
    {
        if (!IsEnabled)
        {
            return await _store.GetItemsAsync(providerId, kind, categoryId, cancellationToken).ConfigureAwait(false);
        }
        var key = new ItemKey(providerId, kind, categoryId);
        if (_items.TryGetValue(key, out var entry))
        {
            if (IsFresh(entry.StoredAtUtc))
            {
                State(key.LogKey, CatalogLoadState.Loaded);
                Hit(key.LogKey, entry.Value.Count);
                return entry.Value;
            }
            State(key.LogKey, CatalogLoadState.Stale);
            StartItemLoad(key);
            _log.Write(LiveDebugLevel.Trace, "CACHE", "STALE", $"{key.LogKey}: returned stale items and refreshing in background.");
            return entry.Value;
        }
        // Only category requests can be sliced, and only when the provider-wide list for this kind
        // is already cached, whether fresh or stale.
        if (categoryId is not null && _items.TryGetValue(new ItemKey(providerId, kind, null), out var sourceEntry))
        {
            // A complete provider-wide catalogue already contains every category subset.
            // Slice it immediately instead of waiting for another SQLite category query.
            var slicedItems = sourceEntry.Value.Where(item => item.CategoryId == categoryId).ToArray();
            // Same rule as LoadItemsAsync: a slice of a source invalidated since it was read is
            // returned but never stored.
            if (VersionMatches(providerId, (sourceEntry.GlobalVersion, sourceEntry.ProviderVersion)))
                _items[key] = new CacheEntry<IReadOnlyList<MediaItem>>(
                    slicedItems, sourceEntry.StoredAtUtc, sourceEntry.GlobalVersion, sourceEntry.ProviderVersion);
            // Logged as a hit even though the slice was built here rather than read from a cached
            // entry.
            Hit(key.LogKey, slicedItems.Length);
            return slicedItems;
        }
        Miss(key.LogKey);
        return await StartItemLoad(key).WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The store call comes first, so if it throws the cache keeps its current entries.
    /// </summary>
    public async Task ReplaceAsync(Guid providerId, IReadOnlyList<Category> categories, IReadOnlyList<MediaItem> items, CancellationToken cancellationToken = default)
    {
        await _store.ReplaceAsync(providerId, categories, items, cancellationToken).ConfigureAwait(false);
        Invalidate(providerId);
    }

    public async Task SetCategoryAccessAsync(Guid providerId, string categoryId, MediaKind kind, bool hidden, bool locked, CancellationToken cancellationToken = default)
    {
        await _store.SetCategoryAccessAsync(providerId, categoryId, kind, hidden, locked, cancellationToken).ConfigureAwait(false);
        Invalidate(providerId);
    }

    public async Task ResetCategoryAccessAsync(Guid providerId, CancellationToken cancellationToken = default)
    {
        await _store.ResetCategoryAccessAsync(providerId, cancellationToken).ConfigureAwait(false);
        Invalidate(providerId);
    }

    public async Task SetFavoriteAsync(Guid providerId, string itemId, bool favorite, CancellationToken cancellationToken = default)
    {
        await _store.SetFavoriteAsync(providerId, itemId, favorite, cancellationToken).ConfigureAwait(false);
        // Patches the cached copies instead of invalidating them, so the lists stay in memory
        // after toggling a favorite.
        UpdateCachedItems(providerId, item => item.Id == itemId, item => item with { IsFavorite = favorite });
    }

    public async Task SetRecentlyViewedAsync(Guid providerId, string itemId, MediaKind kind, DateTimeOffset viewedAtUtc, CancellationToken cancellationToken = default)
    {
        await _store.SetRecentlyViewedAsync(providerId, itemId, kind, viewedAtUtc, cancellationToken).ConfigureAwait(false);
        // Matches on both id and kind, so an item with the same id under another kind is left as
        // it is.
        UpdateCachedItems(providerId, item => item.Id == itemId && item.Kind == kind,
            item => item with { LastViewedAtUtc = viewedAtUtc });
    }

    /// <inheritdoc />
    public async Task SetCategoryOrderAsync(
        Guid providerId,
        MediaKind kind,
        IReadOnlyList<string> orderedCategoryIds,
        CancellationToken cancellationToken = default)
    {
        await _store.SetCategoryOrderAsync(providerId, kind, orderedCategoryIds, cancellationToken).ConfigureAwait(false);
        // Dropping the provider's in-memory entries lets the next read reflect the persisted order.
        Invalidate(providerId);
    }

    /// <inheritdoc />
    public async Task ResetCategoryOrderAsync(
        Guid providerId,
        MediaKind kind,
        CancellationToken cancellationToken = default)
    {
        await _store.ResetCategoryOrderAsync(providerId, kind, cancellationToken).ConfigureAwait(false);
        Invalidate(providerId);
    }

    public async Task ClearAsync(Guid providerId, CancellationToken cancellationToken = default)
    {
        await _store.ClearAsync(providerId, cancellationToken).ConfigureAwait(false);
        Invalidate(providerId);
    }

    /// <inheritdoc />
    public Task<CatalogCacheStatus> GetCacheStatusAsync(
        Guid providerId,
        CancellationToken cancellationToken = default)
        => _store.GetCacheStatusAsync(providerId, cancellationToken);

    public async Task UpdateMetadataAsync(Guid providerId, MediaItem item, CancellationToken cancellationToken = default)
    {
        await _store.UpdateMetadataAsync(providerId, item, cancellationToken).ConfigureAwait(false);
        // Copies only the five metadata fields from the given item. The other fields of each
        // cached record stay as they were.
        UpdateCachedItems(providerId, candidate => candidate.Id == item.Id && candidate.Kind == item.Kind,
            candidate => candidate with
            {
                ArtworkUri = item.ArtworkUri,
                BackdropUri = item.BackdropUri,
                Summary = item.Summary,
                Year = item.Year,
                Rating = item.Rating
            });
    }

    public Task<ResumePoint?> GetAsync(Guid providerId, string itemId, MediaKind kind, CancellationToken cancellationToken = default)
        => _store.GetAsync(providerId, itemId, kind, cancellationToken);

    public async Task SaveAsync(Guid providerId, ResumePoint point, CancellationToken cancellationToken = default)
    {
        await _store.SaveAsync(providerId, point, cancellationToken).ConfigureAwait(false);
        // Progress is clamped into the cached record: 1.2 becomes 1 and -0.1 becomes 0. The store
        // receives the point unclamped.
        UpdateCachedItems(providerId, item => item.Id == point.ItemId && item.Kind == point.Kind,
            item => item with { ResumeProgress = Math.Clamp(point.Progress, 0d, 1d) });
    }

    public async Task ClearAsync(Guid providerId, string itemId, MediaKind kind, CancellationToken cancellationToken = default)
    {
        await _store.ClearAsync(providerId, itemId, kind, cancellationToken).ConfigureAwait(false);
        // Clearing a resume point resets the cached progress to 0 so lists stop showing partial
        // progress.
        UpdateCachedItems(providerId, item => item.Id == itemId && item.Kind == kind, item => item with { ResumeProgress = 0 });
    }

    /// <summary>
    /// Last-episode data is not cached and always comes from the store.
    /// </summary>
    public Task<string?> GetLastEpisodeAsync(Guid providerId, string seriesId, CancellationToken cancellationToken = default)
        => _store.GetLastEpisodeAsync(providerId, seriesId, cancellationToken);

    public Task SetLastEpisodeAsync(Guid providerId, string seriesId, string episodeId, CancellationToken cancellationToken = default)
        => _store.SetLastEpisodeAsync(providerId, seriesId, episodeId, cancellationToken);

    private Task<IReadOnlyList<Category>> StartCategoryLoad(CategoryKey key)
    {
        // GetOrAdd may build more than one Lazy under contention, but only the stored one is ever
        // read. ExecutionAndPublication then runs LoadCategoriesAsync at most once for it.
        var lazy = _categoryLoads.GetOrAdd(key, (cacheKey, owner) => new Lazy<Task<IReadOnlyList<Category>>>(
            () => owner.LoadCategoriesAsync(cacheKey), LazyThreadSafetyMode.ExecutionAndPublication), this);
        var task = lazy.Value;
        // Fire-and-forget cleanup that removes the in-flight entry once the task completes,
        // whether it succeeds or fails.
        _ = RemoveCategoryLoadAsync(key, lazy, task);
        return task;
    }

    private async Task<IReadOnlyList<Category>> LoadCategoriesAsync(CategoryKey key)
    {
        State(key.LogKey, CatalogLoadState.Loading);
        // The versions are captured before querying, so an invalidation during the query is
        // detected afterwards.
        var version = CaptureVersion(key.ProviderId);
        var timer = Stopwatch.StartNew();
        try
        {
            var value = (await _store.GetCategoriesAsync(key.ProviderId, key.Kind).ConfigureAwait(false)).ToArray();
            // If an invalidation happened meanwhile, the result is still returned to waiters but
            // not cached, so the next read queries again.
            if (VersionMatches(key.ProviderId, version))
                _categories[key] = new CacheEntry<IReadOnlyList<Category>>(value, DateTimeOffset.UtcNow, version.GlobalVersion, version.ProviderVersion);
            State(key.LogKey, CatalogLoadState.Loaded);
            DatabaseLoaded(key.LogKey, value.Length, timer);
            return value;
        }
        catch
        {
            // No entry is stored on failure, so the next read misses and starts a new load.
            State(key.LogKey, CatalogLoadState.Failed);
            throw;
        }
    }

    private Task<IReadOnlyList<MediaItem>> StartItemLoad(ItemKey key)
    {
        var lazy = _itemLoads.GetOrAdd(key, (cacheKey, owner) => new Lazy<Task<IReadOnlyList<MediaItem>>>(
            () => owner.LoadItemsAsync(cacheKey), LazyThreadSafetyMode.ExecutionAndPublication), this);
        var task = lazy.Value;
        _ = RemoveItemLoadAsync(key, lazy, task);
        return task;
    }

    private async Task<IReadOnlyList<MediaItem>> LoadItemsAsync(ItemKey key)
    {
        State(key.LogKey, CatalogLoadState.Loading);
        var version = CaptureVersion(key.ProviderId);
        var timer = Stopwatch.StartNew();
        try
        {
            var value = (await _store.GetItemsAsync(key.ProviderId, key.Kind, key.CategoryId).ConfigureAwait(false)).ToArray();
            if (VersionMatches(key.ProviderId, version))
                _items[key] = new CacheEntry<IReadOnlyList<MediaItem>>(value, DateTimeOffset.UtcNow, version.GlobalVersion, version.ProviderVersion);
            State(key.LogKey, CatalogLoadState.Loaded);
            DatabaseLoaded(key.LogKey, value.Length, timer);
            return value;
        }
        catch
        {
            State(key.LogKey, CatalogLoadState.Failed);
            throw;
        }
    }

    private async Task RemoveCategoryLoadAsync(CategoryKey key, Lazy<Task<IReadOnlyList<Category>>> lazy, Task task)
    {
        // Exceptions are ignored here because callers of the load observe them. This method only
        // needs to know the task has finished.
        try { await task.ConfigureAwait(false); } catch { }
        // Removes the pair only if the stored value is still this Lazy, so a newer load for the
        // same key is never dropped.
        _categoryLoads.TryRemove(new KeyValuePair<CategoryKey, Lazy<Task<IReadOnlyList<Category>>>>(key, lazy));
    }

    private async Task RemoveItemLoadAsync(ItemKey key, Lazy<Task<IReadOnlyList<MediaItem>>> lazy, Task task)
    {
        try { await task.ConfigureAwait(false); } catch { }
        _itemLoads.TryRemove(new KeyValuePair<ItemKey, Lazy<Task<IReadOnlyList<MediaItem>>>>(key, lazy));
    }

    private async Task WarmPreviewAsync(Guid providerId, MediaKind kind, string? categoryId,
        bool favoritesOnly, bool recentOnly, int limit, string purpose, CancellationToken cancellationToken)
    {
        // Example key: "providerGuid:Live:first:42". A request without a category uses "all" in
        // place of the category id.
        var key = $"{providerId:D}:{kind}:{purpose}:{categoryId ?? "all"}";
        var items = await _store.GetPreloadItemsAsync(providerId, kind, categoryId, favoritesOnly, recentOnly, limit,
            cancellationToken).ConfigureAwait(false);
        // Replaces any earlier preview under the same key. Previews have no timestamp or version
        // and are dropped only by invalidation.
        _warmPreviews[key] = items.ToArray();
    }

    private void UpdateCachedItems(Guid providerId, Func<MediaItem, bool> matches, Func<MediaItem, MediaItem> update)
    {
        // ToArray takes a snapshot so entries can be replaced while the loop runs. An entry is
        // only rewritten when at least one item matched, and only while it is still the one in the
        // snapshot, so an entry invalidated or reloaded meanwhile is not brought back. It keeps its
        // timestamp, so a stale list still refreshes from the database.
        foreach (var pair in _items.Where(pair => pair.Key.ProviderId == providerId).ToArray())
        {
            var changed = false;
            var values = pair.Value.Value.Select(item =>
            {
                if (!matches(item)) return item;
                changed = true;
                return update(item);
            }).ToArray();
            if (changed)
                _items.TryUpdate(pair.Key, pair.Value with { Value = values }, pair.Value);
        }

        // Unlike item lists, every preview of the provider is rewritten even when nothing matched.
        // TryUpdate skips a row whose array was replaced meanwhile.
        foreach (var pair in _warmPreviews.Where(pair => pair.Key.StartsWith(providerId.ToString("D"), StringComparison.Ordinal)).ToArray())
            _warmPreviews.TryUpdate(pair.Key, pair.Value.Select(item => matches(item) ? update(item) : item).ToArray(), pair.Value);
    }

    /// <summary>
    /// Reads the global counter with Volatile.Read so a concurrent Interlocked.Increment is seen.
    /// </summary>
    private (long GlobalVersion, long ProviderVersion) CaptureVersion(Guid providerId)
        => (Volatile.Read(ref _globalVersion), _providerVersions.GetValueOrDefault(providerId));

    /// <summary>
    /// True only when neither a full nor a provider-scoped invalidation happened since the versions
    /// were captured.
    /// </summary>
    private bool VersionMatches(Guid providerId, (long GlobalVersion, long ProviderVersion) version)
        => Volatile.Read(ref _globalVersion) == version.GlobalVersion
            && _providerVersions.GetValueOrDefault(providerId) == version.ProviderVersion;
    /// <summary>
    /// Freshness uses only the load time. Patches from UpdateCachedItems do not extend it.
    /// </summary>
    private static bool IsFresh(DateTimeOffset storedAtUtc) => DateTimeOffset.UtcNow - storedAtUtc <= FreshFor;

    /// <summary>
    /// Last write wins. Concurrent loads and reads for one key can overwrite each other's state.
    /// </summary>
    private void State(string key, CatalogLoadState state) => _states[key] = state;

    private void Hit(string key, int count)
        => _log.Write(LiveDebugLevel.Trace, "CACHE", "HIT", $"{key}: {count:N0} rows from memory.");

    private void Miss(string key)
    {
        // A miss resets the state to NotLoaded. The load it then starts moves it on to Loading.
        State(key, CatalogLoadState.NotLoaded);
        _log.Write(LiveDebugLevel.Trace, "CACHE", "MISS", $"{key}: querying SQLite.");
    }

    private void DatabaseLoaded(string key, int count, Stopwatch timer)
        => _log.Write(LiveDebugLevel.Trace, "DATABASE", "LOAD",
            $"{key}: loaded {count:N0} rows in {timer.ElapsedMilliseconds}ms.", elapsed: timer.Elapsed);

    /// <summary>
    /// Value equality of the record struct lets equal provider and kind pairs find the same
    /// dictionary entry.
    /// </summary>
    private readonly record struct CategoryKey(Guid ProviderId, MediaKind Kind)
    {
        public string LogKey => $"{ProviderId:D}:categories:{Kind}";
    }

    /// <summary>
    /// A null CategoryId stands for the provider-wide list for that kind, which GetItemsAsync can
    /// slice for category requests.
    /// </summary>
    private readonly record struct ItemKey(Guid ProviderId, MediaKind Kind, string? CategoryId)
    {
        public string LogKey => $"{ProviderId:D}:items:{Kind}:{CategoryId ?? "all"}";
    }

    /// <summary>
    /// Being a record, an entry can be copied with "with" in UpdateCachedItems. TryUpdate compares
    /// entries by record equality, where the list is compared by reference.
    /// </summary>
    private sealed record CacheEntry<T>(T Value, DateTimeOffset StoredAtUtc, long GlobalVersion, long ProviderVersion);
}
