/*
 * Tests EpgService and the XMLTV parser against the provider fixture. It covers the guide looked
 * up by tvg id for an Xtream profile, Stalker channels matched by portal id, and the parser
 * keeping a description after a title. It also covers the XMLTV source with a profile URL, a
 * custom URL, and the guide switched off. EpgGuide.ResolveNowNext picks the current and following
 * entries for the given time. TempStores and ProviderServices supply the settings, the SQLite
 * store and a set-up Stalker profile.
 */
using weldaRo.Core.Domain;
using weldaRo.Core.Epg;
using weldaRo.Protocols.Epg;
using weldaRo.Protocols.Stalker;
using weldaRo.Protocols.XmlTv;
using weldaRo.Tests.Providers;

namespace weldaRo.Tests.Protocols;

[Collection(ProviderServerCollection.Name)]
public sealed class EpgServiceTests(ProviderServerFixture server)
{
    /// <summary>
    /// Shared channel; the tests change only its EpgChannelId through with.
    /// </summary>
    private static readonly MediaItem WorldNews = new("101", "World News", MediaKind.Live, "1", EpgChannelId: "worldnews.example");

    [Fact]
    public async Task ProviderGuideGivesNowAndNextByTvgId()
    {
        using var stores = new TempStores();
        var xtream = new ProviderProfile(Guid.NewGuid(), "Xtream", ProviderKind.Xtream, server.BaseUri);
        await stores.Sqlite.SaveAsync(xtream, new ProviderCredentials("demo", "secret"));
        var epg = new EpgService(server.CreateClient(), stores.Settings, stores.Sqlite, new StalkerPortalClient(server.CreateClient()));

        // The fixture's guide for worldnews.example gives "Morning Bulletin" now and "Business
        // Hour" next.
        var guide = EpgGuide.ResolveNowNext(await epg.GetAsync(xtream, WorldNews), DateTimeOffset.UtcNow);
        Assert.Equal(("Morning Bulletin", "Business Hour"), (guide.Now?.Title, guide.Next?.Title));
        // An id the guide doesn't know gives an empty list, not an error.
        Assert.Empty(await epg.GetAsync(xtream, WorldNews with { EpgChannelId = "unknown.example" }));
    }

    [Fact]
    public async Task StalkerChannelsGetThePortalsGuideByTheirPortalId()
    {
        using var services = new ProviderServices(server);
        var channels = await services.Portal.LoadCategoryItemsAsync(services.Stalker, ProviderServices.BoundMac, MediaKind.Live, "1");
        // Portals often send no xmltv_id, so the guide must not depend on one.
        var news = channels.Single(channel => channel.Id == "101") with { EpgChannelId = null };
        var guide = EpgGuide.ResolveNowNext(await services.Epg.GetAsync(services.Stalker, news), DateTimeOffset.UtcNow);
        Assert.Equal(("Morning Bulletin", "Headlines from around the world.", "Business Hour"), (guide.Now?.Title, guide.Now?.Description, guide.Next?.Title));
    }

    [Fact]
    public async Task CompactGuideKeepsTheDescriptionThatFollowsTheTitle()
    {
        // A single programme with desc right after title, so the parser must not drop it when
        // reading the title.
        var xml = "<tv><programme start=\"20260101060000 +0000\" stop=\"20260101070000 +0000\" channel=\"news\"><title>Morning Bulletin</title><desc>Headlines.</desc></programme></tv>";
        var programmes = new List<Programme>();
        await foreach (var programme in new XmlTvParser().ParseAsync(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml))))
            programmes.Add(programme);

        Assert.Equal(("Morning Bulletin", "Headlines."), (programmes.Single().Title, programmes.Single().Description));
    }

    [Fact]
    public async Task CustomXmltvUrlFallsBackToTheProviderUrlAndCanBeTurnedOff()
    {
        // A guide URL with the right credentials, attached to the M3U profile as its EpgUrl.
        var guideUrl = new Uri(server.BaseUri, "xmltv.php?username=demo&password=secret").AbsoluteUri;
        using var stores = new TempStores();
        await stores.Settings.SaveAsync(new AppSettings(EpgSource: EpgSource.Xmltv));
        var m3u = new ProviderProfile(Guid.NewGuid(), "M3U", ProviderKind.M3U, new Uri("http://tv.example/list.m3u"), EpgUrl: guideUrl);
        var epg = new EpgService(server.CreateClient(), stores.Settings, stores.Sqlite, new StalkerPortalClient(server.CreateClient()));

        // With the XMLTV source chosen, the profile's URL gives "Match Day" for the GOALTV
        // channel.
        var entries = await epg.GetAsync(m3u, WorldNews with { EpgChannelId = "GOALTV.example" });
        Assert.Equal("Match Day", EpgGuide.ResolveNowNext(entries, DateTimeOffset.UtcNow).Now?.Title);

        // A custom URL with the wrong password; Clear runs first so the result reflects the new
        // settings, not the guide loaded above.
        await stores.Settings.SaveAsync(await stores.Settings.LoadAsync() with { CustomEpgUrl = new Uri(server.BaseUri, "xmltv.php?username=demo&password=wrong").AbsoluteUri });
        epg.Clear();
        Assert.Empty(await epg.GetAsync(m3u, WorldNews));

        // With EnableEpg off, the result is empty even though the profile's URL works.
        await stores.Settings.SaveAsync(new AppSettings(EnableEpg: false));
        Assert.Empty(await epg.GetAsync(m3u, WorldNews));
    }
}
