using Microsoft.Data.Sqlite;
using weldaRo.Core.Domain;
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
}
