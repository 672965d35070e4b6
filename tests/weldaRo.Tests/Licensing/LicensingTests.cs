/*
 * Tests the licensing side against the shared provider server fixture. It covers device identity
 * kept in a JSON file, the licence client's check, activation and ping calls, and the playlist
 * sync between the local SQLite store and the portal. Each test has its own temp folder, removed
 * in Dispose, and NewDevice gives every portal call a fresh address. The playlist tests run their
 * calls in order: CheckAsync supplies the device code and the portal playlist list that
 * PushLocalPlaylistsAsync and SyncAsync then take as input.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using weldaRo.Core.Domain;
using weldaRo.Infrastructure.Licensing;
using weldaRo.Infrastructure.Storage;
using weldaRo.Stubs.CredentialVault;

namespace weldaRo.Tests.Licensing;

/// <summary>
/// Every class in this xUnit collection shares one ProviderServerFixture, and xUnit does not run
/// tests of the same collection in parallel.
/// </summary>
[Collection(ProviderServerCollection.Name)]
public sealed class LicensingTests(ProviderServerFixture server) : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance per test, so every test gets a fresh folder under the
    /// system temp directory.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("weldaRo-licensing-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep weldaRo.db open, and the recursive delete below would
        // then fail on the locked file.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    // The portal pairs devices by address, so each test is a device of its own.
    private static DeviceIdentity NewDevice()
    {
        // The address is "02" followed by the first five bytes of a random GUID in lowercase hex,
        // for example bytes 3f a1 07 c2 9e give "02:3f:a1:07:c2:9e".
        var bytes = Guid.NewGuid().ToByteArray();
        return new DeviceIdentity(Guid.NewGuid().ToString("N"), "ABC234", "derived", [$"02:{bytes[0]:x2}:{bytes[1]:x2}:{bytes[2]:x2}:{bytes[3]:x2}:{bytes[4]:x2}"]);
    }

    /// <summary>
    /// Every call opens the same weldaRo.db in the test folder, so several stores in one test see
    /// one database.
    /// </summary>
    private SqliteStore NewStore() => new(new MemoryCredentialVault(), Path.Combine(_folder, "weldaRo.db"));

    [Fact]
    public async Task DeviceIdentityPersistsAndTheServerCodeReplacesTheDerivedOneUntilReset()
    {
        // Two services on one path must return the same identity, which shows the second reads the
        // file rather than making a new one.
        var path = Path.Combine(_folder, "device.json");
        var first = await new DeviceIdentityService(path).GetOrCreateAsync();
        var service = new DeviceIdentityService(path);
        var again = await service.GetOrCreateAsync();
        Assert.Equal((first.InstallationId, first.DisplayCode, first.DisplayId), (again.InstallationId, again.DisplayCode, again.DisplayId));
        // DisplayId must be six colon-separated lowercase hex pairs, and the derived code exactly
        // six characters.
        Assert.Matches("^[0-9a-f]{2}(:[0-9a-f]{2}){5}$", first.DisplayId);
        Assert.Equal(6, first.DisplayCode.Length);

        // A fresh service reading the file must see the stored server code, so the store writes it
        // to disk at once.
        await service.StoreServerDeviceCodeAsync("SRV042");
        Assert.Equal("SRV042", (await new DeviceIdentityService(path).GetOrCreateAsync()).DisplayCode);

        // After the reset, the code is the first derived one again, so the derived value survives
        // the server code being stored.
        await service.ResetToDerivedDeviceCodeAsync();
        Assert.Equal(first.DisplayCode, (await new DeviceIdentityService(path).GetOrCreateAsync()).DisplayCode);
    }

    [Fact]
    public async Task PortalCheckGrantsNoPlaybackAndActivationIsRefusedWithTheMessage()
    {
        var client = new LicenseClient(server.CreateClient());
        var identity = NewDevice();
        // A new device is authenticated and given a device code, but has no playback right at the
        // current time.
        var state = await client.CheckAsync(identity, "1.0.0", "x64");
        Assert.True(state.Authenticated);
        Assert.False(string.IsNullOrEmpty(state.DeviceCode));
        Assert.False(state.AllowsPlayback(DateTimeOffset.UtcNow));

        // The key is padded with spaces, and the refusal message must still quote it.
        var activation = await client.ActivateAsync(identity, " KEY-1234 ", "1.0.0", "x64");
        Assert.False(activation.IsSuccess);
        Assert.Contains("KEY-1234", activation.Message);
    }

    [Fact]
    public async Task PingIsOnlineAgainstThePortalAndOfflineWhenNothingListens()
    {
        Assert.Equal(PortalHealth.Online, await new LicenseClient(server.CreateClient()).PingAsync());

        // Port 0 makes the system pick a free port; stopping the listener leaves that port with
        // nothing listening, so the connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var closed = new HttpClient { BaseAddress = new Uri($"http://{IPAddress.Loopback}:{port}/") };
        var offline = new LicenseClient(closed);
        // PingAsync turns the failed connection into Offline, while CheckAsync lets the
        // HttpRequestException through.
        Assert.Equal(PortalHealth.Offline, await offline.PingAsync());
        // The check has no answer to give, so callers keep their state and show the licence offline.
        await Assert.ThrowsAsync<HttpRequestException>(() => offline.CheckAsync(
            NewDevice(), "1.0.0", "x64"));
    }

    [Fact]
    public async Task LocalLoginIsPushedOnceAndComesBackFromThePortalAsTheSamePlaylist()
    {
        var store = NewStore();
        var sync = new PortalPlaylistSync(store, store);
        var client = new LicenseClient(server.CreateClient());
        var login = new ProviderProfile(Guid.NewGuid(), "Typed here", ProviderKind.Xtream, new Uri("http://provider.example/"));
        // This Xtream login has credentials and a web address, so it is the one playlist to push.
        await store.SaveAsync(login, new ProviderCredentials("bob", "pw"));
        // A playlist read from a file on this PC is never pushed.
        await store.SaveAsync(new ProviderProfile(Guid.NewGuid(), "On this PC", ProviderKind.M3U, new Uri(Path.Combine(_folder, "list.m3u"))), new ProviderCredentials());
        var device = NewDevice();
        var state = await client.CheckAsync(device, "1.0.0", "x64");
        // Later calls use the code the portal handed out in place of the derived one.
        var identity = device with { DisplayCode = state.DeviceCode! };

        // One push, for the login only. GetAllPlaylistsAsync then holds a single record that keeps
        // the login's Id and is no longer local.
        Assert.Equal(1, await sync.PushLocalPlaylistsAsync(client, identity, state));
        var pushed = Assert.Single(await store.GetAllPlaylistsAsync());
        Assert.Equal(login.Id, pushed.Id);
        Assert.False(pushed.IsLocal);

        // The next check must list exactly that playlist under its PortalId. Pushing again and
        // syncing it back both add nothing, and both profiles are still in the store.
        var after = await client.CheckAsync(identity, "1.0.0", "x64");
        Assert.Equal(pushed.PortalId, Assert.Single(after.Playlists!).Id);
        Assert.Equal(0, await sync.PushLocalPlaylistsAsync(client, identity, after));
        Assert.Equal(0, await sync.SyncAsync(after));
        Assert.Equal(2, (await store.GetAllAsync()).Count);
    }

    [Fact]
    public async Task SyncStoresPortalPlaylistsWithKindCredentialsAndLockAndSkipsDismissedOnes()
    {
        var store = NewStore();
        var sync = new PortalPlaylistSync(store, store);
        // The state is built by hand with no portal call, giving one playlist for each kind string
        // the sync understands.
        var state = new LicenseState(LicenseStatus.Unknown, DateTimeOffset.UtcNow, null, null, Playlists:
        [
            new PortalPlaylist("p1", "Home", "http://provider.example/", "xtream", User: "alice", Pass: "secret", IsLocked: true),
            new PortalPlaylist("p2", "Box", "http://portal.example/c/", "stalker", Mac: "00:1a:79:00:00:01", DeviceId: "D1", DeviceId2: "D2", SerialNumber: "SN1"),
            new PortalPlaylist("p3", "List", "http://provider.example/get.php", "m3u"),
        ]);

        // All three playlists are new, so the sync counts 3.
        Assert.Equal(3, await sync.SyncAsync(state));
        var records = (await store.GetAllPlaylistsAsync()).ToDictionary(record => record.PortalId!);
        // The kind strings "xtream", "stalker" and "m3u" map to the matching ProviderKind values.
        Assert.Equal([ProviderKind.Xtream, ProviderKind.Stalker, ProviderKind.M3U], new[] { "p1", "p2", "p3" }.Select(id => records[id].Kind));
        Assert.True(records["p1"].IsLocked);
        Assert.False(records["p2"].IsLocked || records["p2"].IsLocal);
        // Xtream user and password, and the Stalker MAC, serial and device ids, are each stored as
        // that record's ProviderCredentials.
        Assert.Equal(new ProviderCredentials("alice", "secret"), await store.GetCredentialsAsync(records["p1"].Id));
        Assert.Equal(new ProviderCredentials(PortalMac: "00:1a:79:00:00:01", SerialNumber: "SN1", DeviceId: "D1", DeviceId2: "D2"), await store.GetCredentialsAsync(records["p2"].Id));

        // The landing page dismisses a portal playlist and deletes it; the next sync must not
        // bring it back, and the unchanged ones count as nothing new.
        await store.DismissPortalPlaylistAsync(records["p3"].Id);
        await store.DeleteAsync(records["p3"].Id);
        // The same state synced again gives 0: the two unchanged playlists are not counted and p3
        // stays away.
        Assert.Equal(0, await sync.SyncAsync(state));
        Assert.DoesNotContain(await store.GetAllPlaylistsAsync(), record => record.PortalId == "p3");
    }
}
