/*
 * Reads playlist records and updates their options and sort order. Portal playlists can be
 * dismissed, and the dismissed ids read back.
 */
namespace weldaRo.Core.Abstractions;

public interface IPlaylistRepository
{
    Task<IReadOnlyList<Domain.PlaylistRecord>> GetAllPlaylistsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// locked and portalId are optional and default to false and null.
    /// </summary>
    Task SetPlaylistOptionsAsync(Guid playlistId, bool isLocal, bool hideSmartCategories, int sortOrder, bool locked = false, string? portalId = null, CancellationToken cancellationToken = default);
    Task SetSortOrderAsync(Guid playlistId, int sortOrder, CancellationToken cancellationToken = default);

    Task DismissPortalPlaylistAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Guid>> GetDismissedPortalPlaylistsAsync(CancellationToken cancellationToken = default);
}
