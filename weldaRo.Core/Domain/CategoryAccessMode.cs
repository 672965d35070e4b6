namespace weldaRo.Core.Domain;

/// <summary>
/// Visibility/protection state for provider categories. Shared across Live TV,
/// Movies, and Series filters.
/// </summary>
public enum CategoryAccessMode
{
    /// <summary>Visible in lists and guide grouping.</summary>
    Visible = 0,

    /// <summary>Omitted from lists and guide grouping.</summary>
    Hidden = 1,

    /// <summary>Visible with a lock icon; PIN required to open contents.</summary>
    Locked = 2,
}
