namespace weldaRo.Player;

/// <summary>
/// A player view that owns a native window. A WPF element has only one parent, and the one player
/// view is shared by the Live TV preview and the player page, so the page that leaves lets go of
/// the view before the next page shows it.
/// </summary>
public interface IPlayerOverlayHost
{
    /// <summary>Takes the view out of the element that shows it; the native window lives on.</summary>
    void DetachOverlay();
}
