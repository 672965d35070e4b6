using System.Windows;
using weldaRo.App.ViewModels;

namespace weldaRo.App;

/// <summary>
/// The shell window; MainViewModel drives everything it shows.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow(MainViewModel viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
    }

    public MainViewModel ViewModel { get; }
}
