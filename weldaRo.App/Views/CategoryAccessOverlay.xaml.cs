using System.Windows;
using System.Windows.Controls;
using weldaRo.App.ViewModels;

namespace weldaRo.App.Views;

/// <summary>
/// The category access dialogs shared by the Live TV and catalogue views.
/// </summary>
public partial class CategoryAccessOverlay : UserControl
{
    public CategoryAccessOverlay()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A PasswordBox cannot bind its Password, so each change is handed to the coordinator here.
    /// </summary>
    private void PinChanged(object sender, RoutedEventArgs e)
    {
        if ((DataContext as IHasCategoryAccess)?.CategoryAccess is { } access)
            access.CategoryPin = PinBox.Password;
    }

    /// <summary>
    /// The coordinator empties CategoryPin each time it asks for the PIN, so the box starts empty
    /// too, with the focus in it.
    /// </summary>
    private void UnlockOpened(object? sender, EventArgs e)
    {
        PinBox.Clear();
        PinBox.Focus();
    }
}
