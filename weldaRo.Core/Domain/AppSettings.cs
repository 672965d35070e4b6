/*
 * Holds the application's user preferences as one immutable record in which every property has a
 * default, together with enums that several of those properties use. Creating it with no arguments
 * gives the full default configuration. A change is made with a `with` expression, which returns a
 * new record and leaves the current one as it was. Because it is a record, two instances are equal
 * when all their property values match.
 */
namespace weldaRo.Core.Domain;

/// <summary>
/// Parameters are matched by position in the constructor, so inserting one mid-list shifts callers
/// that pass arguments positionally, while callers using names are unaffected. The record checks no
/// ranges, so Volume (0.0-1.0) and the percentage and timing integers keep whatever value they are
/// given.
/// </summary>
public sealed record AppSettings(
    string   Theme                  = "Nebula",
    ApplicationLayout ApplicationLayout = ApplicationLayout.Nebula,
    CatalogLayout     MoviesLayout      = CatalogLayout.Netflix,
    CatalogLayout     SeriesLayout      = CatalogLayout.Netflix,
    PosterGridMode PosterGrid       = PosterGridMode.Default,
    CatalogBrowsing CatalogBrowsing = CatalogBrowsing.Pages,
    M3uSource M3uSource             = M3uSource.Memory,
    MultiScreenMode MultiScreenMode = MultiScreenMode.LongPress,
    MediaPlayerKind MediaPlayer     = MediaPlayerKind.LibMpv,
    bool            HardwareDecoding = true,
    int  NetworkCachingMs   = 1500,
    int  LiveCachingMs      = 750,
    int  VodCachingSeconds  = 300,

    // Reload automático da playlist
    bool AutoReloadEnabled  = false,
    ReloadDays AutoReloadDays = ReloadDays.All,
    int AutoReloadHour      = 4,
    int AutoReloadMinute    = 0,
    string? LastAutoReloadDate = null,

    // Reconexão de stream ao vivo
    int     ReconnectAttempts = 3,

    // Janela
    bool    StartMaximized    = true,
    bool    ReduceMotion      = false,

    // EPG (guia de programação)
    bool      EnableEpg        = true,
    EpgSource EpgSource        = EpgSource.Provider,
    string?   CustomEpgUrl     = null,

    // Filtros
    bool      HideAdultCategories = true,

    // Volume global da aplicação (0.0-1.0)
    double    Volume           = 0.8,

    // Player — overlay discreto de codec/resolução/bitrate
    bool      ShowPlaybackBitstreamInfo = true,

    // Legendas no player
    int       SubtitleSizePercent    = 100,
    int       SubtitleOpacityPercent = 100,
    string    SubtitleColor          = "White",

    // Controle parental
    bool      ParentalControlEnabled = false,
    string?   ParentalPinHash        = null,
    string?   ParentalPinSalt        = null,

    LiveStreamFormat LiveStreamFormat = LiveStreamFormat.Auto,

    // TS sintético
    int       SyntheticTsSeconds     = 0,

    // Compatibilidade HTTPS do M3U
    bool M3uHttpsCompatibility = false,

    // Log de depuração da reprodução
    bool LiveDebugEnabled = false,

    // Preferências de playback
    AspectMode     AspectMode     = AspectMode.Fit,
    bool           AdaptivePlayback = true,
    AudioLanguagePreference    PreferredAudioLanguage    = AudioLanguagePreference.System,
    SubtitleLanguagePreference PreferredSubtitleLanguage = SubtitleLanguagePreference.System,
    bool           AutomaticSubtitles = false,
    bool           AutoplayNext      = true,
    bool           RememberPlaybackPosition = true,
    bool           ReconnectEnabled         = true,

    // Startup Windows
    bool           AutostartEnabled  = false,
    bool           AutostartMinimized = true,

    // Multi-tela
    MultiScreenLayout MultiScreenLayout     = MultiScreenLayout.Horizontal,
    bool              MultiScreenPopupEnabled = true,

    // Downloads offline
    int               DownloadsParallel        = 3,
    bool              DownloadsSkipMetered     = false,
    bool              DeleteWatchedDownloads   = false,

    // Player externo
    string?           ExternalPlayerPath       = null,
    string            ExternalPlayerArguments  = "{url}",
    ExternalPlayerMode ExternalPlayerMode       = ExternalPlayerMode.ExternalWindow);


/// <summary>
/// Default is the first member, so its value is 0, the same as default(PosterGridMode).
/// </summary>
public enum PosterGridMode
{
    Default,
    Lightweight,
    Compact,
}

/// <summary>
/// The record's default, Nebula, is the last member (value 4), while default(ApplicationLayout) is
/// WeldaRo (value 0), so the two defaults differ.
/// </summary>
public enum ApplicationLayout
{
    WeldaRo,
    Cinema,
    LiveTvList,
    Nova,
    Nebula,
}

/// <summary>
/// MoviesLayout and SeriesLayout both take this enum, each set on its own, and both default to
/// Netflix.
/// </summary>
public enum CatalogLayout
{
    Netflix,
    Grid,
}

/// <summary>
/// The record defaults to Pages, which is the zero value.
/// </summary>
public enum CatalogBrowsing
{
    Pages,
    Continuous,
}

/// <summary>
/// The record defaults to Horizontal.
/// </summary>
public enum MultiScreenLayout
{
    Horizontal,
    Vertical,
    Quad,
    OneTopTwo,
    OneTopThree,
}

/// <summary>
/// The record defaults to LongPress.
/// </summary>
public enum MultiScreenMode
{
    LongPress,
    Tabs,
}

/// <summary>
/// Fit is the zero value and also the record's AspectMode default.
/// </summary>
public enum AspectMode
{
    Fit,
    Fill,
    Zoom,
    Original,
}

/// <summary>
/// System is both the zero value and the record default, and Unset (value 4) is a separate member
/// from System.
/// </summary>
public enum AudioLanguagePreference
{
    System,
    Original,
    English,
    French,
    /// <summary>No preference: the player's own choice stands.</summary>
    Unset,
}

/// <summary>
/// Off sits at 4 here, so Unset is 5, while in AudioLanguagePreference Unset is 4; values after
/// French therefore do not line up between the two enums.
/// </summary>
public enum SubtitleLanguagePreference
{
    System,
    Original,
    English,
    French,
    Off,
    /// <summary>No preference: the player's own choice stands.</summary>
    Unset,
}

/// <summary>
/// The record defaults to Provider, and CustomEpgUrl is a separate setting next to it.
/// </summary>
public enum EpgSource
{
    Provider,
    Xmltv,
}
