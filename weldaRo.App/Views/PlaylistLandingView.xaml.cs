using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using weldaRo.App.ViewModels;

namespace weldaRo.App.Views;

/// <summary>
/// The landing page. Code-behind does only what bindings cannot: it polls the portal's health
/// while the page is shown, and drags a card onto another card's place in reorder mode.
/// </summary>
public partial class PlaylistLandingView : UserControl
{
    private Point _dragStart;
    private PlaylistCard? _pressedCard;

    public PlaylistLandingView()
    {
        InitializeComponent();
        Loaded += (_, _) => (DataContext as PlaylistLandingViewModel)?.StartHealthPolling();
        Unloaded += (_, _) => (DataContext as PlaylistLandingViewModel)?.StopHealthPolling();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// The shell reuses this view when one landing model follows another, so the polling moves
    /// with the model instead of waiting for a Loaded that does not come again.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        (e.OldValue as PlaylistLandingViewModel)?.StopHealthPolling();
        if (IsLoaded)
        {
            (e.NewValue as PlaylistLandingViewModel)?.StartHealthPolling();
        }
    }

    private void Card_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(this);
        _pressedCard = (sender as FrameworkElement)?.DataContext as PlaylistCard;
    }

    private void Card_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // A press that has ended no longer starts a drag when the pointer later passes a card.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _pressedCard = null;
            return;
        }

        // Dragging belongs to reorder mode, so an unsteady click outside it still opens the card.
        if (_pressedCard is null || DataContext is not PlaylistLandingViewModel { IsReordering: true })
        {
            return;
        }

        var offset = e.GetPosition(this) - _dragStart;
        if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        var card = _pressedCard;
        _pressedCard = null;
        // The pressed button gives up the mouse, so it does not stay pressed once the drop is over.
        Mouse.Capture(null);
        DragDrop.DoDragDrop((DependencyObject)sender, card, DragDropEffects.Move);
    }

    private void Card_DragOver(object sender, DragEventArgs e)
    {
        var target = (sender as FrameworkElement)?.DataContext as PlaylistCard;
        var moved = e.Data.GetData(typeof(PlaylistCard)) as PlaylistCard;
        e.Effects = target is not null && moved is not null && !ReferenceEquals(target, moved)
            ? DragDropEffects.Move
            : DragDropEffects.None;
        if (target is not null)
        {
            target.IsDropTarget = e.Effects == DragDropEffects.Move;
        }

        e.Handled = true;
    }

    private void Card_DragLeave(object sender, DragEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is PlaylistCard target)
        {
            target.IsDropTarget = false;
        }
    }

    private async void Card_Drop(object sender, DragEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PlaylistCard target)
        {
            return;
        }

        target.IsDropTarget = false;
        if (e.Data.GetData(typeof(PlaylistCard)) is PlaylistCard moved && DataContext is PlaylistLandingViewModel model)
        {
            // The dragged card takes the target's place; the cards between shift by one.
            await model.ReorderAsync(moved, model.Playlists.IndexOf(target));
        }
    }
}
