using System.Windows;
using weldaRo.App.ViewModels;

namespace weldaRo.App.Views;

/// <summary>
/// The live playback log; LiveDebugWindowManager owns its lifetime and disposes the model on close.
/// </summary>
public partial class LiveDebugWindow : Window
{
    public LiveDebugWindow(LiveDebugViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
