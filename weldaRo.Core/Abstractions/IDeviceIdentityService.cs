/*
 * Gets or creates the device identity, and stores a server-issued device code or resets to the
 * derived one.
 */
using weldaRo.Core.Domain;

namespace weldaRo.Core.Abstractions;

public interface IDeviceIdentityService {
	Task<DeviceIdentity> GetOrCreateAsync(CancellationToken cancellationToken = default);

	Task StoreServerDeviceCodeAsync(string deviceCode, CancellationToken cancellationToken = default);

	Task ResetToDerivedDeviceCodeAsync(CancellationToken cancellationToken = default);
}
