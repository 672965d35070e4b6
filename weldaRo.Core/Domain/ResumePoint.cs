/*
 * Immutable record of one item's playback progress, position and update time.
 */
namespace weldaRo.Core.Domain;

public sealed record ResumePoint(
    string ItemId,
    MediaKind Kind,
    double Progress,
    TimeSpan Position,
    DateTimeOffset UpdatedAtUtc);
