namespace weldaRo.Core.Playback;

/// <summary>
/// Portal commands are either live or VOD. Members have no explicit values, so their order defines
/// their numbers.
/// </summary>
public enum StalkerCommandKind
{
    Live,
    Vod
}
