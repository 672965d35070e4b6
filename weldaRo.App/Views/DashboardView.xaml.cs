using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace weldaRo.App.Views;

/// <summary>
/// The home page in its variants (classic tiles, Nova, and the Cinema/Nebula discovery home).
/// </summary>
public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A discovery row scrolls sideways only, but a ScrollViewer swallows every wheel turn; the turn
    /// is passed on so the page keeps scrolling while the pointer rests on a row.
    /// </summary>
    private void Row_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || sender is not FrameworkElement row || row.Parent is not UIElement parent)
        {
            return;
        }

        e.Handled = true;
        parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = MouseWheelEvent,
            Source = row,
        });
    }
}
