using System;

namespace weldaRo.Core.Domain;

/// <summary>
/// Builds the portal link for this device's activation page.
/// </summary>
/// <remarks>
/// The MAC and the displayed device code travel in the query string so the
/// activation page can prefill them. Pure so the encoding is covered by tests.
/// </remarks>
public static class ActivationLink
{
    /// <summary>
    /// Scheme and host for the activation page; only the query and fragment are added per device.
    /// </summary>
    public const string PortalBase = "https://www.device-portal.example";

    private const string ActivateFragment = "activate-device";

    public static Uri ForDevice(DeviceIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        return ForDevice(identity.DisplayId, identity.DisplayCode);
    }

    public static Uri ForDevice(string mac, string deviceCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mac);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceCode);

        // The MAC is uppercased so "aa:bb" and "AA:BB" yield the same link; both values are
        // escaped, so ":" becomes "%3A".
        var query = "mac=" + Uri.EscapeDataString(mac.Trim().ToUpperInvariant())
                    + "&pin=" + Uri.EscapeDataString(deviceCode.Trim());
        return new UriBuilder(PortalBase)
        {
            Query = query,
            Fragment = ActivateFragment,
        }.Uri;
    }
}
