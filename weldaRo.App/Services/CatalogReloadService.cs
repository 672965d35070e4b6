/*
 * Refreshes a provider's cached catalog from its network client and writes it through the catalog
 * repository, one reload at a time. A non-blocking semaphore turns away a second full or
 * single-section reload instead of queuing it, and IsReloading with StateChanged lets observers
 * follow each run. Clients that can load one section at a time get a progressive reload that
 * commits Live, Movie and Series in turn, while other clients load everything in one call. Each
 * ReplaceAsync call is given every section, so the sections not being refreshed are first read
 * back from the repository and included. Failures and cancellation come back as a
 * CatalogReloadResult instead of being thrown.
 */
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;

namespace weldaRo.App.Services;

public sealed class CatalogReloadService
{
    // Order in which the per-section reload loads and commits the sections.
    private static readonly MediaKind[] SectionOrder = [MediaKind.Live, MediaKind.Movie, MediaKind.Series];

    private readonly IProviderRepository _providers;
    private readonly ICatalogRepository _catalog;
    private readonly IProviderClientFactory _clients;
    /// <summary>
    /// A single-permit semaphore shared by ReloadAsync and ReloadSectionAsync; ClearAsync does not
    /// take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CatalogReloadService(IProviderRepository providers, ICatalogRepository catalog, IProviderClientFactory clients)
    {
        _providers = providers;
        _catalog = catalog;
        _clients = clients;
    }

    /// <summary>
    /// Set only while one of the two reload methods holds the semaphore.
    /// </summary>
    public bool IsReloading { get; private set; }

    public event EventHandler? StateChanged;

    public async Task<CatalogReloadResult> ReloadAsync(ProviderProfile? provider, CancellationToken cancellationToken = default)
    {
        if (provider is null)
        {
            return new CatalogReloadResult(false, "No provider is selected.");
        }

        // With a zero timeout, a second caller gets an immediate "already running" result instead
        // of waiting. The early returns sit outside the try, so the finally releases only a permit
        // that was actually acquired.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return new CatalogReloadResult(false, "A reload is already running.");
        }

        IsReloading = true;
        StateChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            var credentials = await _providers.GetCredentialsAsync(provider.Id, cancellationToken).ConfigureAwait(false);
            if (credentials is null)
            {
                return new CatalogReloadResult(false, $"{provider.Name} has no stored credentials. Re-add the provider in Settings.");
            }

            var client = _clients.Get(provider.Kind);
            if (client is ISectionCatalogClient sectionClient)
            {
                return await ReloadBySectionAsync(provider, credentials, sectionClient, cancellationToken).ConfigureAwait(false);
            }

            return await ReloadWholeAsync(provider, credentials, client, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Caught ahead of the general handler so that cancellation gets its own message.
            return new CatalogReloadResult(false, "Reload cancelled.");
        }
        catch (Exception ex)
        {
            return new CatalogReloadResult(false, $"Reload failed: {ex.Message}");
        }
        finally
        {
            IsReloading = false;
            _gate.Release();
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    // Section-by-section reload: each section is committed the moment it loads, so the
    // UI fills in live / movies / series progressively. Sections not yet loaded keep
    // their cached rows in every commit. A section that comes back empty is never
    // committed, so its cached rows survive.
    private async Task<CatalogReloadResult> ReloadBySectionAsync(
        ProviderProfile provider,
        ProviderCredentials credentials,
        ISectionCatalogClient sectionClient,
        CancellationToken cancellationToken)
    {
        // Seed every section from the database, so each per-section commit carries the
        // others forward instead of wiping them.
        var carried = new Dictionary<MediaKind, (List<Category> Categories, List<MediaItem> Items)>();
        // All three sections are read before any network call, so a section whose fetch returns
        // nothing is written back unchanged in every commit. For example, if Movie comes back
        // empty, both the Live commit and the Series commit still include the cached movie rows.
        foreach (var kind in SectionOrder)
        {
            var existingCategories = (await _catalog.GetCategoriesAsync(provider.Id, kind, cancellationToken).ConfigureAwait(false)).ToList();
            var existingItems = (await _catalog.GetItemsAsync(provider.Id, kind, null, cancellationToken).ConfigureAwait(false)).ToList();
            carried[kind] = (existingCategories, [.. existingItems]);
        }

        var committedAny = false;
        var freshItems = 0;
        var freshCategories = 0;
        foreach (var kind in SectionOrder)
        {
            // Checked between sections, so a cancel after Live has committed leaves Live's fresh
            // rows in the database and the remaining sections as cached.
            cancellationToken.ThrowIfCancellationRequested();

            var section = await sectionClient.LoadCatalogSectionAsync(provider, credentials, kind, cancellationToken).ConfigureAwait(false);
            // Rows whose Kind differs from the requested section are dropped, so a client
            // returning other kinds cannot duplicate rows that carried already holds for those
            // sections.
            var sectionItems = section.Items.Where(item => item.Kind == kind).ToList();
            var sectionCategories = section.Categories.Where(category => category.Kind == kind).ToList();

            // An empty section is skipped without a write, and its cached rows stay in carried for
            // the later commits.
            if (sectionCategories.Count == 0 && sectionItems.Count == 0)
            {
                continue;
            }

            carried[kind] = (sectionCategories, sectionItems);
            freshItems += sectionItems.Count;
            freshCategories += sectionCategories.Count;

            // The combined write holds every fresh section loaded so far plus the cached rows of
            // the rest. For example, after Live loads 500 channels, the write contains those 500
            // plus the cached movies and series.
            var categories = carried.Values.SelectMany(entry => entry.Categories).ToList();
            var items = carried.Values.SelectMany(entry => entry.Items).ToList();
            await _catalog.ReplaceAsync(provider.Id, categories, items, cancellationToken).ConfigureAwait(false);
            committedAny = true;
            // Fired after each commit so listeners can refresh while IsReloading is still true.
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        // Reached only when all three sections came back empty: nothing was written and
        // LastRefreshUtc is left unchanged.
        if (!committedAny)
        {
            return new CatalogReloadResult(false, $"{provider.Name} returned an empty catalog. The cached copy has been kept.");
        }

        // Stamps the local clock at the end, unlike the whole-catalog path, which uses the
        // snapshot's LoadedAtUtc. The reported counts cover only the fresh sections.
        await _providers.SaveAsync(provider with { LastRefreshUtc = DateTimeOffset.UtcNow }, credentials, cancellationToken).ConfigureAwait(false);
        return new CatalogReloadResult(true, $"Reloaded {freshItems:N0} titles across {freshCategories:N0} categories.");
    }

    private async Task<CatalogReloadResult> ReloadWholeAsync(
        ProviderProfile provider,
        ProviderCredentials credentials,
        IProviderClient client,
        CancellationToken cancellationToken)
    {
        var snapshot = await client.LoadCatalogAsync(provider, credentials, cancellationToken).ConfigureAwait(false);
        // An empty snapshot is not written, so a cached catalog is never replaced with nothing.
        if (snapshot.Items.Count == 0 && snapshot.Categories.Count == 0)
        {
            return new CatalogReloadResult(false, $"{provider.Name} returned an empty catalog. The cached copy has been kept.");
        }

        await _catalog.ReplaceAsync(provider.Id, snapshot.Categories, snapshot.Items, cancellationToken).ConfigureAwait(false);
        await _providers.SaveAsync(provider with { LastRefreshUtc = snapshot.LoadedAtUtc }, credentials, cancellationToken).ConfigureAwait(false);
        return new CatalogReloadResult(true, $"Reloaded {snapshot.Items.Count:N0} titles across {snapshot.Categories.Count:N0} categories.");
    }

    // Per-section "live fetch": loads only the requested section (Live / Movies /
    // Series) and commits it together with the other sections' cached rows, but does
    // NOT stamp LastRefreshUtc. An empty result leaves the previously-cached section
    // intact.
    public async Task<CatalogReloadResult> ReloadSectionAsync(ProviderProfile? provider, MediaKind kind, CancellationToken cancellationToken = default)
    {
        if (provider is null)
        {
            return new CatalogReloadResult(false, "No provider is selected.");
        }

        // Only the three sections are accepted; any other MediaKind value is rejected before the
        // gate is taken.
        if (kind is not (MediaKind.Live or MediaKind.Movie or MediaKind.Series))
        {
            return new CatalogReloadResult(false, $"{kind} is not a catalog section.");
        }

        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return new CatalogReloadResult(false, "A reload is already running.");
        }

        IsReloading = true;
        StateChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            var credentials = await _providers.GetCredentialsAsync(provider.Id, cancellationToken).ConfigureAwait(false);
            if (credentials is null)
            {
                return new CatalogReloadResult(false, $"{provider.Name} has no stored credentials. Re-add the provider in Settings.");
            }

            var client = _clients.Get(provider.Kind);
            // For a client without section support, the whole catalog is fetched and everything
            // except the requested kind is discarded below.
            var snapshot = client is ISectionCatalogClient sectionClient
                ? await sectionClient.LoadCatalogSectionAsync(provider, credentials, kind, cancellationToken).ConfigureAwait(false)
                : await client.LoadCatalogAsync(provider, credentials, cancellationToken).ConfigureAwait(false);

            var items = snapshot.Items.Where(item => item.Kind == kind).ToArray();
            var categories = snapshot.Categories.Where(category => category.Kind == kind).ToArray();

            if (categories.Length == 0 && items.Length == 0)
            {
                return new CatalogReloadResult(false, $"{provider.Name} returned no {SectionName(kind)}. The previous section has been kept.");
            }

            var replaceCategories = categories.ToList();
            var replaceItems = items.ToList();
            // Carry the other sections' cached rows forward so the replace does not wipe them.
            foreach (var other in Enum.GetValues<MediaKind>())
            {
                if (other == kind)
                {
                    continue;
                }

                replaceCategories.AddRange(await _catalog.GetCategoriesAsync(provider.Id, other, cancellationToken).ConfigureAwait(false));
                replaceItems.AddRange(await _catalog.GetItemsAsync(provider.Id, other, null, cancellationToken).ConfigureAwait(false));
            }

            await _catalog.ReplaceAsync(provider.Id, replaceCategories, replaceItems, cancellationToken).ConfigureAwait(false);
            return new CatalogReloadResult(true, $"Loaded {items.Length:N0} {SectionName(kind)} across {categories.Length:N0} categories.");
        }
        catch (OperationCanceledException)
        {
            return new CatalogReloadResult(false, "Network fetch cancelled.");
        }
        catch (Exception ex)
        {
            return new CatalogReloadResult(false, $"Network fetch failed: {ex.Message}");
        }
        finally
        {
            IsReloading = false;
            _gate.Release();
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Any kind outside the three sections maps to "items". ReloadSectionAsync rejects such kinds
    /// earlier, so it never reaches this fallback.
    /// </summary>
    private static string SectionName(MediaKind kind) => kind switch
    {
        MediaKind.Live => "live channels",
        MediaKind.Movie => "movies",
        MediaKind.Series => "series",
        _ => "items",
    };

    /// <summary>
    /// Does not take the gate or raise StateChanged, so it can run while a reload is in progress.
    /// </summary>
    public async Task<CatalogReloadResult> ClearAsync(ProviderProfile? provider, CancellationToken cancellationToken = default)
    {
        if (provider is null)
        {
            return new CatalogReloadResult(false, "No provider is selected.");
        }

        try
        {
            await _catalog.ClearAsync(provider.Id, cancellationToken).ConfigureAwait(false);
            return new CatalogReloadResult(true, $"Cleared the cached catalog for {provider.Name}. Reload to fetch it again.");
        }
        catch (Exception ex)
        {
            return new CatalogReloadResult(false, $"Could not clear the cache: {ex.Message}");
        }
    }
}

public sealed record CatalogReloadResult(bool IsSuccess, string Message);
