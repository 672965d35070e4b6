// Stand-in data model: the one catalog the provider stand-in serves (see Program.cs).
using System.Text.Json;

namespace weldaRo.Stubs.ProviderServer;

public sealed record Catalog(
    XtreamAccount Xtream,
    StalkerPortal Stalker,
    TmdbAccount Tmdb,
    IReadOnlyList<CatalogCategory> Categories,
    IReadOnlyList<CatalogChannel> Channels,
    IReadOnlyList<CatalogMovie> Movies,
    IReadOnlyList<CatalogSeries> Series,
    IReadOnlyList<GuideProgramme> Guide)
{
    public static Catalog Load(string path) =>
        JsonSerializer.Deserialize<Catalog>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
        ?? throw new InvalidDataException("catalog.json is empty.");
}

public sealed record XtreamAccount(string Username, string Password, int MaxConnections, DateTimeOffset ExpiresUtc);

/// <summary>MACs bound to an account; any other MAC gets the portal's unbound-device answer.</summary>
public sealed record StalkerPortal(IReadOnlyList<string> BoundMacs);

public sealed record TmdbAccount(string ApiKey);

/// <summary>Kind is "live", "movie" or "series".</summary>
public sealed record CatalogCategory(string Id, string Name, string Kind);

public sealed record CatalogChannel(string Id, string Name, string CategoryId, int Number, string EpgId, string? Logo);

public sealed record TmdbEntry(int Id, string Title, string? OriginalTitle, string Overview, string? PosterPath, string? BackdropPath, string? ReleaseDate, double VoteAverage, bool Trending);

public sealed record CatalogMovie(string Id, string Name, string CategoryId, int? Year, double? Rating, string Extension, string? Plot, string? Poster, TmdbEntry? Tmdb);

public sealed record CatalogEpisode(string Id, int Number, string Title, string Extension);

public sealed record CatalogSeason(int Number, string? Name, IReadOnlyList<CatalogEpisode> Episodes);

public sealed record CatalogSeries(string Id, string Name, string CategoryId, int? Year, double? Rating, string? Plot, string? Poster, IReadOnlyList<CatalogSeason> Seasons, TmdbEntry? Tmdb);

/// <summary>Times are minutes from the moment the guide is asked for, so "now" is always on air.</summary>
public sealed record GuideProgramme(string Channel, string Title, string? Description, int StartMinutes, int DurationMinutes);
