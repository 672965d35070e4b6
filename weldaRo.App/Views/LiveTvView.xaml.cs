using System.ComponentModel;
using System.Windows.Controls;
using weldaRo.App.ViewModels;

namespace weldaRo.App.Views;

/// <summary>
/// Live TV. The preview shows the selector's one player surface, which the player page takes over,
/// so this view fills its slot itself and empties it as soon as the full player opens or the page
/// leaves.
/// </summary>
public partial class LiveTvView : UserControl
{
    private LiveTvViewModel? _model;

    public LiveTvView()
    {
        InitializeComponent();
        // The page's DataContext turns null the moment the shell swaps pages, before the next page
        // is built, so the surface is free again when that page asks for it.
        DataContextChanged += (_, _) => Attach(DataContext as LiveTvViewModel);
        Loaded += (_, _) => Attach(DataContext as LiveTvViewModel);
        Unloaded += (_, _) => Attach(null);
    }

    private void Attach(LiveTvViewModel? model)
    {
        if (_model is not null)
        {
            _model.FullPlayerOpening -= FullPlayerOpening;
            _model.PropertyChanged -= ModelChanged;
        }

        _model = model;
        if (model is null)
        {
            PlayerSurfaceSlot.Release(PreviewSlot);
            return;
        }

        model.FullPlayerOpening += FullPlayerOpening;
        model.PropertyChanged += ModelChanged;
        PlayerSurfaceSlot.Show(PreviewSlot, model.PreviewPlayerView);
    }

    /// <summary>
    /// Raised before the player page is built, which shows the same surface.
    /// </summary>
    private void FullPlayerOpening(object? sender, EventArgs e) => PlayerSurfaceSlot.Release(PreviewSlot);

    /// <summary>
    /// The selector can switch engines, and with them the surface, when a preview starts.
    /// </summary>
    private void ModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LiveTvViewModel.PreviewPlayerView) && _model is not null)
            PlayerSurfaceSlot.Show(PreviewSlot, _model.PreviewPlayerView);
    }
}
