/*
 * Talks to a licensing portal on behalf of a device identity. It checks or activates a license,
 * sending the app version and architecture with each call. It also saves or deletes portal
 * playlists, and PingAsync reports portal health.
 */
using weldaRo.Core.Domain;

namespace weldaRo.Core.Abstractions;

public interface ILicenseClient
{
    Task<LicenseState> CheckAsync(
		DeviceIdentity identity,
		string applicationVersion,
		string architecture,
		CancellationToken cancellationToken = default);

	Task<ActivationResult> ActivateAsync(
		DeviceIdentity identity,
		string activationKey,
		string applicationVersion,
		string architecture,
		CancellationToken cancellationToken = default);

	Task<ManagePlaylistResult> DeletePortalPlaylistAsync(
		DeviceIdentity identity,
		string portalPlaylistId,
		CancellationToken cancellationToken = default);

	Task<ManagePlaylistResult> SavePortalPlaylistAsync(
		DeviceIdentity identity,
		PortalPlaylist playlist,
		bool isUpdate,
		CancellationToken cancellationToken = default);

	Task<PortalHealth> PingAsync(CancellationToken cancellationToken = default);
}
