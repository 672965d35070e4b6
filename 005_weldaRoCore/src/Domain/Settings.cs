namespace weldaRo.Core.Domain;

public enum MediaPlayerKind
{
    /// <summary>
    /// Auto is the first member, so default(MediaPlayerKind) resolves to it.
    /// </summary>
    Auto,
    Hybrid,
    NativeVlc,
    LibMpv,
}

public enum PosterGridMode
{
    Default,
    FocusWindow,
    MultiWindow,
    Vertical
}

public enum M3uSource
{
    Memory,
    Deposit,
}
