/*
 * Backs a downloads screen. DownloadsViewModel lists in-progress downloads from the download
 * service, followed by finished files, and keeps that list current by handling the service's
 * Changed event on the WPF dispatcher. Each row wraps either an active item or a finished file.
 * Apply moves a row between those two states and re-raises its bound properties. Instances are
 * built through CreateAsync, which runs a first refresh, and Dispose unsubscribes from the
 * service. The file also declares records for dashboard tiles and for discovery rows and shelves.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using weldaRo.App.Mvvm;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using WpfApplication = System.Windows.Application;
using Geometry = System.Windows.Media.Geometry;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace weldaRo.App.ViewModels;

public sealed record DashboardTile(string Label, string IconPath, Geometry Icon, ICommand Command);

public sealed record CinemaDiscoveryRow(
    string Title,
    string Subtitle,
    string Section,
    IReadOnlyList<MediaItem> Items,
    ICommand NavigateCommand)
{
    /// <summary>
    /// A row offers its section link only when Section has non-whitespace text.
    /// </summary>
    public bool CanOpenSection => !string.IsNullOrWhiteSpace(Section);
}

internal sealed record MatchedDiscoveryShelf(
    string Title,
    string Subtitle,
    MediaKind Kind,
    IReadOnlyList<MediaItem> Items);

/// <summary>
/// Each constructor sets just one of the two backing fields. Key and Title read the active item
/// first and fall back to the file.
/// </summary>
public sealed class DownloadRowViewModel : ObservableObject
{
    private DownloadItem? _active;
    private DownloadedFile? _file;
    public DownloadRowViewModel(DownloadItem active) { _active = active; }
    public DownloadRowViewModel(DownloadedFile file) { _file = file; }
    public string Key => _active?.Key ?? _file!.Key;
    public string Title => _active?.Title ?? System.IO.Path.GetFileNameWithoutExtension(_file!.Name);
    public bool IsActive => _active is not null;
    public bool IsFinished => _file is not null;
    /// <summary>
    /// A finished file has no active item, so it reports full progress (1).
    /// </summary>
    public double Progress => _active?.Progress ?? 1;
    public bool ShowProgress => _active is { State: DownloadState.Queued or DownloadState.Downloading };
    /// <summary>
    /// A null or non-positive TotalBytes shows only the bytes so far. For example, 5242880 of
    /// 10485760 bytes at Progress 0.5 gives "5 MB of 10 MB  ·  50%", plus the speed if one is
    /// known.
    /// </summary>
    public string Detail => _active is { } item ? item.State switch
    {
        DownloadState.Queued => "Queued",
        DownloadState.Downloading => item.TotalBytes is not > 0
            ? $"{Size(item.DownloadedBytes)} downloaded{Speed(item)}"
            : $"{Size(item.DownloadedBytes)} of {Size(item.TotalBytes.Value)}  ·  {item.Progress:P0}{Speed(item)}",
        DownloadState.Failed => item.Error ?? "Failed",
        DownloadState.Cancelled => "Cancelled",
        _ => item.State.ToString()
    } : Size(_file!.SizeBytes);
    public string? Path => _file?.Path;
    internal void Apply(DownloadItem item)
    { _active = item; RaiseAll(); }
    /// <summary>
    /// Clearing _active makes IsActive false and makes every property read from the file.
    /// </summary>
    internal void Apply(DownloadedFile file)
    { _file = file; _active = null; RaiseAll(); }
    private void RaiseAll()
    {
        Raise(nameof(Title)); Raise(nameof(Detail)); Raise(nameof(Progress));
        Raise(nameof(ShowProgress)); Raise(nameof(IsActive)); Raise(nameof(IsFinished));
    }
    /// <summary>
    /// Speed is appended only above 1 byte per second. Otherwise the text is left bare.
    /// </summary>
    private static string Speed(DownloadItem item)
        => item.BytesPerSecond > 1 ? "  ·  " + Size((long)item.BytesPerSecond) + "/s" : string.Empty;
    /// <summary>
    /// Thresholds are powers of 1024, checked largest first. For example, 1536000 bytes is 1.46 MB
    /// and prints as "1.5 MB".
    /// </summary>
    private static string Size(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / 1024D / 1024 / 1024:0.##} GB",
        >= 1024L * 1024 => $"{bytes / 1024D / 1024:0.#} MB",
        >= 1024L => $"{bytes / 1024D:0} KB",
        _ => $"{bytes} B"
    };
}

public sealed class DownloadsViewModel : ObservableObject, IDisposable
{
    private readonly IDownloadService _downloads;
    private readonly Func<string, Task> _play;
    private bool _disposed;
    private string _status = string.Empty;
    public ObservableCollection<DownloadRowViewModel> Rows { get; } = [];
    /// <summary>
    /// The constructor is private, so callers go through CreateAsync. Each command casts its
    /// parameter to a row, and a non-row parameter becomes null, which the handlers ignore.
    /// </summary>
    private DownloadsViewModel(IDownloadService downloads, Func<string, Task> play)
    {
        _downloads = downloads; _play = play;
        CancelCommand = new RelayCommand(row => Cancel(row as DownloadRowViewModel));
        DeleteCommand = new AsyncRelayCommand(row => DeleteAsync(row as DownloadRowViewModel));
        PlayCommand = new AsyncRelayCommand(row => PlayAsync(row as DownloadRowViewModel));
        OpenFolderCommand = new RelayCommand(_ => OpenFolder());
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync());
        _downloads.Changed += OnChanged;
    }
    /// <summary>
    /// Awaits the first refresh so that Rows is already filled when the model is returned.
    /// </summary>
    public static async Task<DownloadsViewModel> CreateAsync(IDownloadService downloads, Func<string, Task> play)
    {
        var model = new DownloadsViewModel(downloads, play);
        await model.RefreshAsync();
        return model;
    }
    public string Status { get => _status; private set => Set(ref _status, value); }
    public string Folder => _downloads.DownloadsFolder;
    public bool IsEmpty => Rows.Count == 0;
    public ICommand CancelCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand PlayCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand RefreshCommand { get; }
    /// <summary>
    /// The file list is awaited before Rows is cleared, so the old rows stay visible during the
    /// wait. Active downloads go first, then files.
    /// </summary>
    public async Task RefreshAsync()
    {
        var files = await _downloads.ListAsync();
        Rows.Clear();
        foreach (var item in _downloads.Active)
            Rows.Add(new DownloadRowViewModel(item));
        foreach (var file in files)
            Rows.Add(new DownloadRowViewModel(file));
        Raise(nameof(IsEmpty));
        Status = Rows.Count == 0 ? "Nothing downloaded yet. Use Download on a movie or episode." : string.Empty;
    }
    private void OnChanged(object? sender, DownloadItem item)
    {
        // Rows and Status are bound UI state, so the update is posted to the dispatcher. If there
        // is no current Application, the change is dropped.
        WpfApplication.Current?.Dispatcher.BeginInvoke(async () =>
        {
            // Posted work can run after Dispose, so it stops here once the model is disposed.
            if (_disposed) return;
            // Keys are matched ignoring case.
            var row = Rows.FirstOrDefault(candidate => string.Equals(candidate.Key, item.Key, StringComparison.OrdinalIgnoreCase));
            // Terminal states rebuild the list instead of patching a row, because a completed
            // download becomes a file row and a failed or cancelled one leaves the active list.
            // The message is set after the refresh, which clears the status while rows remain.
            if (item.State is DownloadState.Completed or DownloadState.Failed or DownloadState.Cancelled)
            {
                await RefreshAsync();
                if (item.State == DownloadState.Failed) Status = $"{item.Title}: {item.Error}";
                else if (item.State == DownloadState.Completed) Status = $"{item.Title} saved to {Folder}.";
                return;
            }
            // A download not yet shown is inserted at the top, ahead of the files.
            if (row is null)
            { Rows.Insert(0, new DownloadRowViewModel(item)); Raise(nameof(IsEmpty)); }
            else
                row.Apply(item);
        });
    }
    private void Cancel(DownloadRowViewModel? row)
    {
        if (row is null) return;
        _downloads.Cancel(row.Key);
        Status = "Cancelling " + row.Title + "...";
    }
    private async Task DeleteAsync(DownloadRowViewModel? row)
    {
        // Only rows backed by a file can be deleted, and only after the user answers Yes.
        if (row is not { IsFinished: true }) return;
        if (MessageBox.Show("Delete the downloaded file for " + row.Title + "?", "Delete download",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var deleted = await _downloads.DeleteAsync(row.Key);
        // RefreshAsync may reset Status, so the result message is set after it.
        await RefreshAsync();
        Status = deleted ? row.Title + " deleted." : row.Title + " could not be deleted.";
    }
    private async Task PlayAsync(DownloadRowViewModel? row)
    {
        // Only file rows carry a Path, so active downloads cannot be played.
        if (row?.Path is null) return;
        await _play(row.Path);
    }
    private void OpenFolder()
    {
        try
        {
            // The folder is created first so the shell has something to open. Any failure is shown
            // in Status instead of being thrown.
            Directory.CreateDirectory(Folder);
            Process.Start(new ProcessStartInfo(Folder) { UseShellExecute = true });
        }
        catch (Exception ex)
        { Status = "The folder could not be opened: " + ex.Message; }
    }
    public void Dispose()
    {
        // Repeated calls do nothing, so the handler is removed only once.
        if (_disposed) return;
        _disposed = true;
        _downloads.Changed -= OnChanged;
    }
}
