using weldaRo.Core.Domain;

namespace weldaRo.Core.Abstractions;

/// <summary>
/// Provider client capable of loading a movie or series catalog section.
/// </summary>
public interface ISectionCatalogClient
{
    /// <summary>
    /// The kind parameter selects which catalogue section is loaded, movies or series.
    /// </summary>
    Task<CatalogSnapshot> LoadCatalogSectionAsync(
        ProviderProfile profile,
        ProviderCredentials credentials,
        MediaKind kind,
        CancellationToken cancellationToken = default);
}
