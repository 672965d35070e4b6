using weldaRo.Core.Domain;
using weldaRo.Core.Epg;
using weldaRo.Protocols.Epg;

namespace weldaRo.Tests.Protocols;

[Collection(ProviderServerCollection.Name)]
public sealed class EpgServiceTests(ProviderServerFixture server)
{
    private static readonly MediaItem WorldNews = new("101", "World News", MediaKind.Live, "1", EpgChannelId: "worldnews.example");

    [Fact]
    public async Task ProviderGuideGivesNowAndNextByTvgId()
    {
        var stores = new InMemoryStores(new AppSettings());
        var xtream = new ProviderProfile(Guid.NewGuid(), "Xtream", ProviderKind.Xtream, server.BaseUri);
        await stores.SaveAsync(xtream, new ProviderCredentials("demo", "secret"));
        var epg = new EpgService(server.CreateClient(), stores, stores);

        var guide = EpgGuide.ResolveNowNext(await epg.GetAsync(xtream, WorldNews), DateTimeOffset.UtcNow);
        Assert.Equal(("Morning Bulletin", "Business Hour"), (guide.Now?.Title, guide.Next?.Title));
        Assert.Empty(await epg.GetAsync(xtream, WorldNews with { EpgChannelId = "unknown.example" }));
    }

    [Fact]
    public async Task CustomXmltvUrlFallsBackToTheProviderUrlAndCanBeTurnedOff()
    {
        var guideUrl = new Uri(server.BaseUri, "xmltv.php?username=demo&password=secret").AbsoluteUri;
        var stores = new InMemoryStores(new AppSettings(EpgSource: EpgSource.Xmltv));
        var m3u = new ProviderProfile(Guid.NewGuid(), "M3U", ProviderKind.M3U, new Uri("http://tv.example/list.m3u"), EpgUrl: guideUrl);
        var epg = new EpgService(server.CreateClient(), stores, stores);

        var entries = await epg.GetAsync(m3u, WorldNews with { EpgChannelId = "GOALTV.example" });
        Assert.Equal("Match Day", EpgGuide.ResolveNowNext(entries, DateTimeOffset.UtcNow).Now?.Title);

        stores.Settings = stores.Settings with { CustomEpgUrl = new Uri(server.BaseUri, "xmltv.php?username=demo&password=wrong").AbsoluteUri };
        epg.Clear();
        Assert.Empty(await epg.GetAsync(m3u, WorldNews));

        stores.Settings = new AppSettings(EnableEpg: false);
        Assert.Empty(await epg.GetAsync(m3u, WorldNews));
    }
}
