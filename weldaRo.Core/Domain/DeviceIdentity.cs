/*
 * Chooses the device identifier for display, preferring the first alias shaped like a MAC address
 * over the installation id.
 */
using System.Globalization;

namespace weldaRo.Core.Domain;

public sealed record DeviceIdentity(
    string InstallationId,
    string DisplayCode,
    string Source,
    IReadOnlyList<string> Aliases)
{
    public string DisplayId =>
        Aliases.FirstOrDefault(IsMacAddress)
        ?? InstallationId;

    private static bool IsMacAddress(string value)
    {
        var parts = value.Split(':');
        // Six colon-separated two-digit hex groups, such as "aa:0B:12:ff:00:9c", pass, while dash
        // separators fail.
        return parts.Length == 6 && parts.All(part =>
            part.Length == 2 &&
            byte.TryParse(part, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _));
    }
}
