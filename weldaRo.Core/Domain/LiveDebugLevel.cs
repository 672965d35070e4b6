namespace weldaRo.Core.Domain;

/// <summary>
/// Log severity levels. Levels ascend by severity, so a numeric threshold comparison filters lower
/// levels.
/// </summary>
public enum LiveDebugLevel
{
    Trace = 0,
    Info = 1,
    Warning = 2,
    Error = 3,
}
