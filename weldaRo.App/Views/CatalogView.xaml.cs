using System.Windows.Controls;

namespace weldaRo.App.Views;

/// <summary>
/// Movies, series and search results; everything it shows is bound to CatalogViewModel.
/// </summary>
public partial class CatalogView : UserControl
{
    public CatalogView()
    {
        InitializeComponent();
    }
}
