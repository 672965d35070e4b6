using System.Security.Cryptography;
using System.Text;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;

namespace weldaRo.Infrastructure.Licensing;

/// <summary>
/// Keeps the library and the portal's playlists for this device in step: logins typed here are
/// pushed to the portal, and the playlists the portal reports are stored here as providers.
/// </summary>
public sealed class PortalPlaylistSync
{
    private readonly IPlaylistRepository _playlists;
    private readonly IProviderRepository _providers;

    public PortalPlaylistSync(IPlaylistRepository playlists, IProviderRepository providers)
    {
        ArgumentNullException.ThrowIfNull(playlists);
        ArgumentNullException.ThrowIfNull(providers);
        _playlists = playlists;
        _providers = providers;
    }

    /// <summary>
    /// Sends every login that has no portal id yet and stores the id the portal gives it. Returns
    /// how many logins gained an id.
    /// </summary>
    public async Task<int> PushLocalPlaylistsAsync(
        ILicenseClient licenseClient,
        DeviceIdentity identity,
        LicenseState state,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(licenseClient);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(state);

        // The portal keeps playlists only for a device it accepted.
        if (!state.Authenticated || state.Blocked) return 0;

        // A login saved here has no playlist record until it is first reordered or synced.
        var records = (await _playlists.GetAllPlaylistsAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(record => record.Id);
        var nextSortOrder = records.Count == 0 ? 0 : records.Values.Max(record => record.SortOrder) + 1;
        var pushed = 0;
        foreach (var profile in await _providers.GetAllAsync(cancellationToken).ConfigureAwait(false))
        {
            // A playlist read from a file on this PC means nothing to the portal or another device.
            records.TryGetValue(profile.Id, out var record);
            if (record?.PortalId is not null || profile.Endpoint.IsFile) continue;

            var hideSmartCategories = record?.HideSmartCategories ?? false;
            var credentials = await _providers.GetCredentialsAsync(profile.Id, cancellationToken).ConfigureAwait(false) ?? new ProviderCredentials();
            var draft = ToPortal(profile, credentials, hideSmartCategories);

            // The same login already on the portal (typed on another device) is adopted rather
            // than sent again, so the portal does not hold it twice.
            var portalId = state.Playlists?.FirstOrDefault(playlist => SameLogin(playlist, draft))?.Id;
            if (portalId is null)
            {
                var result = await licenseClient.SavePortalPlaylistAsync(identity, draft, isUpdate: false, cancellationToken).ConfigureAwait(false);
                // The reply lists what the portal holds, the new entry included; it is the one
                // equal to what was sent apart from its id.
                portalId = result.Success
                    ? result.Playlists?.LastOrDefault(playlist => SameLogin(playlist, draft))?.Id
                    : null;
            }

            if (portalId is null) continue;
            await _playlists.SetPlaylistOptionsAsync(
                profile.Id,
                isLocal: false,
                hideSmartCategories,
                record?.SortOrder ?? nextSortOrder++,
                record?.IsLocked ?? false,
                portalId,
                cancellationToken).ConfigureAwait(false);
            pushed++;
        }

        return pushed;
    }

    /// <summary>
    /// Stores the playlists the licence state carries, except the ones deleted here. Returns how
    /// many were added or changed.
    /// </summary>
    public async Task<int> SyncAsync(LicenseState state, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.Playlists is not { Count: > 0 } portalPlaylists) return 0;

        var records = await _playlists.GetAllPlaylistsAsync(cancellationToken).ConfigureAwait(false);
        var profiles = (await _providers.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(profile => profile.Id);
        // Dismissals are kept by local id, while the portal names playlists by its own id.
        var dismissed = (await _playlists.GetDismissedPortalPlaylistsAsync(cancellationToken).ConfigureAwait(false)).ToHashSet();
        var dismissedPortalIds = records.Where(record => dismissed.Contains(record.Id) && record.PortalId is not null)
            .Select(record => record.PortalId!)
            .ToHashSet();
        var nextSortOrder = records.Count == 0 ? 0 : records.Max(record => record.SortOrder) + 1;

        var changed = 0;
        foreach (var playlist in portalPlaylists)
        {
            if (!Enum.TryParse<ProviderKind>(playlist.PlaylistType, ignoreCase: true, out var kind)
                || !Enum.IsDefined(kind)
                || !Uri.TryCreate(playlist.Url, UriKind.Absolute, out var endpoint))
            {
                continue;
            }

            var record = records.FirstOrDefault(candidate => candidate.PortalId == playlist.Id);
            var id = record?.Id ?? LocalIdFor(playlist.Id);
            if (dismissedPortalIds.Contains(playlist.Id) || dismissed.Contains(id)) continue;

            profiles.TryGetValue(id, out var existing);
            var profile = existing is null
                ? new ProviderProfile(id, playlist.Name, kind, endpoint)
                : existing with { Name = playlist.Name, Kind = kind, Endpoint = endpoint };
            var stored = existing is null ? null : await _providers.GetCredentialsAsync(id, cancellationToken).ConfigureAwait(false);
            // The portal holds no signature, so one kept here stays.
            var credentials = new ProviderCredentials(playlist.User, playlist.Pass, playlist.Mac, playlist.SerialNumber, playlist.DeviceId, playlist.DeviceId2, stored?.Signature);
            if (profile == existing && credentials == stored && record is not null
                && record.IsLocked == playlist.IsLocked && record.HideSmartCategories == playlist.HideSmartCategories && !record.IsLocal)
            {
                continue;
            }

            await _providers.SaveAsync(profile, credentials, cancellationToken).ConfigureAwait(false);
            await _playlists.SetPlaylistOptionsAsync(
                id,
                isLocal: false,
                playlist.HideSmartCategories,
                record?.SortOrder ?? nextSortOrder++,
                playlist.IsLocked,
                playlist.Id,
                cancellationToken).ConfigureAwait(false);
            changed++;
        }

        return changed;
    }

    private static PortalPlaylist ToPortal(ProviderProfile profile, ProviderCredentials credentials, bool hideSmartCategories) => new(
        string.Empty,
        profile.Name,
        profile.Endpoint.OriginalString,
        profile.Kind.ToString().ToLowerInvariant(),
        credentials.Username,
        credentials.Password,
        credentials.PortalMac,
        credentials.DeviceId,
        credentials.DeviceId2,
        credentials.SerialNumber,
        hideSmartCategories);

    // Only the id and the portal's own lock tell a hosted copy from the login it was made from.
    private static bool SameLogin(PortalPlaylist hosted, PortalPlaylist draft) =>
        hosted with { Id = draft.Id, IsLocked = draft.IsLocked } == draft;

    // A playlist first seen on the portal always gets the same local id, so its dismissal still
    // matches after its record is gone.
    private static Guid LocalIdFor(string portalId) =>
        new(SHA256.HashData(Encoding.UTF8.GetBytes("portal:" + portalId)).AsSpan(0, 16));
}
