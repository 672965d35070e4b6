/*
 * Reduces a raw, release-style title to a bare name and then to lowercase alphanumeric keys for
 * matching. Clean first cuts everything from an episode or season marker to the end of the string.
 * It then blanks bracketed and parenthesised parts, years from 1900 to 2099, quality tags and
 * separator runs, and collapses the spaces. MatchKeys feeds that result to NormalizeMatchKey,
 * which strips accents and punctuation.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace weldaRo.Protocols.Tmdb;

public static partial class TmdbTitle
{
    public static string Clean(string value)
    {
        // A null input becomes empty, so Clean never returns null.
        var cleaned = value?.Trim() ?? string.Empty;
        // The marker patterns run first and delete through the end of the string, so
        // "Show.S01E02.[1080p]" is cut to "Show." before the brackets are reached.
        cleaned = EpisodeMarker().Replace(cleaned, string.Empty);
        cleaned = AlternateEpisodeMarker().Replace(cleaned, string.Empty);
        cleaned = SeasonMarker().Replace(cleaned, string.Empty);
        cleaned = Bracketed().Replace(cleaned, " ");
        cleaned = Parenthesised().Replace(cleaned, " ");
        cleaned = Year().Replace(cleaned, " ");
        cleaned = Quality().Replace(cleaned, " ");
        cleaned = Separators().Replace(cleaned, " ");
        return Whitespace().Replace(cleaned, " ").Trim();
    }

    public static IEnumerable<string> MatchKeys(string value)
    {
        var cleaned = Clean(value);
        if (cleaned.Length == 0)
        {
            yield break;
        }

        var words = cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        yield return NormalizeMatchKey(cleaned);

        // For example, "BBC Planet Earth" yields "bbcplanetearth" first and then "planetearth".
        if (words.Length > 1 &&
            words[0].Length is >= 2 and <= 5 &&
            words[0].All(char.IsLetter) &&
            words[0].All(char.IsUpper))
        {
            yield return NormalizeMatchKey(string.Join(' ', words.Skip(1)));
        }
    }

    public static string NormalizeMatchKey(string value)
    {
        var builder = new System.Text.StringBuilder(value.Length);
        // FormD splits "é" into "e" plus a combining mark, which the category check then drops.
        var decomposed = value.Normalize(System.Text.NormalizationForm.FormD);
        foreach (var character in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) is not UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
            }
        }

        return builder.ToString();
    }

    [GeneratedRegex(@"(?i)\bS\d{1,2}\s*E\d{1,3}\b.*$")]
    private static partial Regex EpisodeMarker();

    [GeneratedRegex(@"(?i)\b\d{1,2}x\d{1,3}\b.*$")]
    private static partial Regex AlternateEpisodeMarker();

    [GeneratedRegex(@"(?i)\b(?:Season|Saison)\s*\d{1,2}\b.*$")]
    private static partial Regex SeasonMarker();

    [GeneratedRegex(@"\[[^\]]*\]")]
    private static partial Regex Bracketed();

    [GeneratedRegex(@"\([^)]*\)")]
    private static partial Regex Parenthesised();

    [GeneratedRegex(@"(?i)\b(19|20)\d{2}\b")]
    private static partial Regex Year();

    [GeneratedRegex("(?i)\\b(1080p|720p|2160p|4k|hdr|web[- ]?dl|bluray|x264|x265|hevc|multi|language)\\b")]
    private static partial Regex Quality();

    [GeneratedRegex(@"[._\-|]+")]
    private static partial Regex Separators();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
