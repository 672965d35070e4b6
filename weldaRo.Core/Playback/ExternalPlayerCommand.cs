using System.Globalization;

namespace weldaRo.Core.Playback;

/// <summary>
/// Fills the external player's argument template from Settings.
/// </summary>
public static class ExternalPlayerCommand
{
    /// <summary>
    /// {url} becomes the quoted loopback address and {host} the host window handle in decimal; the
    /// placeholders match whatever their case.
    /// </summary>
    public static string Expand(string argumentTemplate, Uri localSource, nint hostHandle)
    {
        ArgumentNullException.ThrowIfNull(argumentTemplate);
        ArgumentNullException.ThrowIfNull(localSource);
        return argumentTemplate
            .Replace("{url}", "\"" + localSource.AbsoluteUri + "\"", StringComparison.OrdinalIgnoreCase)
            .Replace("{host}", ((long)hostHandle).ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
    }
}
