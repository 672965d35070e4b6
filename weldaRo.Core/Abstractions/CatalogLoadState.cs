/*
 * Load states a catalog moves through, including failure and staleness.
 */
namespace weldaRo.Core.Abstractions;

public enum CatalogLoadState
{
    NotLoaded,
    Loading,
    Loaded,
    Failed,
    Stale
}
