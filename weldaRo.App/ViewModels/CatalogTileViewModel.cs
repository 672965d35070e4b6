using System;
using weldaRo.App.Mvvm;
using weldaRo.Core.Domain;
using weldaRo.Core.Playback;

namespace weldaRo.App.ViewModels;

/// <summary>
/// One catalogue tile that also carries its download state. Per-tile so hundreds of tiles do
/// not re-evaluate every converter on a shared view model at each progress tick, and so one
/// finished file can turn its own button into a download mark without scanning the library.
/// Downloads are live mutable objects, so they are read at use and never pinned to the tile.
/// </summary>
public sealed class CatalogTileViewModel : ObservableObject
{
    private MediaItem _item;
    private string? _downloadKey;
    private int _percent;
    private bool _isDownloading;
    private bool _isDownloaded;

    public CatalogTileViewModel(MediaItem item, bool canDownload)
    {
        _item = item;
        // Live channels never offer downloading, whatever the caller allows.
        CanDownload = canDownload && item.Kind != MediaKind.Live;
    }

    public MediaItem Item => _item;

    /// <summary>Set once at construction and constant for the tile's life.</summary>
    public bool CanDownload { get; }

    /// <summary>
    /// The downloader's key, computed once and only on demand (a million tiles pay nothing).
    /// Cached because it is asked for per tile.
    /// </summary>
    public string DownloadKey => _downloadKey ??= CanDownload ? weldaRo.Core.Playback.DownloadKey.FileNameFor(_item) : string.Empty;

    public string Name => _item.Name;
    public Uri? ArtworkUri => _item.ArtworkUri;
    public int? Year => _item.Year;
    public double? Rating => _item.Rating;

    public bool IsDownloading
    {
        get => _isDownloading;
        private set
        {
            // ShowDownloadButton derives from both flags, so each change re-notifies it.
            if (Set(ref _isDownloading, value)) Raise(nameof(ShowDownloadButton));
        }
    }

    public bool IsDownloaded
    {
        get => _isDownloaded;
        private set
        {
            if (Set(ref _isDownloaded, value)) Raise(nameof(ShowDownloadButton));
        }
    }

    public int Percent
    {
        get => _percent;
        private set
        {
            if (Set(ref _percent, value)) Raise(nameof(PercentText));
        }
    }

    public string PercentText => $"{_percent}%";

    /// <summary>The button shows only while the file is neither fetching nor on disk.</summary>
    public bool ShowDownloadButton => CanDownload && !IsDownloading && !IsDownloaded;

    /// <summary>
    /// Swaps this tile to a different item so its name and artwork follow without reopening the screen.
    /// </summary>
    internal void Replace(MediaItem item)
    {
        _item = item;
        _downloadKey = null;
        Raise(nameof(Item));
        Raise(nameof(Name));
        Raise(nameof(ArtworkUri));
        Raise(nameof(Year));
        Raise(nameof(Rating));
    }

    /// <summary>State from the live item, which the manager mutates in place.</summary>
    internal void Apply(DownloadItem download)
    {
        switch (download.State)
        {
            case DownloadState.Queued:
                // Queued counts as downloading so the button hides before any bytes arrive.
                IsDownloading = true;
                IsDownloaded = false;
                Percent = 0;
                break;
            case DownloadState.Downloading:
                IsDownloading = true;
                IsDownloaded = false;
                // Capped at 99 so only Completed shows 100; progress 0.996 rounds to 100 and is
                // held at 99.
                Percent = (int)Math.Min(99, Math.Round(download.Progress * 100));
                break;
            case DownloadState.Completed:
                IsDownloading = false;
                IsDownloaded = true;
                Percent = 100;
                break;
            // Any other state, such as failed or cancelled, restores the download button.
            default:
                IsDownloading = false;
                IsDownloaded = false;
                Percent = 0;
                break;
        }
    }

    /// <summary>
    /// Set from a disk check rather than a live download, so any in-progress flag is cleared.
    /// </summary>
    internal void MarkDownloaded(bool downloaded)
    {
        IsDownloading = false;
        IsDownloaded = downloaded;
        Percent = downloaded ? 100 : 0;
    }
}
