using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace weldaRo.Core.Security;

/// <summary>
/// The parental PIN rules and the adult-category filter shared by every catalogue page.
/// </summary>
/// <remarks>
/// The PIN is never stored: settings keep a salted PBKDF2 hash and its salt, both Base64.
/// </remarks>
public static partial class ParentalControl
{
    private const int SaltBytes = 16;
    private const int HashBytes = 32;
    private const int Iterations = 100_000;

    /// <summary>
    /// True when a category name marks adult content ("XXX", "Adult", "18+", …), whatever its case.
    /// </summary>
    public static bool IsRestrictedCategory(string categoryName) =>
        !string.IsNullOrWhiteSpace(categoryName) && RestrictedName().IsMatch(categoryName);

    /// <summary>
    /// A PIN is exactly four ASCII digits.
    /// </summary>
    public static bool IsValidPin(string? pin) => pin is { Length: 4 } && pin.All(char.IsAsciiDigit);

    public static (string Hash, string Salt) HashPin(string pin)
    {
        ArgumentNullException.ThrowIfNull(pin);
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        return (Convert.ToBase64String(Derive(pin, salt)), Convert.ToBase64String(salt));
    }

    /// <summary>
    /// False when no PIN is stored, so a missing PIN never unlocks anything.
    /// </summary>
    public static bool VerifyPin(string? pin, string? hash, string? salt)
    {
        if (string.IsNullOrEmpty(pin) || string.IsNullOrWhiteSpace(hash) || string.IsNullOrWhiteSpace(salt))
        {
            return false;
        }

        try
        {
            var expected = Convert.FromBase64String(hash);
            // The comparison takes the same time for every wrong PIN.
            return CryptographicOperations.FixedTimeEquals(Derive(pin, Convert.FromBase64String(salt)), expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static byte[] Derive(string pin, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, Iterations, HashAlgorithmName.SHA256, HashBytes);

    [GeneratedRegex(@"\b(xxx|adult|adults|porn|erotic|18\+)(?!\w)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RestrictedName();
}
