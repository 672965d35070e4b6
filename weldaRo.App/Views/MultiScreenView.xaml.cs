using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using weldaRo.App.ViewModels;
using weldaRo.Core.Domain;

namespace weldaRo.App.Views;

/// <summary>
/// Multi-screen; everything it shows is bound to MultiScreenViewModel and its panes.
/// </summary>
public partial class MultiScreenView : UserControl
{
    private readonly DispatcherTimer _longPress = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private MultiScreenPaneViewModel? _pressedPane;

    public MultiScreenView()
    {
        InitializeComponent();
        _longPress.Tick += LongPressed;
    }

    /// <summary>
    /// In Long press mode, holding a pane's header selects that pane and opens the picker; the
    /// channel chosen there plays in it.
    /// </summary>
    private void PanePressed(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MultiScreenViewModel { Mode: MultiScreenMode.LongPress }) return;
        _pressedPane = (sender as FrameworkElement)?.DataContext as MultiScreenPaneViewModel;
        _longPress.Start();
    }

    private void PaneReleased(object sender, MouseButtonEventArgs e) => _longPress.Stop();

    private void LongPressed(object? sender, EventArgs e)
    {
        _longPress.Stop();
        if (DataContext is not MultiScreenViewModel model || _pressedPane is null) return;
        model.SelectPaneCommand.Execute(_pressedPane);
        model.OpenPickerCommand.Execute(null);
    }

    /// <summary>
    /// The view model opens the picker by command and closes it when a channel is chosen; leaving
    /// it without a choice only needs the flag cleared.
    /// </summary>
    private void ClosePicker(object sender, RoutedEventArgs e)
    {
        if (DataContext is MultiScreenViewModel model)
            model.IsPickerOpen = false;
    }
}
