/*
 * Debug log of leveled entries grouped by area and event, with optional URL, status code, byte
 * count and elapsed time; events signal additions and clearing.
 */
namespace weldaRo.Core.Abstractions;

public interface ILiveDebugService
{
    bool IsEnabled { get; set; }

    event EventHandler<Domain.LiveDebugEntry>? EntryAdded;
    event EventHandler? Cleared;

    IReadOnlyList<Domain.LiveDebugEntry> Snapshot();

    void Write(
        Domain.LiveDebugLevel level,
        string area,
        string eventName,
        string message,
        Uri? url = null,
        int? statusCode = null,
        long? bytes = null,
        TimeSpan? elapsed = null);

    void Clear();
}
