// Stand-in for the outside servers weldaRo Desktop talks to (an IPTV provider, TMDB and the licence
// portal), on loopback only. Every answer is computed from the request and catalog.json.
using weldaRo.Stubs.ProviderServer;

await ProviderServerApp.Build(args).RunAsync();

namespace weldaRo.Stubs.ProviderServer
{
    public static class ProviderServerApp
    {
        /// <summary>
        /// Builds the server; tests start it in-process with <c>--urls http://127.0.0.1:0</c>.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var catalog = Catalog.Load(Path.Combine(AppContext.BaseDirectory, "catalog.json"));
            app.MapGet("/health", () => Results.Text("ok"));
            app.MapPlaylist(catalog);
            app.MapTmdb(catalog);
            app.MapLicensePortal();
            app.MapXtream(catalog);
            app.MapStalker(catalog);
            app.MapStreams(catalog);
            return app;
        }
    }
}
