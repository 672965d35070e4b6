using System.Globalization;
using System.Text;
using weldaRo.Core.Domain;

namespace weldaRo.Core.Search;

/// <summary>
/// An in-memory title index that ignores case and accents, so "pokemon" finds "Pokémon".
/// </summary>
public sealed class NormalizedSearchIndex
{
    private (string Key, MediaItem Item)[] _entries = [];

    public void Rebuild(IEnumerable<MediaItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        _entries = items.Select(item => (Normalize(item.Name), item)).ToArray();
    }

    /// <summary>
    /// Every word of the query must appear in the title; titles that start with the query come
    /// first, and at most <paramref name="limit"/> items are returned.
    /// </summary>
    public IReadOnlyList<MediaItem> Search(string query, MediaKind? kind, int limit)
    {
        var normalized = Normalize(query ?? string.Empty);
        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || limit <= 0)
        {
            return [];
        }

        return _entries
            .Where(entry => (kind is null || entry.Item.Kind == kind) && words.All(word => entry.Key.Contains(word, StringComparison.Ordinal)))
            .OrderBy(entry => entry.Key.StartsWith(normalized, StringComparison.Ordinal) ? 0 : 1)
            .Take(limit)
            .Select(entry => entry.Item)
            .ToArray();
    }

    /// <summary>
    /// Lower case, accents removed, and every run of other characters folded to one space.
    /// </summary>
    private static string Normalize(string value)
    {
        var builder = new StringBuilder(value.Length);
        var space = true;
        foreach (var character in value.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
                space = false;
            }
            else if (!space)
            {
                builder.Append(' ');
                space = true;
            }
        }

        return builder.ToString().TrimEnd();
    }
}
