using weldaRo.Core.Domain;

namespace weldaRo.Core.Playback;

/// <summary>
/// Automatic audio and subtitle selection.
/// </summary>
/// <remarks>
/// A track matches a language when its language tag or, failing that, its name carries the
/// language code or the language's English name. The original-language preference takes the
/// first track as listed.
/// </remarks>
public static class TrackPreference
{
    /// <summary>
    /// The wanted audio rendition, falling back to the first track; <see langword="null"/> when
    /// there is no track or no preference.
    /// </summary>
    public static PlayerTrackOption? SelectAudio(
        IReadOnlyList<PlayerTrackOption> tracks,
        AudioLanguagePreference preference) =>
        tracks.Count == 0 || preference == AudioLanguagePreference.Unset
            ? null
            : preference == AudioLanguagePreference.Original
                ? tracks[0]
            : FindByLanguage(tracks, CodeFor(preference)) ?? tracks[0];

    /// <summary>
    /// The wanted subtitle rendition.
    /// </summary>
    /// <remarks>
    /// The wanted language wins, then the first real track when <paramref name="automaticSubtitles"/>
    /// is set, then "off" (a negative id).
    /// </remarks>
    public static PlayerTrackOption? SelectSubtitle(
        IReadOnlyList<PlayerTrackOption> tracks,
        SubtitleLanguagePreference preference,
        bool automaticSubtitles)
    {
        if (tracks.Count == 0 || preference == SubtitleLanguagePreference.Unset)
        {
            return null;
        }

        // The "off" entry is the first track with a negative id; it is null when the list has
        // none, so every path returning it may yield null.
        var off = tracks.FirstOrDefault(static track => track.Id < 0);
        if (preference == SubtitleLanguagePreference.Off)
        {
            return off;
        }

        // Language matching and the automatic fallback only consider real tracks, so "off" is
        // never picked as a language match.
        var real = tracks.Where(static track => track.Id >= 0).ToArray();
        if (real.Length == 0)
        {
            return off;
        }

        // The original-language preference trusts list order and takes the first real track.
        if (preference == SubtitleLanguagePreference.Original)
        {
            return real[0];
        }

        var code = CodeFor(preference);
        // With no language match, automatic subtitles fall back to the first real track, otherwise
        // to "off".
        return FindByLanguage(real, code)
               ?? (automaticSubtitles && real.Length > 0 ? real[0] : off);
    }

    /// <summary>
    /// A match on any track's language tag beats a name match on an earlier track.
    /// </summary>
    private static PlayerTrackOption? FindByLanguage(IReadOnlyList<PlayerTrackOption> tracks, string code) =>

        // The language tag first, then the display name.
        tracks.FirstOrDefault(track => Matches(track.Language, code))
        ?? tracks.FirstOrDefault(track => Matches(track.Name, code));

    private static bool Matches(string? value, string code)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // The code is lowercase, so values are trimmed and lowercased first; "EN-us" becomes
        // "en-us" and matches "en" through the prefix rule.
        var normalized = value.Trim().ToLowerInvariant();
        // Accepts an exact code ("fr"), a regional tag ("fr-ca"), or any value containing the
        // English name, e.g. a name like "French (Canada)".
        return normalized.Equals(code, StringComparison.Ordinal)
               || normalized.StartsWith(code + "-", StringComparison.Ordinal)
               || normalized.Contains(Alias(code), StringComparison.Ordinal);
    }

    // Two-letter codes; the alias also catches tracks labelled with the language's name.
    private static string CodeFor(AudioLanguagePreference preference) =>
        preference == AudioLanguagePreference.French ? "fr" : "en";

    /// <summary>
    /// Every preference other than French maps to English, including values that reach this point
    /// unhandled.
    /// </summary>
    private static string CodeFor(SubtitleLanguagePreference preference) =>
        preference == SubtitleLanguagePreference.French ? "fr" : "en";

    /// <summary>
    /// Only "fr" and "en" are produced by the CodeFor methods, so any other code aliases to
    /// "english".
    /// </summary>
    private static string Alias(string code) => code == "fr" ? "french" : "english";
}
