using System.Net;
using System.Net.Sockets;
using weldaRo.Core.Domain;
using weldaRo.Infrastructure.Licensing;

namespace weldaRo.Tests.Licensing;

[Collection(ProviderServerCollection.Name)]
public sealed class LicensingTests(ProviderServerFixture server) : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("weldaRo-licensing-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task DeviceIdentityPersistsAndTheServerCodeReplacesTheDerivedOneUntilReset()
    {
        var path = Path.Combine(_folder, "device.json");
        var first = await new DeviceIdentityService(path).GetOrCreateAsync();
        var service = new DeviceIdentityService(path);
        var again = await service.GetOrCreateAsync();
        Assert.Equal((first.InstallationId, first.DisplayCode, first.DisplayId), (again.InstallationId, again.DisplayCode, again.DisplayId));
        Assert.Matches("^[0-9a-f]{2}(:[0-9a-f]{2}){5}$", first.DisplayId);
        Assert.Equal(6, first.DisplayCode.Length);

        await service.StoreServerDeviceCodeAsync("SRV042");
        Assert.Equal("SRV042", (await new DeviceIdentityService(path).GetOrCreateAsync()).DisplayCode);

        await service.ResetToDerivedDeviceCodeAsync();
        Assert.Equal(first.DisplayCode, (await new DeviceIdentityService(path).GetOrCreateAsync()).DisplayCode);
    }

    [Fact]
    public async Task PortalCheckGrantsNoPlaybackAndActivationIsRefusedWithTheMessage()
    {
        var client = new LicenseClient(server.CreateClient());
        var identity = await new DeviceIdentityService(Path.Combine(_folder, "device.json")).GetOrCreateAsync();

        var state = await client.CheckAsync(identity, "1.0.0", "x64");
        Assert.True(state.Authenticated);
        Assert.False(string.IsNullOrEmpty(state.DeviceCode));
        Assert.False(state.AllowsPlayback(DateTimeOffset.UtcNow));

        var activation = await client.ActivateAsync(identity, " KEY-1234 ", "1.0.0", "x64");
        Assert.False(activation.IsSuccess);
        Assert.Contains("KEY-1234", activation.Message);
    }

    [Fact]
    public async Task PingIsOnlineAgainstThePortalAndOfflineWhenNothingListens()
    {
        Assert.Equal(PortalHealth.Online, await new LicenseClient(server.CreateClient()).PingAsync());

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var closed = new HttpClient { BaseAddress = new Uri($"http://{IPAddress.Loopback}:{port}/") };
        var offline = new LicenseClient(closed);
        Assert.Equal(PortalHealth.Offline, await offline.PingAsync());
        // The check has no answer to give, so callers keep their state and show the licence offline.
        await Assert.ThrowsAsync<HttpRequestException>(() => offline.CheckAsync(
            new DeviceIdentity("install", "ABC234", "derived", ["02:00:00:00:00:01"]), "1.0.0", "x64"));
    }
}
