using System.Windows;
using weldaRo.App.ViewModels;
using weldaRo.App.Views;
using weldaRo.Core.Abstractions;

namespace weldaRo.App.Services;

// Owns the single shared Live Debug window: creates it on first use, reuses it
// afterwards and forgets it once it has been closed.
public sealed class LiveDebugWindowManager
{
    private readonly ILiveDebugService _debug;
    private LiveDebugWindow? _window;

    public LiveDebugWindowManager(ILiveDebugService debug)
    {
        _debug = debug;
    }

    // Shows the window, creating it on first use (or restoring a minimised one).
    public void Show()
    {
        if (Application.Current.Dispatcher.CheckAccess())
        {
            ShowCore();
        }
        else
        {
            Application.Current.Dispatcher.Invoke(ShowCore);
        }
    }

    public void Close()
    {
        if (Application.Current.Dispatcher.CheckAccess())
        {
            _window?.Close();
        }
        else
        {
            Application.Current.Dispatcher.Invoke(() => _window?.Close());
        }
    }

    /// <summary>
    /// Must run on the UI thread; Show marshals to it when called from elsewhere.
    /// </summary>
    private void ShowCore()
    {
        if (_window is not null)
        {
            if (_window.WindowState == WindowState.Minimized)
            {
                _window.WindowState = WindowState.Normal;
            }

            _window.Activate();
            return;
        }

        var model = new LiveDebugViewModel(_debug);
        // Setting the main window as owner keeps this window above it and ties it to the main
        // window's lifetime.
        var window = new LiveDebugWindow(model)
        {
            Owner = Application.Current.MainWindow,
        };
        window.Closed += (_, _) =>
        {
            model.Dispose();
            // Clears the field only if it still points at this window, so a late Closed event
            // cannot drop a newer instance.
            if (ReferenceEquals(_window, window))
            {
                _window = null;
            }
        };

        _window = window;
        window.Show();
    }
}
