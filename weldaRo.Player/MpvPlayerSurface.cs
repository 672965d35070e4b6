using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace weldaRo.Player;

/// <summary>
/// The element libmpv renders into: a black child window whose handle mpv takes as "wid". The
/// window has no WPF content, so mpv draws on it alone.
/// </summary>
public sealed class MpvPlayerSurface : HwndHost, IPlayerOverlayHost
{
    // Continuations run on the pool, so an engine awaiting the handle never runs inside
    // BuildWindowCore on the UI thread.
    private readonly TaskCompletionSource<nint> _handle = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Completes once the view is shown and its window exists, so a play waits for its view.
    /// </summary>
    public Task<nint> GetHandleAsync(CancellationToken cancellationToken = default)
        => _handle.Task.WaitAsync(cancellationToken);

    public void DetachOverlay() => Dispatcher.Invoke(() => DetachFromParent(this));

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        // mpv keeps rendering into the window it was given at initialization, so a surface moving
        // to another page keeps its window rather than getting a new one.
        if (_handle.Task.IsCompletedSuccessfully)
        {
            NativeWindows.Reparent(_handle.Task.Result, hwndParent.Handle);
            return new HandleRef(this, _handle.Task.Result);
        }
        var window = NativeWindows.CreateBlackChild(hwndParent.Handle);
        _handle.SetResult(window);
        return new HandleRef(this, window);
    }

    protected override void DestroyWindowCore(HandleRef hwnd) => NativeWindows.Destroy(hwnd.Handle);

    protected override void Dispose(bool disposing)
    {
        // The engines dispose from pool threads, while an HwndHost may only be disposed on the
        // thread that created it.
        if (disposing && !Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => base.Dispose(true));
            return;
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Removes the element from whichever parent shows it. A ContentPresenter drops its visual
    /// child only in its next layout pass, so that pass is run at once, while the page is still in
    /// the tree.
    /// </summary>
    internal static void DetachFromParent(FrameworkElement element)
    {
        if (element.Parent is ContentControl control) control.Content = null;
        switch (VisualTreeHelper.GetParent(element))
        {
            case ContentPresenter presenter:
                presenter.Content = null;
                presenter.UpdateLayout();
                break;
            case Decorator decorator:
                decorator.Child = null;
                break;
            case Panel panel:
                panel.Children.Remove(element);
                break;
        }
    }
}
