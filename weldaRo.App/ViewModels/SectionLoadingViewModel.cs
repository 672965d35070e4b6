/*
 * Provides fixed placeholder text for a section whose catalog is still loading. The title is
 * inserted into the message, so "Movies" gives "Preparing Movies from this playlist…".
 */
namespace weldaRo.App.ViewModels;

public sealed class SectionLoadingViewModel : weldaRo.App.Mvvm.ObservableObject
{
    public SectionLoadingViewModel(string title)
    {
        Title = title;
        Message = $"Preparing {title} from this playlist…";
        Detail = "The first SQLite import can take longer on large Stalker portals. This screen will open automatically as soon as its catalog rows are committed.";
    }

    public string Title { get; }
    public string Message { get; }
    public string Detail { get; }
}
