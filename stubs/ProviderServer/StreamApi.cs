// Stand-in for a provider's stream server: the bytes behind the live, movie and episode links that
// the playback proxy relays and the download service saves. Live channels are endless paced
// transport streams and VOD titles are files of a known length; both are computed from the id.
namespace weldaRo.Stubs.ProviderServer;

public static class StreamApi
{
    private const int PacketSize = 188;

    // About 1.5 Mbit/s: live bytes arrive at a broadcast's pace, as a real channel's do.
    private const int PacketsPerTick = 40;
    private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(40);

    public static void MapStreams(this WebApplication app, Catalog catalog)
    {
        app.MapGet("/live/{user}/{pass}/{file}", (HttpContext context, string user, string pass, string file) =>
        {
            if (Refused(catalog, user, pass) is { } refused) return refused;
            var id = Path.GetFileNameWithoutExtension(file);
            if (Path.GetExtension(file) != ".ts" || catalog.Channels.All(channel => channel.Id != id)) return Results.NotFound();
            Echo(context);
            return Results.Stream(body => WriteLiveAsync(body, id, context.RequestAborted), "video/mp2t");
        });
        app.MapGet("/movie/{user}/{pass}/{file}", (HttpContext context, string user, string pass, string file) =>
            Vod(context, catalog, user, pass, file, catalog.Movies.Select(movie => (movie.Id, movie.Extension))));
        app.MapGet("/series/{user}/{pass}/{file}", (HttpContext context, string user, string pass, string file) =>
            Vod(context, catalog, user, pass, file,
                catalog.Series.SelectMany(series => series.Seasons).SelectMany(season => season.Episodes).Select(episode => (episode.Id, episode.Extension))));
        // Providers hand out links that bounce to an edge server; this one bounces to its own path.
        app.MapGet("/redirect/{**path}", (HttpContext context, string path) => Results.Redirect("/" + path + context.Request.QueryString));
    }

    /// <summary>
    /// The deterministic contents of a title: its length and bytes follow from the id alone.
    /// </summary>
    private static byte[] VodBytes(string id)
    {
        var seed = id.Aggregate(17, (hash, character) => hash * 31 + character);
        var bytes = new byte[200_000 + Math.Abs(seed % 50_000)];
        for (var index = 0; index < bytes.Length; index++) bytes[index] = (byte)(seed + index * 7 + (index >> 9));
        return bytes;
    }

    private static IResult? Refused(Catalog catalog, string user, string pass) =>
        user == catalog.Xtream.Username && pass == catalog.Xtream.Password ? null : Results.StatusCode(StatusCodes.Status401Unauthorized);

    private static IResult Vod(HttpContext context, Catalog catalog, string user, string pass, string file, IEnumerable<(string Id, string Extension)> titles)
    {
        if (Refused(catalog, user, pass) is { } refused) return refused;
        var id = Path.GetFileNameWithoutExtension(file);
        if (!titles.Contains((id, Path.GetExtension(file).TrimStart('.')))) return Results.NotFound();
        Echo(context);
        return Results.Bytes(VodBytes(id), "video/" + Path.GetExtension(file).TrimStart('.'), enableRangeProcessing: true);
    }

    // The agent the request came with is sent back, so a caller can see what a relay presented.
    private static void Echo(HttpContext context) =>
        context.Response.Headers["X-Request-User-Agent"] = context.Request.Headers.UserAgent.ToString();

    /// <summary>
    /// Transport packets with the sync byte, the channel id as PID and a continuity counter, their
    /// payload counting on from the packet number; every request starts at packet 0.
    /// </summary>
    private static async Task WriteLiveAsync(Stream body, string id, CancellationToken cancellationToken)
    {
        var pid = int.Parse(id) & 0x1FFF;
        var chunk = new byte[PacketSize * PacketsPerTick];
        try
        {
            for (long packet = 0; ; )
            {
                for (var offset = 0; offset < chunk.Length; offset += PacketSize, packet++)
                {
                    chunk[offset] = 0x47;
                    chunk[offset + 1] = (byte)(pid >> 8);
                    chunk[offset + 2] = (byte)pid;
                    chunk[offset + 3] = (byte)(0x10 | (packet & 0x0F));
                    for (var index = 4; index < PacketSize; index++) chunk[offset + index] = (byte)(packet + index);
                }
                await body.WriteAsync(chunk, cancellationToken);
                await body.FlushAsync(cancellationToken);
                await Task.Delay(Tick, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // The player hung up; a live stream has no other end.
        }
    }
}
