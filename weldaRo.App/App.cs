/*
 * Boots the WPF desktop application. It installs process-wide error handlers and lets only one
 * instance run. It then builds a generic host whose container wires storage, protocol clients,
 * playback and view models, shows the main window and awaits its view model's initialization.
 * Several interfaces resolve to one shared singleton (SqliteStore, LiveCatalogCache,
 * MediaPlayerEngineSelector), so state written through one interface is seen through the others.
 * Three handler factories give API clients, the playback proxy and downloads different HTTP
 * behaviour. Startup steps and failures are appended to startup.log, and on exit the player is
 * disposed before the host is stopped and disposed, with the instance guard released after that.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using weldaRo.Core.Abstractions;
using weldaRo.Infrastructure.Downloads;
using weldaRo.Infrastructure.Licensing;
using weldaRo.Infrastructure.Playback;
using weldaRo.Infrastructure.Settings;
using weldaRo.Infrastructure.Storage;
using weldaRo.Player;
using weldaRo.Protocols;
using weldaRo.Protocols.M3u;
using weldaRo.Protocols.Playback;
using weldaRo.Protocols.Stalker;
using weldaRo.Protocols.Tmdb;
using weldaRo.Protocols.Xtream;
using weldaRo.Protocols.Epg;
using weldaRo.App.Services;
using weldaRo.Security;
using weldaRo.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace weldaRo.App;

public partial class App : Application
{
    /// <summary>
    /// Stays null when this process is a second instance or when building the host throws; OnExit
    /// checks for that case.
    /// </summary>
    private IHost? _host;
    /// <summary>
    /// Kept for the life of the process and disposed in OnExit, after the host.
    /// </summary>
    private SingleInstanceGuard? _instance;

    public App()
    {
        // Setting Handled stops the dispatcher from ending the application after a UI exception.
        // The exception is logged before the dialog appears.
        DispatcherUnhandledException += (_, eventArgs) =>
        {
            TraceStartup($"Unhandled UI error: {eventArgs.Exception}");
            eventArgs.Handled = true;
            MessageBox.Show(
                "A screen encountered an error, but weldaRo Desktop will remain open. Details were written to %LOCALAPPDATA%\\weldaRo\\startup.log.",
                "weldaRo Desktop",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        };
        // SetObserved keeps faulted tasks that nobody awaited from being escalated by the runtime,
        // so they are only logged.
        TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
        {
            TraceStartup($"Unobserved task error: {eventArgs.Exception}");
            eventArgs.SetObserved();
        };
    }

    /// <summary>
    /// The whole body sits inside the try, so an exception thrown after any await still reaches the
    /// catch block below rather than the dispatcher handler.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            TraceStartup("Startup entered");
            // ActivateMainWindow is handed to the guard as a callback. That method posts its work
            // to the dispatcher, so it behaves the same whichever thread calls it.
            _instance = SingleInstanceGuard.Acquire(ActivateMainWindow);
            if (!_instance.IsFirstInstance)
            {
                TraceStartup("Another instance is already running; handing over to it.");
                // Shutting down here happens before any host exists, so OnExit finds _host null
                // and only disposes the guard.
                Shutdown();
                return;
            }

            _host = Host.CreateDefaultBuilder()
                .ConfigureLogging(logging =>
                {
                    // Only the providers added here remain, at Warning and above. HttpClient's own
                    // category is switched off completely, because its per-request entries include
                    // request URIs.
                    logging.ClearProviders();
                    logging.SetMinimumLevel(LogLevel.Warning);
                    logging.AddFilter("System.Net.Http.HttpClient", LogLevel.None);
                })
                .ConfigureServices(services =>
            {
                services.AddSingleton<ICredentialVault, DpapiCredentialVault>();
                services.AddSingleton<IDeviceIdentityService, DeviceIdentityService>();
                services.AddSingleton<SqliteStore>();
                services.AddSingleton<LiveCatalogCache>();
                // These factory registrations forward to the concrete singleton, so each interface
                // yields the same instance rather than a new one.
                services.AddSingleton<IProviderRepository>(provider => provider.GetRequiredService<SqliteStore>());
                services.AddSingleton<IPlaylistRepository>(provider => provider.GetRequiredService<SqliteStore>());
                services.AddSingleton<ICatalogRepository>(provider => provider.GetRequiredService<LiveCatalogCache>());
                services.AddSingleton<ILiveCatalogCache>(provider => provider.GetRequiredService<LiveCatalogCache>());
                services.AddSingleton<IResumeRepository>(provider => provider.GetRequiredService<LiveCatalogCache>());
                services.AddSingleton<IAutostartService>(_ => new AutostartService());
                services.AddSingleton<INetworkCost, NetworkCost>();
                // The download service gets its own HttpClient instead of one from the factory. It
                // resolves ISettingsStore, which is registered further down. That works because
                // this lambda only runs when IDownloadService is first requested.
                services.AddSingleton<IDownloadService>(provider => new MediaDownloadService(
                    new HttpClient(CreateDownloadHandler(), disposeHandler: true),
                    provider.GetRequiredService<ISettingsStore>(),
                    provider.GetRequiredService<ILiveDebugService>(),
                    provider.GetRequiredService<INetworkCost>()));
                services.AddSingleton<ISettingsStore, JsonSettingsStore>();
                services.AddSingleton<ThemeService>();
                services.AddSingleton<ILiveDebugService, LiveDebugService>();
                services.AddSingleton<LiveDebugWindowManager>();
                services.AddSingleton<M3uHttpsCompatibility>();
                // The same M3uHttpsCompatibility singleton validates the proxy handler's TLS
                // certificates and is also passed to the proxy itself.
                services.AddSingleton<ILocalPlaybackProxy>(provider =>
                {
                    var httpsCompatibility = provider.GetRequiredService<M3uHttpsCompatibility>();
                    return new PcPlaybackProxy(
                        new HttpClient(CreateProxyHandler(httpsCompatibility), disposeHandler: true),
                        provider.GetRequiredService<ILiveDebugService>(),
                        provider.GetRequiredService<ISettingsStore>(),
                        provider.GetRequiredService<IProviderRepository>(),
                        httpsCompatibility);
                });
                // Typed clients come from IHttpClientFactory. Each one is set up by ConfigureHttp2
                // and gets a primary handler from CreateHandler, which the factory pools and
                // recycles.
                services.AddHttpClient<TmdbMetadataResolver>(ConfigureHttp2).ConfigurePrimaryHttpMessageHandler(CreateHandler);
                services.AddHttpClient<XtreamClient>(ConfigureHttp2).ConfigurePrimaryHttpMessageHandler(CreateHandler);
                services.AddHttpClient<M3uProviderClient>(ConfigureHttp2).ConfigurePrimaryHttpMessageHandler(CreateHandler);
                services.AddHttpClient<ILicenseClient, LicenseClient>(ConfigureHttp2).ConfigurePrimaryHttpMessageHandler(CreateHandler);
                services.AddHttpClient<IPlaybackSourceResolver, PlaybackSourceResolver>(ConfigureHttp2).ConfigurePrimaryHttpMessageHandler(CreateHandler);
                services.AddSingleton<M3uParser>();
                // There are three IProviderClient registrations. Resolving
                // IEnumerable<IProviderClient> yields Xtream, M3u and Stalker in that order, while
                // resolving a single IProviderClient yields the last one registered.
                services.AddSingleton<IProviderClient>(provider => provider.GetRequiredService<XtreamClient>());
                services.AddSingleton<IProviderClient>(provider => provider.GetRequiredService<M3uProviderClient>());
                services.AddSingleton<StalkerPortalClient>();
                services.AddSingleton<IProviderClient>(provider => provider.GetRequiredService<StalkerPortalClient>());
                services.AddSingleton<IProviderClientFactory, ProviderClientFactory>();
                services.AddHttpClient<IEpgService, EpgService>(ConfigureHttp2).ConfigurePrimaryHttpMessageHandler(CreateHandler);
                services.AddSingleton<LibMpvPlayerEngine>();
                services.AddSingleton<FfmpegPlayerEngine>();
                services.AddSingleton<ExternalPlayerEngine>();
                services.AddSingleton<MediaPlayerEngineSelector>();
                // IMediaPlayerEngine resolves to the selector. The Func below instead builds a new
                // LibMpvPlayerEngine on every call through ActivatorUtilities, separate from the
                // singleton registered above.
                services.AddSingleton<IMediaPlayerEngine>(provider => provider.GetRequiredService<MediaPlayerEngineSelector>());
                services.AddSingleton(provider => new Func<IMediaPlayerEngine>(() => ActivatorUtilities.CreateInstance<LibMpvPlayerEngine>(provider)));
                services.AddSingleton<PortalPlaylistSync>();
                services.AddSingleton<MainViewModel>();
                services.AddSingleton<MainWindow>();
            }).Build();
            TraceStartup("Host built");

            await _host.StartAsync();
            TraceStartup("Host started");

            var mainWindow = _host.Services.GetRequiredService<MainWindow>();
            TraceStartup("Main window resolved");
            MainWindow = mainWindow;
            // The sign-in entry AutostartService writes asks for a minimised start with this switch.
            if (e.Args.Contains("--minimized", StringComparer.OrdinalIgnoreCase)) mainWindow.WindowState = WindowState.Minimized;
            // The window is shown before InitializeAsync so that it appears while data loads. If
            // initialization throws, the catch block reports the error and exits with code 1.
            mainWindow.Show();
            TraceStartup("Main window shown");
            await mainWindow.ViewModel.InitializeAsync();
            TraceStartup("Initialization complete");
        }
        catch (Exception error)
        {
            TraceStartup($"Startup failed: {error}");
            MessageBox.Show(
                "weldaRo Desktop could not start.\n\n" + error.Message + "\n\nSee %LOCALAPPDATA%\\weldaRo\\startup.log for details.",
                "weldaRo Desktop",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// The work is posted with BeginInvoke because it touches window state, which belongs to the UI
    /// thread. It does nothing when no main window has been set yet, for example while startup is
    /// still running.
    /// </summary>
    private void ActivateMainWindow()
    {
        Dispatcher.BeginInvoke(() =>
        {
            var window = MainWindow;
            if (window is null)
            {
                return;
            }

            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Show();
            window.Activate();
            // Switching Topmost on and then off raises the window above other applications without
            // leaving it pinned there.
            window.Topmost = true;
            window.Topmost = false;
        });
    }

    protected override async void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            // This resolves the same selector singleton registered for IMediaPlayerEngine, so the
            // player is released first, before the host stops and tears down the services it
            // depends on.
            var player = _host.Services.GetService<IMediaPlayerEngine>();
            if (player is not null)
            {
                await player.DisposeAsync();
            }

            // The three-second limit bounds how long stopping the host can take during exit.
            await _host.StopAsync(TimeSpan.FromSeconds(3));
            // The engines release native players asynchronously only, so the container is disposed
            // asynchronously too.
            await ((IAsyncDisposable)_host).DisposeAsync();
        }
        _instance?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Every typed client shares this setup. It follows up to three redirects, decompresses any
    /// supported encoding and sends no cookie container. Pooled connections are replaced every ten
    /// minutes, so DNS changes are picked up.
    /// </summary>
    private static HttpMessageHandler CreateHandler() => new SocketsHttpHandler
    {
        AllowAutoRedirect = true,
        MaxAutomaticRedirections = 3,
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(10),
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        UseCookies = false
    };

    /// <summary>
    /// HTTP/2 is requested first, and RequestVersionOrLower lets the connection fall back to
    /// HTTP/1.1 when the server does not offer HTTP/2. The 30-second timeout covers each whole
    /// request.
    /// </summary>
    private static void ConfigureHttp2(HttpClient client)
    {
        client.DefaultRequestVersion = HttpVersion.Version20;
        client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
        client.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// With redirects and decompression off, the proxy sees status codes and body bytes exactly as
    /// the server sent them. Each server may have up to 24 parallel connections. Certificate checks
    /// go to httpsCompatibility.Validate instead of the default validation.
    /// </summary>
    private static HttpMessageHandler CreateProxyHandler(M3uHttpsCompatibility httpsCompatibility) => new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(10),
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        MaxConnectionsPerServer = 24,
        UseCookies = false,
        SslOptions = new SslClientAuthenticationOptions
        {
            RemoteCertificateValidationCallback = httpsCompatibility.Validate
        }
    };

    /// <summary>
    /// The handler follows no redirects (the download service follows them, with each host's
    /// headers) and keeps the body exactly as sent. The connect timeout is longer than in the
    /// other handlers.
    /// </summary>
    private static HttpMessageHandler CreateDownloadHandler() => new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(15),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        UseCookies = false
    };

    /// <summary>
    /// Each call creates the folder if it is missing and appends one line. The line holds a
    /// round-trip ("O") timestamp with its offset and the message passed through
    /// SecretRedactor.Redact.
    /// </summary>
    private static void TraceStartup(string message)
    {
        try
        {
            // The log lives in %LOCALAPPDATA%\weldaRo\startup.log, matching the path shown to the
            // user.
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "weldaRo");
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "startup.log"),
                $"{DateTimeOffset.Now:O} {SecretRedactor.Redact(message)}{Environment.NewLine}");
        }
        catch
        {
            // Startup diagnostics must never be able to break the application.
        }
    }
}
