namespace weldaRo.Core.Playback;

/// <summary>
/// Portal commands are either live or VOD.
/// </summary>
public enum StalkerCommandKind
{
    /// <summary>
    /// Members have no explicit values, so their order defines their numbers.
    /// </summary>
    Live,
    Vod
}
