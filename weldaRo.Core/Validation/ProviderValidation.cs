using weldaRo.Core.Domain;

namespace weldaRo.Core.Validation;

/// <summary>
/// Checks a provider form before it is tested or saved; each problem is one sentence for the user.
/// </summary>
public static class ProviderValidation
{
    public static IReadOnlyList<string> Validate(ProviderProfile profile, ProviderCredentials credentials)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(credentials);
        List<string> problems = [];
        if (string.IsNullOrWhiteSpace(profile.Name))
        {
            problems.Add("Enter a name for the playlist.");
        }

        var web = profile.Endpoint.IsAbsoluteUri && (profile.Endpoint.Scheme == Uri.UriSchemeHttp || profile.Endpoint.Scheme == Uri.UriSchemeHttps);
        switch (profile.Kind)
        {
            case ProviderKind.Xtream:
                if (!web) problems.Add("Enter the server address as an http or https URL.");
                if (string.IsNullOrWhiteSpace(credentials.Username)) problems.Add("Enter the username.");
                if (string.IsNullOrEmpty(credentials.Password)) problems.Add("Enter the password.");
                break;
            case ProviderKind.Stalker:
                if (!web) problems.Add("Enter the portal address as an http or https URL.");
                if (!IsMac(credentials.PortalMac)) problems.Add("Enter the MAC address as six pairs of hexadecimal digits, such as 00:1A:79:12:34:56.");
                break;
            case ProviderKind.M3U:
                if (!web && !(profile.Endpoint.IsAbsoluteUri && profile.Endpoint.IsFile)) problems.Add("Enter an http or https playlist URL, or choose a playlist file.");
                else if (profile.Endpoint.IsFile && !File.Exists(profile.Endpoint.LocalPath)) problems.Add("The playlist file could not be found.");
                break;
        }

        return problems;
    }

    private static bool IsMac(string? value)
    {
        var parts = value?.Trim().Split(':', '-') ?? [];
        return parts.Length == 6 && parts.All(part => part.Length == 2 && part.All(char.IsAsciiHexDigit));
    }
}
