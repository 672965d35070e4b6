/*
 * Immutable records describe a tracked download with its byte progress, and a finished file on
 * disk.
 */
namespace weldaRo.Core.Domain;

public sealed record DownloadItem(
    string Key,
    string Title,
    string ItemId,
    MediaKind Kind,
    Uri Source,
    string TargetPath,
    DownloadState State,
    long DownloadedBytes,
    long? TotalBytes,
    double BytesPerSecond = 0,
    string? Error = null)
{
    /// <summary>
    /// Unknown or zero size gives 0; otherwise the ratio is clamped to 0..1, e.g. 50 of 200 bytes
    /// gives 0.25.
    /// </summary>
    public double Progress => TotalBytes is > 0 ? Math.Clamp((double)DownloadedBytes / TotalBytes.Value, 0, 1) : 0;
}

public sealed record DownloadedFile(string Key, string Name, string Path, long SizeBytes, DateTimeOffset CreatedAtUtc);
