namespace weldaRo.Core.Domain;

/// <summary>
/// These enums have no explicit values, so reordering members changes their underlying numbers and
/// any numerically persisted settings.
/// </summary>
public enum PosterGridMode
{
    Default,
    Lightweight,
    Compact,
}

public enum ApplicationLayout
{
    WeldaRo,
    Cinema,
    LiveTvList,
    Nova,
    Nebula,
}

public enum CatalogLayout
{
    Netflix,
    Grid,
}

public enum CatalogBrowsing
{
    Pages,
    Continuous,
}

public enum MultiScreenLayout
{
    Horizontal,
    Vertical,
    Quad,
    OneTopTwo,
    OneTopThree,
}

public enum MultiScreenMode
{
    LongPress,
    Tabs,
}

public enum AspectMode
{
    Fit,
    Fill,
    Zoom,
    Original,
}

/// <summary>
/// The subtitle preference adds Off, which this audio list does not have.
/// </summary>
public enum AudioLanguagePreference
{
    System,
    Original,
    English,
    French,
}

public enum SubtitleLanguagePreference
{
    System,
    Original,
    English,
    French,
    Off,
}

public enum EpgSource
{
    Provider,
    Xmltv,
}
