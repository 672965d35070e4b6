namespace weldaRo.App.Services;

// Ensures only one copy of the app runs at a time.
//
// A named mutex decides whether this process is the first instance.
//
// The second launch also signals a named event before it quits. The first instance
// listens on that event and asks the existing window to surface itself, so a user who
// re-opens the shortcut gets their window rather than a dead icon.
public sealed class SingleInstanceGuard : IDisposable
{
    private const string MutexName = @"Local\weldaRo.Desktop.Instance";
    private const string ActivateEventName = @"Local\weldaRo.Desktop.Activate";

    private readonly Mutex? _mutex;
    private readonly EventWaitHandle? _activate;
    private readonly CancellationTokenSource? _listening;
    private Thread? _listener;
    private bool _disposed;

    private SingleInstanceGuard(Mutex? mutex, EventWaitHandle? activate, CancellationTokenSource? listening)
    {
        _mutex = mutex;
        _activate = activate;
        _listening = listening;
    }

    /// <summary>
    /// A second instance gets a guard holding no handles, and disposing that guard does nothing.
    /// </summary>
    public bool IsFirstInstance => _mutex is not null;

    // activateExisting runs on a background thread and must marshal itself to the UI thread.
    public static SingleInstanceGuard Acquire(Action activateExisting)
    {
        var mutex = new Mutex(initiallyOwned: false, MutexName);
        var owned = false;
        try
        {
            // Zero timeout: never blocks, ownership decides everything.
            // AbandonedMutexException still grants ownership of the mutex.
            owned = mutex.WaitOne(TimeSpan.Zero, exitContext: false);
        }
        catch (AbandonedMutexException)
        {
            owned = true;
        }

        if (!owned)
        {
            // Another copy holds the mutex: release our handle and wake it up.
            mutex.Dispose();
            SignalExistingInstance();
            return new SingleInstanceGuard(null, null, null);
        }

        // Auto-reset, so each signal from a second launch wakes the listener exactly once.
        var activate = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
        var listening = new CancellationTokenSource();
        var guard = new SingleInstanceGuard(mutex, activate, listening);
        guard.ListenForActivation(activateExisting, listening.Token);
        return guard;
    }

    private static void SignalExistingInstance()
    {
        try
        {
            if (EventWaitHandle.TryOpenExisting(ActivateEventName, out var activate))
            {
                using (activate)
                {
                    activate.Set();
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or WaitHandleCannotBeOpenedException)
        {
            // Without the event all we can do is fall through and quit; the mutex already
            // guaranteed that exactly one instance is alive.
        }
    }

    private void ListenForActivation(Action activateExisting, CancellationToken cancellationToken)
    {
        var thread = _listener = new Thread(() =>
        {
            // Slot 0 is the activate event and slot 1 is cancellation, so any index other than 0
            // ends the loop.
            var handles = new WaitHandle[] { _activate!, cancellationToken.WaitHandle };
            while (!cancellationToken.IsCancellationRequested)
            {
                var index = WaitHandle.WaitAny(handles);
                if (index != 0)
                {
                    return; // Cancellation.
                }

                try
                {
                    activateExisting();
                }
                catch
                {
                    // A failed activation must not kill the listener.
                }
            }
        })
        {
            // A background thread, so a listener stuck in WaitAny never keeps the process alive at
            // exit.
            IsBackground = true,
            Name = "weldaRo single-instance listener",
        };
        thread.Start();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Cancels first and waits for the listener thread to exit, so the handles it waits on are
        // disposed only after it has stopped using them.
        _listening?.Cancel();
        _listener?.Join();
        if (_mutex is not null)
        {
            try
            {
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Not the owner, e.g. when disposed on another thread than the one that acquired it.
            }

            _mutex.Dispose();
        }

        _listening?.Dispose();
        _activate?.Dispose();
    }
}
