/*
 * Exercises the Xtream and Stalker clients taken from the factory as the app wires them. It covers
 * login tests, whole and per-section catalogue loads, on-demand category browsing, portal warm-up
 * and the unbound-MAC notice. Both kinds are served the same catalogue by the local server, so the
 * same ids and counts are expected from either client.
 */
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using weldaRo.Protocols.Stalker;

namespace weldaRo.Tests.Providers;

[Collection(ProviderServerCollection.Name)]
public sealed class ProviderClientTests(ProviderServerFixture server)
{
    [Fact]
    public async Task XtreamTestReportsExpiryAndConnectionsAndRefusesAWrongPassword()
    {
        using var services = new ProviderServices(server);
        var xtream = services.Clients.Get(ProviderKind.Xtream);

        var result = await xtream.TestAsync(services.Xtream, ProviderServices.XtreamLogin);
        Assert.True(result.IsSuccess, result.Message);
        // A successful test carries the account's expiry and its connection limit. The message is
        // passed to Assert.True so that a failure shows the provider's reason.
        Assert.Equal((DateTimeOffset.Parse("2027-12-31T00:00:00Z"), 2), (result.ExpiresAt, result.MaxConnections));

        var wrong = ProviderServices.XtreamLogin with { Password = "wrong" };
        Assert.False((await xtream.TestAsync(services.Xtream, wrong)).IsSuccess);
        // A rejected login behaves differently per call: TestAsync reports failure in its result,
        // while a catalogue load throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => xtream.LoadCatalogAsync(services.Xtream, wrong));
    }

    [Fact]
    public async Task XtreamLoadsTheWholeCatalogOrOneSection()
    {
        using var services = new ProviderServices(server);
        var xtream = services.Clients.Get(ProviderKind.Xtream);

        var whole = await xtream.LoadCatalogAsync(services.Xtream, ProviderServices.XtreamLogin);
        // Six categories and eight items span the live, movie and series sections. Live items also
        // get their channel Number and EpgChannelId.
        Assert.Equal((6, 8), (whole.Categories.Count, whole.Items.Count));
        Assert.Contains(whole.Items, item => item is { Id: "101", Kind: MediaKind.Live, CategoryId: "1", Number: 1, EpgChannelId: "worldnews.example" });
        Assert.Contains(whole.Items, item => item is { Id: "7001", Kind: MediaKind.Series, Year: 2021, Rating: 8.1 });

        // The Xtream client also implements ISectionCatalogClient, so one kind can be loaded
        // alone. Only movie categories 10 and 11 and movie items come back.
        var movies = await ((ISectionCatalogClient)xtream).LoadCatalogSectionAsync(services.Xtream, ProviderServices.XtreamLogin, MediaKind.Movie);
        Assert.Equal(["10", "11"], movies.Categories.Select(category => category.Id));
        Assert.All(movies.Items, item => Assert.Equal(MediaKind.Movie, item.Kind));
        Assert.Contains(movies.Items, item => item is { Id: "5002", ContainerExtension: "mkv", Year: 2021, CategoryId: "11" });
    }

    [Fact]
    public async Task OnDemandClientsListCategoriesAndTheItemsOfOne()
    {
        using var services = new ProviderServices(server);
        foreach (var (profile, credentials) in new[] { (services.Xtream, ProviderServices.XtreamLogin), (services.Stalker, ProviderServices.BoundMac) })
        {
            // Both clients implement IOnDemandCatalogClient, and the loop expects identical ids
            // from each, which keeps their two mappings in step.
            var client = (IOnDemandCatalogClient)services.Clients.Get(profile.Kind);
            Assert.Equal(["1", "2", "3"], (await client.LoadCategoriesAsync(profile, credentials, MediaKind.Live)).Select(category => category.Id));
            Assert.Equal(["101", "102"], (await client.LoadCategoryItemsAsync(profile, credentials, MediaKind.Live, "1")).Select(item => item.Id));
            Assert.Equal(["5001", "5003"], (await client.LoadCategoryItemsAsync(profile, credentials, MediaKind.Movie, "10")).Select(item => item.Id));
            Assert.Equal("Drama Series", Assert.Single(await client.LoadCategoriesAsync(profile, credentials, MediaKind.Series)).Name);
        }
    }

    [Fact]
    public async Task StalkerWarmUpKeepsTheChannelTableAndTheWholeCatalogLoads()
    {
        using var services = new ProviderServices(server);
        var portal = services.Portal;
        // Warm-up runs first. The live items of category 2 and the whole catalogue must still load
        // correctly after it.
        await portal.WarmUpAsync(services.Stalker, ProviderServices.BoundMac);

        Assert.Equal(["201"], (await portal.LoadCategoryItemsAsync(services.Stalker, ProviderServices.BoundMac, MediaKind.Live, "2")).Select(item => item.Id));
        var whole = await portal.LoadCatalogAsync(services.Stalker, ProviderServices.BoundMac);
        Assert.Equal((6, 8), (whole.Categories.Count, whole.Items.Count));
        Assert.Contains(whole.Items, item => item is { Id: "301", Kind: MediaKind.Live, CategoryId: "3", EpgChannelId: "latenight.example" });
        // A generated MAC keeps the 00:1A:79 prefix followed by three uppercase hex octets.
        Assert.Matches("^00:1A:79(:[0-9A-F]{2}){3}$", StalkerPortalClient.GenerateMac());
    }

    [Fact]
    public async Task UnboundMacIsReportedOncePerOpenedPlaylist()
    {
        using var services = new ProviderServices(server);
        var portal = services.Portal;
        var unbound = new ProviderCredentials(PortalMac: "00:1A:79:00:00:99");
        List<string> notices = [];
        portal.UnboundProfileDetected += (_, host) => notices.Add(host);

        Assert.True((await portal.TestAsync(services.Stalker, ProviderServices.BoundMac)).IsSuccess);
        // Testing the unbound MAC fails without raising a notice, as the empty list below shows;
        // only warm-up reports one.
        Assert.False((await portal.TestAsync(services.Unbound, unbound)).IsSuccess);
        await portal.WarmUpAsync(services.Stalker, ProviderServices.BoundMac);
        Assert.Empty(notices);

        await portal.WarmUpAsync(services.Unbound, unbound);
        // A second warm-up of the same unbound profile adds nothing, so the host is listed once.
        await portal.WarmUpAsync(services.Unbound, unbound);
        Assert.Equal(["127.0.0.1"], notices);
        // Resetting forgets the reported hosts, so the next warm-up reports the same host again,
        // for two notices in all.
        portal.ResetUnboundNotices();
        await portal.WarmUpAsync(services.Unbound, unbound);
        Assert.Equal(2, notices.Count);
    }
}
