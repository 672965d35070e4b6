using System.Windows;
using System.Windows.Controls;
using weldaRo.App.ViewModels;

namespace weldaRo.App.Views;

/// <summary>
/// Multi-screen; everything it shows is bound to MultiScreenViewModel and its panes.
/// </summary>
public partial class MultiScreenView : UserControl
{
    public MultiScreenView()
    {
        InitializeComponent();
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
