/*
 * Tests MediaDownloadService against the provider fixture: DownloadsParallel limits how many
 * downloads run, and refusals are reported through LastRefusal. It also covers cancelling,
 * completing, listing and deleting files, following a redirect, and skipping metered connections.
 * CreateAsync saves the settings to a JSON file before building the service and subscribes to
 * Changed, so every item update lands in _changes. Downloads run in the background, so tests poll
 * that queue with Until. The service's HttpClient does not follow redirects itself, so the
 * redirect test passes only if the service handles the redirect.
 */
using System.Collections.Concurrent;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using weldaRo.Core.Playback;
using weldaRo.Infrastructure.Downloads;
using weldaRo.Infrastructure.Playback;
using weldaRo.Infrastructure.Settings;

namespace weldaRo.Tests.Playback;

[Collection(ProviderServerCollection.Name)]
public sealed class DownloadTests(ProviderServerFixture server) : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("weldaRo-downloads-").FullName;
    /// <summary>
    /// A concurrent queue, because Changed may be raised away from the test thread while the test
    /// reads the queue.
    /// </summary>
    private readonly ConcurrentQueue<DownloadItem> _changes = new();

    [Fact]
    public async Task DownloadsQueueCancelCompleteListAndDelete()
    {
        // One slot, so a second download has to wait for the first.
        var downloads = await CreateAsync(new AppSettings(DownloadsParallel: 1), new NetworkCost());
        // A live channel never ends, so it holds the one slot until it is cancelled.
        var endless = new MediaItem("101", "World News", MediaKind.Movie, "1", ContainerExtension: "ts");
        var movie = new MediaItem("5001", "The Long Road (2019)", MediaKind.Movie, "10", ContainerExtension: "mp4");
        // The live item takes the only slot, so the movie starts Queued, and starting the live
        // item again returns null with a refusal.
        Assert.NotNull(await downloads.StartAsync(endless, new Uri(server.BaseUri, "live/demo/secret/101.ts")));
        var queued = await downloads.StartAsync(movie, new Uri(server.BaseUri, "movie/demo/secret/5001.mp4"));
        Assert.Equal(DownloadState.Queued, queued?.State);
        Assert.Null(await downloads.StartAsync(endless, new Uri(server.BaseUri, "live/demo/secret/101.ts")));
        Assert.Equal("World News is already downloading.", downloads.LastRefusal);
        // Wait until live bytes have arrived. The movie must still be queued, which shows the slot
        // is held.
        await Until(() => _changes.Any(change => change.ItemId == "101" && change.DownloadedBytes > 0));
        Assert.Equal(DownloadState.Queued, downloads.Active.Single(item => item.ItemId == "5001").State);

        // Downloads are cancelled by the file name DownloadKey gives the item.
        downloads.Cancel(DownloadKey.FileNameFor(endless));
        // Cancelling frees the slot, and the movie then completes. Only the movie file is listed,
        // its bytes match what the server sends, and nothing is active.
        await Until(() => _changes.Any(change => change.ItemId == "5001" && change.State == DownloadState.Completed));
        Assert.Contains(_changes, change => change.ItemId == "101" && change.State == DownloadState.Cancelled);
        var file = Assert.Single(await downloads.ListAsync());
        Assert.Equal(DownloadKey.FileNameFor(movie), file.Key);
        Assert.Equal(await server.CreateClient().GetByteArrayAsync("movie/demo/secret/5001.mp4"), await File.ReadAllBytesAsync(file.Path));
        Assert.Empty(downloads.Active);

        // A finished file blocks a new start with its own message until DeleteAsync removes it.
        Assert.Null(await downloads.StartAsync(movie, new Uri(server.BaseUri, "movie/demo/secret/5001.mp4")));
        Assert.Equal("The Long Road (2019) is already downloaded.", downloads.LastRefusal);
        Assert.True(await downloads.DeleteAsync(file.Key));
        Assert.False(await downloads.IsDownloadedAsync(file.Key));
        Assert.Empty(await downloads.ListAsync());
    }

    [Fact]
    public async Task DownloadFollowsTheProvidersRedirect()
    {
        var downloads = await CreateAsync(new AppSettings(), new NetworkCost());
        var movie = new MediaItem("5003", "Night Shift", MediaKind.Movie, "10", ContainerExtension: "mp4");
        await downloads.StartAsync(movie, new Uri(server.BaseUri, "redirect/movie/demo/secret/5003.mp4"));
        // Waiting for Failed as well stops a failed download from spending the whole ten seconds
        // before the byte check.
        await Until(() => _changes.Any(change => change.State is DownloadState.Completed or DownloadState.Failed));
        Assert.Equal(await server.CreateClient().GetByteArrayAsync("movie/demo/secret/5003.mp4"), await File.ReadAllBytesAsync(Assert.Single(await downloads.ListAsync()).Path));
    }

    [Fact]
    public async Task MeteredConnectionsAreSkippedWhenAsked()
    {
        // The stream address sits on the MediaItem and StartAsync gets null, so the refusal comes
        // before any address is used.
        var movie = new MediaItem("5003", "Night Shift", MediaKind.Movie, "10", new Uri(server.BaseUri, "movie/demo/secret/5003.mp4"));
        var skipping = await CreateAsync(new AppSettings(DownloadsSkipMetered: true), new MeteredNetwork());
        Assert.Null(await skipping.StartAsync(movie, null));
        Assert.Contains("metered", skipping.LastRefusal);
        // No Changed event at all, so a refused download never enters the list.
        Assert.Empty(_changes);
    }

    private async Task<MediaDownloadService> CreateAsync(AppSettings settings, INetworkCost cost)
    {
        var settingsStore = new JsonSettingsStore(Path.Combine(_folder, "settings.json"));
        await settingsStore.SaveAsync(settings);
        // Downloads are written under a Downloads folder inside the test folder, which Dispose
        // removes.
        var downloads = new MediaDownloadService(new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }), settingsStore, new LiveDebugService(),
            cost, Path.Combine(_folder, "Downloads"));
        downloads.Changed += (_, item) => _changes.Enqueue(item);
        return downloads;
    }

    private static async Task Until(Func<bool> condition)
    {
        // Checks every 20 ms and fails once 10,000 ms have passed, which is after 500 waits.
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < 10_000, "The download did not get there in time.");
            await Task.Delay(20);
        }
    }

    /// <summary>A connection billed by the byte, which NetworkCost only reports on Windows.</summary>
    private sealed class MeteredNetwork : INetworkCost
    {
        public bool IsMetered => true;
    }

    /// <summary>
    /// Deletes the settings file and all downloaded files with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);
}
