using System.Windows;
using System.Windows.Controls;
using weldaRo.App.ViewModels;

namespace weldaRo.App.Views;

/// <summary>
/// The provider form. A PasswordBox does not expose its text for binding, so the code-behind
/// carries the password between the box and the view model.
/// </summary>
public partial class ProviderSetupView : UserControl
{
    public ProviderSetupView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>An edited provider arrives with its stored password, which the box then shows.</summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is ProviderSetupViewModel model && PasswordInput.Password != model.Password)
        {
            PasswordInput.Password = model.Password;
        }
    }

    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is ProviderSetupViewModel model)
        {
            model.Password = PasswordInput.Password;
        }
    }
}
