/*
 * Swaps the application's palette resource dictionary for the named theme, falling back to Nebula
 * for unknown names.
 */
using System.Linq;

namespace weldaRo.App.Services;

public sealed class ThemeService
{
    public string CurrentTheme { get; private set; } = "Nebula";

    private static readonly string[] Palettes = ["Neon", "Nebula", "Aurora", "Synthwave", "Holographic", "ObsidianGold", "Gold", "Midnight", "Amber", "Light", "HighContrast"];

    public void Apply(string theme)
    {
        var selected = Array.Exists(Palettes, name => name == theme) ? theme : "Nebula";
        var dictionaries = System.Windows.Application.Current.Resources.MergedDictionaries;
        // Matches the first merged dictionary whose source is any known palette path, ignoring
        // case, so other merged dictionaries stay in place.
        var existing = dictionaries.FirstOrDefault(dictionary => dictionary.Source is not null && Array.Exists(Palettes, name => string.Equals(dictionary.Source.OriginalString, $"Themes/{name}.xaml", StringComparison.OrdinalIgnoreCase)));
        if (existing is not null)
        {
            dictionaries.Remove(existing);
        }

        // Added last, so its keys take precedence over those in earlier merged dictionaries.
        dictionaries.Add(new System.Windows.ResourceDictionary { Source = new("Themes/" + selected + ".xaml", UriKind.Relative) });
        CurrentTheme = selected;
    }
}
