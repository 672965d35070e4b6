using Microsoft.Extensions.DependencyInjection;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using weldaRo.Protocols;
using weldaRo.Protocols.Playback;
using weldaRo.Protocols.Stalker;
using weldaRo.Protocols.Xtream;
using weldaRo.Tests.Protocols;

namespace weldaRo.Tests.Providers;

/// <summary>
/// The provider clients and the resolver registered as App.cs registers them, over in-memory
/// stores (SqliteStore is not in this branch), with one Xtream and two Stalker profiles saved.
/// </summary>
internal sealed class ProviderServices
{
    public ProviderServices(ProviderServerFixture server)
    {
        Xtream = new ProviderProfile(Guid.NewGuid(), "Xtream", ProviderKind.Xtream, ProviderUrl.NormalizeBase(server.BaseUri.AbsoluteUri, allowInsecureLocalNetwork: true));
        var portal = ProviderUrl.ParseStalkerPortal(server.BaseUri.AbsoluteUri + "stalker_portal/c/");
        Stalker = new ProviderProfile(Guid.NewGuid(), "Portal", ProviderKind.Stalker, portal);
        Unbound = Stalker with { Id = Guid.NewGuid() };
        Stores.SaveAsync(Xtream, XtreamLogin).Wait();
        Stores.SaveAsync(Stalker, BoundMac).Wait();
        Stores.SaveAsync(Unbound, new ProviderCredentials(PortalMac: "00:1A:79:00:00:99")).Wait();

        var services = new ServiceCollection();
        services.AddSingleton<IProviderRepository>(Stores);
        services.AddSingleton<IResumeRepository>(Resume);
        services.AddHttpClient<XtreamClient>();
        services.AddHttpClient<IPlaybackSourceResolver, PlaybackSourceResolver>();
        services.AddSingleton<IProviderClient>(provider => provider.GetRequiredService<XtreamClient>());
        services.AddSingleton<StalkerPortalClient>();
        services.AddSingleton<IProviderClient>(provider => provider.GetRequiredService<StalkerPortalClient>());
        services.AddSingleton<IProviderClientFactory, ProviderClientFactory>();
        var built = services.BuildServiceProvider();
        Clients = built.GetRequiredService<IProviderClientFactory>();
        Resolver = built.GetRequiredService<IPlaybackSourceResolver>();
    }

    public static ProviderCredentials XtreamLogin { get; } = new("demo", "secret");
    public static ProviderCredentials BoundMac { get; } = new(PortalMac: "00:1A:79:00:00:01");

    public InMemoryStores Stores { get; } = new(new AppSettings());
    public LastEpisodes Resume { get; } = new();
    public ProviderProfile Xtream { get; }
    public ProviderProfile Stalker { get; }
    public ProviderProfile Unbound { get; }
    public IProviderClientFactory Clients { get; }
    public IPlaybackSourceResolver Resolver { get; }
    public StalkerPortalClient Portal => (StalkerPortalClient)Clients.Get(ProviderKind.Stalker);

    /// <summary>Keeps last episodes in memory, standing in for SqliteStore; these tests keep no resume points.</summary>
    internal sealed class LastEpisodes : IResumeRepository
    {
        private readonly Dictionary<string, string> _values = [];

        public Task<ResumePoint?> GetAsync(Guid providerId, string itemId, MediaKind kind, CancellationToken cancellationToken = default) => Task.FromResult<ResumePoint?>(null);
        public Task SaveAsync(Guid providerId, ResumePoint point, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task ClearAsync(Guid providerId, string itemId, MediaKind kind, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<string?> GetLastEpisodeAsync(Guid providerId, string seriesId, CancellationToken cancellationToken = default) =>
            Task.FromResult(_values.GetValueOrDefault($"{providerId}/{seriesId}"));
        public Task SetLastEpisodeAsync(Guid providerId, string seriesId, string episodeId, CancellationToken cancellationToken = default) =>
            Task.FromResult(_values[$"{providerId}/{seriesId}"] = episodeId);
    }
}
