using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using weldaRo.App.Mvvm;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;

namespace weldaRo.App.ViewModels;

/// <summary>
/// Drives the live streaming debug panel. Entries originate on background I/O threads; they are captured
/// and marshalled to the UI dispatcher here, where CollectionChanged keeps the grid in sync.
/// </summary>
public sealed class LiveDebugViewModel : ObservableObject, IDisposable
{
    private readonly ILiveDebugService _debug;
    private bool _isPaused;
    private bool _disposed;

    public LiveDebugViewModel(ILiveDebugService debug)
    {
        _debug = debug;
        ClearCommand = new RelayCommand(_ => _debug.Clear());
        // CanExecute reads Entries.Count, so every mutation of Entries must call
        // RaiseCanExecuteChanged or the copy button state goes stale.
        CopyAllCommand = new RelayCommand(_ => CopyAll(), _ => Entries.Count > 0);
        PauseCommand = new RelayCommand(_ => TogglePause());

        // Subscribed before the seed, so an entry recorded in between is delivered; the queued add
        // skips one that the snapshot already holds.
        _debug.EntryAdded += EntryAdded;
        _debug.Cleared += Cleared;

        // Seed with the current snapshot so the panel is populated even if opened after startup traffic.
        foreach (var entry in debug.Snapshot())
            Entries.Add(entry);
    }

    public ObservableCollection<LiveDebugEntry> Entries { get; } = new();

    public bool IsPaused
    {
        get => _isPaused;
        private set
        {
            if (Set(ref _isPaused, value))
            {
                Raise(nameof(PauseLabel));
                Raise(nameof(CaptureStatus));
            }
        }
    }

    public string PauseLabel => IsPaused ? "Resume view" : "Pause view";
    public string CaptureStatus => IsPaused
        ? "VIEW PAUSED · capture continues in memory"
        : "CAPTURING · PC-local playback traffic";

    public ICommand ClearCommand { get; }
    public ICommand CopyAllCommand { get; }
    public ICommand PauseCommand { get; }

    public void Dispose()
    {
        // The flag makes a second Dispose a no-op and lets EntryAdded ignore events that race with
        // unsubscription.
        if (_disposed)
            return;
        _disposed = true;
        _debug.EntryAdded -= EntryAdded;
        _debug.Cleared -= Cleared;
    }

    /// <summary>
    /// Pauses the live view: capture continues off-screen, so resuming shows everything
    /// observed while paused.
    /// </summary>
    private void TogglePause()
    {
        IsPaused = !IsPaused;
        if (!IsPaused)
        {
            // Resume: reload the missed period so nothing is silently skipped.
            Reload();
        }
    }

    private void Reload()
    {
        // Reload rebuilds from the service snapshot without the 2,000 cap, so the grid can briefly
        // hold more entries until the next live add trims it.
        Entries.Clear();
        foreach (var entry in _debug.Snapshot())
            Entries.Add(entry);
        ((RelayCommand)CopyAllCommand).RaiseCanExecuteChanged();
    }

    // Background-thread sources: marshal every UI mutation to the dispatcher.
    private void EntryAdded(object? sender, LiveDebugEntry entry)
    {
        // Entries raised while paused are dropped here, not queued; resuming recovers them through
        // Reload from the service snapshot.
        if (IsPaused || _disposed)
            return;
        Dispatch(() =>
        {
            // An add queued before a Reload or the seed finds its entry already there from the
            // snapshot, and is not listed twice.
            if (Entries.Any(existing => ReferenceEquals(existing, entry)))
                return;
            Entries.Add(entry);
            // Bound memory for a long-lived panel.
            while (Entries.Count > 2_000)
                Entries.RemoveAt(0);
            ((RelayCommand)CopyAllCommand).RaiseCanExecuteChanged();
        });
    }

    private void Cleared(object? sender, EventArgs args)
    {
        Dispatch(() =>
        {
            Entries.Clear();
            ((RelayCommand)CopyAllCommand).RaiseCanExecuteChanged();
        });
    }

    private void CopyAll()
    {
        if (Entries.Count == 0)
            return;
        var builder = new System.Text.StringBuilder("Time\tLevel\tArea\tEvent\tStatus\tBytes\tDurationMs\tMessage\tURL\r\n");
        foreach (var entry in Entries)
        {
            builder.Append(entry.Timestamp.ToString("HH:mm:ss.fff")).Append('\t')
                .Append(entry.Level).Append('\t')
                .Append(entry.Area).Append('\t')
                .Append(entry.Event).Append('\t')
                .Append(entry.StatusCode).Append('\t')
                .Append(entry.Bytes).Append('\t')
                .Append(entry.DurationMs).Append('\t')
                .Append(entry.Message.Replace('\t', ' ')).Append('\t')
                .Append(entry.Url).Append("\r\n");
        }
        Clipboard.SetText(builder.ToString());
    }

    private static void Dispatch(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no application or when already on the UI thread the action runs inline, so callers
        // must not hold state that the action changes.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }
        // Posting is asynchronous, so an entry can land after Dispose or after a later Clear has
        // been queued; Background priority keeps bursts of entries behind input and rendering.
        dispatcher.BeginInvoke(action, DispatcherPriority.Background);
    }
}
