using weldaRo.Core.Domain;

namespace weldaRo.Core.Playback;

/// <summary>
/// The one key a download goes by: the file name it is saved under in the downloads folder.
/// </summary>
public static class DownloadKey
{
    // The characters Windows refuses in a file name, fixed here so a key is the same on every system.
    private static readonly char[] Invalid = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>
    /// The title made file-safe, then the kind and id so two titles with one name stay apart, then
    /// the container extension (mp4 when the provider names none).
    /// </summary>
    public static string FileNameFor(MediaItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var extension = string.IsNullOrWhiteSpace(item.ContainerExtension) ? "mp4" : item.ContainerExtension.Trim().TrimStart('.');
        return $"{Safe(item.Name)} [{item.Kind} {Safe(item.Id)}].{Safe(extension)}";
    }

    private static string Safe(string value)
    {
        var characters = value.Trim().Select(character => char.IsControl(character) || Invalid.Contains(character) ? '_' : character).ToArray();
        var safe = new string(characters).Trim().TrimEnd('.');
        return safe.Length == 0 ? "_" : safe;
    }
}
