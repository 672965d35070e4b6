/*
 * Wraps a provider profile as a card in a playlist list, reading its identity, endpoint and active
 * state through from the profile and adding selection and drag-drop highlight state. Only
 * IsSelected and IsDropTarget go through the base class Set; SortOrder and the profile-derived
 * values have plain getters or setters.
 */
using weldaRo.App.Mvvm;
using weldaRo.Core.Domain;

namespace weldaRo.App.ViewModels;

public sealed class PlaylistCard : ObservableObject
{
    private readonly ProviderProfile _profile;
    private bool _isSelected;
    private bool _isDropTarget;

    public PlaylistCard(ProviderProfile profile, int sortOrder)
    {
        _profile = profile;
        SortOrder = sortOrder;
    }

    public Guid Id => _profile.Id;
    public string Name => _profile.Name;
    public ProviderKind Kind => _profile.Kind;
    public Uri Endpoint => _profile.Endpoint;
    public ProviderProfile Profile => _profile;
    public int SortOrder { get; set; }

    public bool IsLocked { get; init; }
    public string? PortalId { get; init; }

    public string EndpointLabel
    {
        get
        {
            var pathSuffix = Endpoint.AbsolutePath == "/" ? string.Empty : Endpoint.AbsolutePath;
            return $"{Endpoint.Scheme}://{Endpoint.Authority}{pathSuffix}";
        }
    }

    public string KindLabel => Kind.ToString().ToUpperInvariant();
    /// <summary>
    /// A local M3U file shows LOCAL and M3U FILE in place of the host and kind.
    /// </summary>
    public string ChooserLabel
        => Kind == ProviderKind.M3U && Endpoint.IsFile
            ? $"{Name}  |  LOCAL  |  M3U FILE"
            : $"{Name}  |  {Endpoint.Host}  |  {KindLabel}";
    public bool IsActive => _profile.IsActive;

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    public bool IsDropTarget
    {
        get => _isDropTarget;
        set => Set(ref _isDropTarget, value);
    }
}
