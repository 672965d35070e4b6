/*
 * Live stream format choice; Auto is zero, so it is the default.
 */
namespace weldaRo.Core.Domain;

public enum LiveStreamFormat
{
    Auto = 0,
    Ts = 1,
    M3U8 = 2,
    SyntheticTs = 3
}
