/*
 * Builds a fresh provider setup for each test over temporary stores. It saves one Xtream and two
 * portal profiles with their credentials, then registers the repositories, the HTTP-backed
 * clients, the resolver and the guide in a ServiceCollection. The factory, the resolver and the
 * guide are resolved from it. The profiles are saved before any test calls the services, and
 * Dispose deletes the temporary folder.
 */
using Microsoft.Extensions.DependencyInjection;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using weldaRo.Protocols;
using weldaRo.Protocols.Epg;
using weldaRo.Protocols.Playback;
using weldaRo.Protocols.Stalker;
using weldaRo.Protocols.Xtream;
using weldaRo.Tests.Protocols;

namespace weldaRo.Tests.Providers;

/// <summary>
/// The provider clients, the resolver and the guide registered as App.cs registers them, over SqliteStore
/// and LiveCatalogCache on a temporary file, with one Xtream and two Stalker profiles saved.
/// </summary>
internal sealed class ProviderServices : IDisposable
{
    public ProviderServices(ProviderServerFixture server)
    {
        // The server listens on plain http at loopback, so insecure local addresses must be
        // allowed here.
        Xtream = new ProviderProfile(Guid.NewGuid(), "Xtream", ProviderKind.Xtream, ProviderUrl.NormalizeBase(server.BaseUri.AbsoluteUri, allowInsecureLocalNetwork: true));
        // With stalker_portal/c/ appended, ParseStalkerPortal points the profile at the
        // stalker_portal/server/load.php endpoint.
        var portal = ProviderUrl.ParseStalkerPortal(server.BaseUri.AbsoluteUri + "stalker_portal/c/");
        Stalker = new ProviderProfile(Guid.NewGuid(), "Portal", ProviderKind.Stalker, portal);
        // Unbound shares the portal address but has its own id, so the store keeps a separate
        // record holding the unaccepted MAC.
        Unbound = Stalker with { Id = Guid.NewGuid() };
        // Wait blocks because a constructor cannot await; the saves must finish before the
        // services are used.
        Stores.Sqlite.SaveAsync(Xtream, XtreamLogin).Wait();
        Stores.Sqlite.SaveAsync(Stalker, BoundMac).Wait();
        Stores.Sqlite.SaveAsync(Unbound, new ProviderCredentials(PortalMac: "00:1A:79:00:00:99")).Wait();

        var services = new ServiceCollection();
        services.AddSingleton<IProviderRepository>(Stores.Sqlite);
        services.AddSingleton<IResumeRepository>(Stores.Catalog);
        services.AddSingleton<ISettingsStore>(Stores.Settings);
        services.AddHttpClient<XtreamClient>();
        services.AddHttpClient<IPlaybackSourceResolver, PlaybackSourceResolver>();
        // The IProviderClient registrations are singletons built from the concrete clients, so the
        // factory holds one client per kind for the lifetime of this setup.
        services.AddSingleton<IProviderClient>(provider => provider.GetRequiredService<XtreamClient>());
        services.AddSingleton<StalkerPortalClient>();
        services.AddSingleton<IProviderClient>(provider => provider.GetRequiredService<StalkerPortalClient>());
        services.AddSingleton<IProviderClientFactory, ProviderClientFactory>();
        services.AddHttpClient<IEpgService, EpgService>();
        var built = services.BuildServiceProvider();
        Clients = built.GetRequiredService<IProviderClientFactory>();
        Resolver = built.GetRequiredService<IPlaybackSourceResolver>();
        Epg = built.GetRequiredService<IEpgService>();
    }

    public static ProviderCredentials XtreamLogin { get; } = new("demo", "secret");
    public static ProviderCredentials BoundMac { get; } = new(PortalMac: "00:1A:79:00:00:01");

    public TempStores Stores { get; } = new();
    public IResumeRepository Resume => Stores.Catalog;
    public ProviderProfile Xtream { get; }
    public ProviderProfile Stalker { get; }
    public ProviderProfile Unbound { get; }
    public IProviderClientFactory Clients { get; }
    public IPlaybackSourceResolver Resolver { get; }
    public IEpgService Epg { get; }
    /// <summary>
    /// The cast relies on the factory returning the StalkerPortalClient for Stalker profiles.
    /// </summary>
    public StalkerPortalClient Portal => (StalkerPortalClient)Clients.Get(ProviderKind.Stalker);

    public void Dispose() => Stores.Dispose();
}
