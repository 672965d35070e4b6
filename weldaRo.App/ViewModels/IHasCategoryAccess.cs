namespace weldaRo.App.ViewModels;

/// <summary>
/// A page whose categories can be hidden, locked and unlocked, so one category view binds either
/// the Live TV or the catalogue page; search results have no coordinator.
/// </summary>
public interface IHasCategoryAccess
{
    CategoryAccessCoordinator? CategoryAccess { get; }
}
