using Microsoft.Data.Sqlite;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using weldaRo.Infrastructure.Playback;
using weldaRo.Infrastructure.Storage;
using weldaRo.Stubs.CredentialVault;

namespace weldaRo.Tests.Infrastructure;

public sealed class SqliteStoreTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("weldaRo-store-").FullName;
    private readonly MemoryCredentialVault _vault = new();
    private readonly SqliteStore _store;
    private readonly Guid _provider = Guid.NewGuid();

    public SqliteStoreTests() => _store = new SqliteStore(_vault, Path.Combine(_directory, "weldaRo.db"));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task ProviderIsSavedWithCredentialsOneIsActiveAndDeleteRemovesBoth()
    {
        var first = new ProviderProfile(_provider, "Xtream home", ProviderKind.Xtream, new Uri("http://provider.example/"), UserAgent: "weldaRo", IsActive: true);
        var second = new ProviderProfile(Guid.NewGuid(), "M3U", ProviderKind.M3U, new Uri("http://provider.example/get.php"), IsActive: true);
        await _store.SaveAsync(first, new ProviderCredentials("alice", " secret "));
        await _store.SaveAsync(second, new ProviderCredentials());

        // Saving the second as active leaves it the only active provider.
        Assert.Equal(second.Id, (await _store.GetActiveAsync())!.Id);
        Assert.Equal([second.Id], (await _store.GetAllAsync()).Where(p => p.IsActive).Select(p => p.Id));
        await _store.SetActiveAsync(_provider);
        Assert.Equal(first with { IsActive = true }, await _store.GetActiveAsync());
        Assert.Single(await _store.GetAllAsync(), p => p.IsActive);

        // A store opened again on the same file reads the profile and its credentials back.
        var reopened = new SqliteStore(_vault, Path.Combine(_directory, "weldaRo.db"));
        Assert.Equal(new ProviderCredentials("alice", " secret "), await reopened.GetCredentialsAsync(_provider));

        await _store.DeleteAsync(_provider);
        Assert.Null(await _store.GetCredentialsAsync(_provider));
        Assert.Equal([second.Id], (await _store.GetAllAsync()).Select(p => p.Id));
    }

    [Fact]
    public async Task ReloadKeepsFavouritesResumePointsAndCategoryAccess()
    {
        Category[] categories = [new("2", "News", MediaKind.Live), new("1", "Sport", MediaKind.Live), new("3", "action", MediaKind.Live)];
        MediaItem[] items = [new("10", "One", MediaKind.Live, "1"), new("11", "Two", MediaKind.Live, "1"), new("20", "Film", MediaKind.Movie, "5")];
        await _store.ReplaceAsync(_provider, categories, items);
        await _store.SetFavoriteAsync(_provider, "11", true);
        await _store.SaveAsync(_provider, new ResumePoint("20", MediaKind.Movie, 0.4, TimeSpan.FromMinutes(30), DateTimeOffset.UtcNow));
        await _store.SetCategoryAccessAsync(_provider, "2", MediaKind.Live, hidden: true, locked: false);
        var viewed = DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_000);
        await _store.SetRecentlyViewedAsync(_provider, "10", MediaKind.Live, viewed);

        await _store.ReplaceAsync(_provider, categories, items);

        var live = await _store.GetItemsAsync(_provider, MediaKind.Live, "1");
        Assert.Equal(["10", "11"], live.Select(item => item.Id));
        Assert.True(live[1].IsFavorite);
        Assert.Equal(viewed, live[0].LastViewedAtUtc);
        Assert.Equal(0.4, (await _store.GetItemsAsync(_provider, MediaKind.Movie)).Single().ResumeProgress);
        Assert.True((await _store.GetCategoriesAsync(_provider, MediaKind.Live)).Single(c => c.Id == "2").IsHidden);
        Assert.Equal(["11"], (await _store.GetPreloadItemsAsync(_provider, MediaKind.Live, null, true, false, 80)).Select(item => item.Id));
        Assert.Equal(["10"], (await _store.GetPreloadItemsAsync(_provider, MediaKind.Live, null, false, true, 80)).Select(item => item.Id));

        // Clearing the cache drops the catalogue together with the user's own state.
        await _store.ClearAsync(_provider);
        Assert.Empty(await _store.GetItemsAsync(_provider, MediaKind.Live));
        Assert.Null(await _store.GetAsync(_provider, "20", MediaKind.Movie));
        await _store.ReplaceAsync(_provider, categories, items);
        Assert.DoesNotContain(await _store.GetItemsAsync(_provider, MediaKind.Live), item => item.IsFavorite);
    }

    [Fact]
    public async Task PlaylistOrderOptionsAndDismissalsAreStoredPerProvider()
    {
        var other = Guid.NewGuid();
        await _store.SaveAsync(new ProviderProfile(_provider, "A", ProviderKind.Xtream, new Uri("http://a.example/")), new ProviderCredentials());
        await _store.SaveAsync(new ProviderProfile(other, "B", ProviderKind.Stalker, new Uri("http://b.example/c/")), new ProviderCredentials());
        // A playlist gets its record when its order or options are first written.
        Assert.Empty(await _store.GetAllPlaylistsAsync());

        await _store.SetSortOrderAsync(other, 0);
        await _store.SetSortOrderAsync(_provider, 1);
        await _store.SetPlaylistOptionsAsync(other, isLocal: false, hideSmartCategories: true, sortOrder: 0, locked: true, portalId: "p-7");
        var records = await _store.GetAllPlaylistsAsync();
        Assert.Equal([other, _provider], records.Select(record => record.Id));
        Assert.Equal((false, true, true, "p-7", ProviderKind.Stalker), (records[0].IsLocal, records[0].HideSmartCategories, records[0].IsLocked, records[0].PortalId, records[0].Kind));
        Assert.Equal((true, false, 1, (string?)null), (records[1].IsLocal, records[1].IsLocked, records[1].SortOrder, records[1].PortalId));

        await _store.DismissPortalPlaylistAsync(other);
        await _store.DismissPortalPlaylistAsync(other);
        Assert.Equal([other], await _store.GetDismissedPortalPlaylistsAsync());
        await _store.DeleteAsync(other);
        Assert.Equal([_provider], (await _store.GetAllPlaylistsAsync()).Select(record => record.Id));
    }

    [Fact]
    public async Task CategoryOrderIsPerKindAlphabeticalByDefaultAndAccessResets()
    {
        await _store.ReplaceAsync(_provider,
            [new("1", "Sport", MediaKind.Live), new("2", "News", MediaKind.Live), new("3", "action", MediaKind.Live), new("1", "Drama", MediaKind.Movie)], []);
        async Task<string[]> Names(MediaKind kind) => (await _store.GetCategoriesAsync(_provider, kind)).Select(category => category.Name).ToArray();
        Assert.Equal(["action", "News", "Sport"], await Names(MediaKind.Live));

        // Categories the custom order does not name follow it alphabetically.
        await _store.SetCategoryOrderAsync(_provider, MediaKind.Live, ["1", "3"]);
        Assert.Equal(["Sport", "action", "News"], await Names(MediaKind.Live));
        await _store.ResetCategoryOrderAsync(_provider, MediaKind.Live);
        Assert.Equal(["action", "News", "Sport"], await Names(MediaKind.Live));

        // Access is kept per category id and kind: locking Live "1" leaves Movie "1" open.
        await _store.SetCategoryAccessAsync(_provider, "1", MediaKind.Live, hidden: false, locked: true);
        Assert.True((await _store.GetCategoriesAsync(_provider, MediaKind.Live)).Single(category => category.Id == "1").IsLocked);
        Assert.False((await _store.GetCategoriesAsync(_provider, MediaKind.Movie)).Single().IsLocked);
        await _store.ResetCategoryAccessAsync(_provider);
        Assert.DoesNotContain(await _store.GetCategoriesAsync(_provider, MediaKind.Live), category => category.IsLocked || category.IsHidden);
    }

    [Fact]
    public async Task CacheStatusCountsTheProvidersRowsAndItsLastReload()
    {
        Assert.True((await _store.GetCacheStatusAsync(_provider)).IsEmpty);
        var before = DateTimeOffset.UtcNow.AddSeconds(-1);
        await _store.ReplaceAsync(_provider, [new("1", "News", MediaKind.Live), new("2", "Films", MediaKind.Movie)],
            [new("1", "A", MediaKind.Live, "1"), new("2", "B", MediaKind.Live, "1"), new("3", "C", MediaKind.Movie, "2"), new("4", "D", MediaKind.Series, "9")]);
        await _store.ReplaceAsync(Guid.NewGuid(), [], [new("1", "Other provider", MediaKind.Live, "1")]);

        var status = await _store.GetCacheStatusAsync(_provider);
        Assert.Equal((2, 1, 1, 2), (status.LiveChannels, status.Movies, status.Series, status.Categories));
        Assert.True(status.DatabaseBytes > 0);
        Assert.InRange(status.LastRefreshUtc!.Value, before, DateTimeOffset.UtcNow);
        await _store.ClearAsync(_provider);
        var cleared = await _store.GetCacheStatusAsync(_provider);
        Assert.True(cleared.IsEmpty);
        Assert.Null(cleared.LastRefreshUtc);
    }

    [Fact]
    public async Task ResumePointsAndLastEpisodeAreKeptPerItemAndKind()
    {
        var point = new ResumePoint("7", MediaKind.Episode, 0.25, TimeSpan.FromSeconds(600), DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_000));
        await _store.SaveAsync(_provider, point);
        Assert.Equal(point, await _store.GetAsync(_provider, "7", MediaKind.Episode));
        Assert.Null(await _store.GetAsync(_provider, "7", MediaKind.Movie));
        await _store.ClearAsync(_provider, "7", MediaKind.Episode);
        Assert.Null(await _store.GetAsync(_provider, "7", MediaKind.Episode));

        Assert.Null(await _store.GetLastEpisodeAsync(_provider, "series-1"));
        await _store.SetLastEpisodeAsync(_provider, "series-1", "e1");
        await _store.SetLastEpisodeAsync(_provider, "series-1", "e2");
        Assert.Equal("e2", await _store.GetLastEpisodeAsync(_provider, "series-1"));
    }

    [Fact]
    public async Task LiveCacheOnAndOffGivesTheStoresRowsAndDropsStaleRowsOnInvalidation()
    {
        var cache = new LiveCatalogCache(_store, new LiveDebugService());
        await cache.ReplaceAsync(_provider, [new("1", "News", MediaKind.Live)], [new("1", "A", MediaKind.Live, "1"), new("2", "B", MediaKind.Live, "2")]);
        var direct = await cache.GetItemsAsync(_provider, MediaKind.Live, "1");
        cache.Configure(true, _provider);
        Assert.Equal(direct, await cache.GetItemsAsync(_provider, MediaKind.Live, "1"));
        Assert.Equal(await _store.GetCategoriesAsync(_provider, MediaKind.Live), await cache.GetCategoriesAsync(_provider, MediaKind.Live));

        // A favourite set through the cache patches the cached rows and reaches the store.
        await cache.SetFavoriteAsync(_provider, "1", true);
        Assert.True((await cache.GetItemsAsync(_provider, MediaKind.Live, "1")).Single().IsFavorite);
        Assert.True((await _store.GetItemsAsync(_provider, MediaKind.Live, "1")).Single().IsFavorite);

        // A write behind the cache's back stays unseen until the provider is invalidated.
        await _store.ReplaceAsync(_provider, [], [new("3", "C", MediaKind.Live, "1")]);
        Assert.Equal(["1"], (await cache.GetItemsAsync(_provider, MediaKind.Live, "1")).Select(item => item.Id));
        cache.Invalidate(_provider);
        Assert.Equal(["3"], (await cache.GetItemsAsync(_provider, MediaKind.Live, "1")).Select(item => item.Id));
        Assert.Equal(CatalogLoadState.Loaded, cache.LoadingStates[$"{_provider:D}:items:Live:1"]);

        // A replace through the cache invalidates it itself.
        await cache.ReplaceAsync(_provider, [], [new("4", "D", MediaKind.Live, "1")]);
        Assert.Equal(["4"], (await cache.GetItemsAsync(_provider, MediaKind.Live, "1")).Select(item => item.Id));
        cache.Configure(false);
        Assert.Equal(await _store.GetItemsAsync(_provider, MediaKind.Live), await cache.GetItemsAsync(_provider, MediaKind.Live));
    }
}
