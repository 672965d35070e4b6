using System.Windows.Controls;

namespace weldaRo.App.Views;

/// <summary>The downloads page; rows and their commands are bound to DownloadsViewModel.</summary>
public partial class DownloadsView : UserControl
{
    public DownloadsView()
    {
        InitializeComponent();
    }
}
