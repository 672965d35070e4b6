using System.Windows.Controls;
using System.Windows.Media;

namespace weldaRo.App.Views;

/// <summary>
/// The selector's one player surface is shown by the Live TV preview and by the player page in
/// turn. A WPF element can have only one parent, so each view shows it in a ContentPresenter that
/// it fills and empties itself, never through a binding that could hold it after the page left.
/// </summary>
internal static class PlayerSurfaceSlot
{
    public static void Show(ContentPresenter slot, object? surface)
    {
        if (ReferenceEquals(slot.Content, surface)) return;
        // A view whose page has already gone may not have seen its Unloaded yet; emptying its
        // presenter releases the element at once, so taking it here cannot find it still parented.
        if (surface is Visual visual && VisualTreeHelper.GetParent(visual) is ContentPresenter holder && !ReferenceEquals(holder, slot))
            holder.Content = null;
        slot.Content = surface;
    }

    public static void Release(ContentPresenter slot) => slot.Content = null;
}
