using System.Windows.Controls;
using System.Windows.Input;
using weldaRo.App.ViewModels;

namespace weldaRo.App.Views;

/// <summary>
/// The player page. It takes the shared player surface when its page arrives and lets it go when
/// the page leaves, so the Live TV preview can show it again; the seek bar hands its clicks to
/// PlaybackViewModel.SeekAsync.
/// </summary>
public partial class PlaybackView : UserControl
{
    public PlaybackView()
    {
        InitializeComponent();
        // The DataContext turns null as soon as the shell swaps pages, which releases the surface
        // before the next page is built.
        DataContextChanged += (_, _) => ShowSurface();
        Loaded += (_, _) => ShowSurface();
        Unloaded += (_, _) => PlayerSurfaceSlot.Release(PlayerSlot);
    }

    private void ShowSurface() => PlayerSurfaceSlot.Show(PlayerSlot, (DataContext as PlaybackViewModel)?.PlayerView);

    /// <summary>
    /// The click's share of the bar's width is the normalized position, from 0 at the start to 1
    /// at the end.
    /// </summary>
    private async void SeekBarClicked(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not PlaybackViewModel model || SeekBar.ActualWidth <= 0) return;
        await model.SeekAsync(Math.Clamp(e.GetPosition(SeekBar).X / SeekBar.ActualWidth, 0, 1));
    }
}
