using System.Windows.Controls;

namespace weldaRo.App.Views;

/// <summary>The settings page; everything it shows and does is bound to SettingsViewModel.</summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
