/*
 * Weekday bit flags that combine with bitwise OR, one bit per day.
 */
namespace weldaRo.Core.Domain;

[Flags]
public enum ReloadDays
{
    None = 0,
    Monday = 1 << 0,
    Tuesday = 1 << 1,
    Wednesday = 1 << 2,
    Thursday = 1 << 3,
    Friday = 1 << 4,
    Saturday = 1 << 5,
    Sunday = 1 << 6,
    /// <summary>
    /// (1 &lt;&lt; 7) - 1 = 127, which sets bits 0 through 6, every weekday.
    /// </summary>
    All = (1 << 7) - 1,
}
