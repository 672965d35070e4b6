/*
 * One immutable log record per event, where the URL, status code, byte count and duration are
 * optional.
 */
namespace weldaRo.Core.Domain;

public sealed record LiveDebugEntry(
    DateTimeOffset Timestamp,
    LiveDebugLevel Level,
    string Area,
    string Event,
    string Message,
    string Url = "",
    int? StatusCode = null,
    long? Bytes = null,
    long? DurationMs = null);
