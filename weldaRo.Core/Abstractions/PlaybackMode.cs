/*
 * Playback choice between automatic handling and a synthetic TS mode.
 */
namespace weldaRo.Core.Abstractions;

public enum PlaybackMode
{
    Auto = 0,
    SyntheticTs = 1
}
