using System.Windows;
using System.Windows.Controls;
using weldaRo.App.ViewModels;

namespace weldaRo.App.Views;

/// <summary>
/// The activation page; its code-behind only polls the portal's health while the page is shown.
/// </summary>
public partial class ActivationView : UserControl
{
    public ActivationView()
    {
        InitializeComponent();
        Loaded += (_, _) => (DataContext as ActivationViewModel)?.StartHealthPolling();
        Unloaded += (_, _) => (DataContext as ActivationViewModel)?.StopHealthPolling();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// The shell reuses this view when one activation model follows another, so the polling moves
    /// with the model.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        (e.OldValue as ActivationViewModel)?.StopHealthPolling();
        if (IsLoaded)
        {
            (e.NewValue as ActivationViewModel)?.StartHealthPolling();
        }
    }
}
