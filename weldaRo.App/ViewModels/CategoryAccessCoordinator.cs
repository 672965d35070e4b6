/*
 * Manages per-category access for one provider. An editor dialog picks Visible, Hidden or Locked
 * and saves that choice through the catalog repository. An unlock dialog checks the parental PIN
 * before a locked category can open. Callers ask TryOpen first. When it returns false, the unlock
 * dialog is shown, and a correct PIN delivers the category through the unlocked callback instead.
 * Unlocks are remembered in memory, keyed by category id and media kind, and that same set lets an
 * unlocked category have its access changed.
 */
using System.Windows.Input;
using weldaRo.App.Mvvm;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using weldaRo.Core.Security;

namespace weldaRo.App.ViewModels;

public sealed class CategoryAccessCoordinator : ObservableObject
{
    private readonly Guid _providerId;
    private readonly ICatalogRepository _catalog;
    private readonly ISettingsStore _settings;
    private readonly Func<Category, Task> _saved;
    private readonly Action<Category> _unlocked;
    /// <summary>
    /// Entries last only as long as this instance and are never stored. The key includes the kind,
    /// so the same id under another kind stays locked.
    /// </summary>
    private readonly HashSet<(string Id, MediaKind Kind)> _sessionUnlocked = [];
    private Category? _accessCategory;
    private Category? _unlockCategory;
    /// <summary>
    /// Holds the editor's chosen mode. The three Is…Mode properties are radio-button views of this
    /// single value.
    /// </summary>
    private CategoryAccessMode _accessMode;
    private bool _isEditorOpen;
    private bool _isUnlockOpen;
    private string _categoryPin = string.Empty;
    private string _message = string.Empty;

    public CategoryAccessCoordinator(Guid providerId, ICatalogRepository catalog, ISettingsStore settings, Func<Category, Task> saved, Action<Category> unlocked)
    {
        _providerId = providerId; _catalog = catalog; _settings = settings; _saved = saved; _unlocked = unlocked;
        OpenEditorCommand = new RelayCommand(OpenEditor, CanEdit);
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync());
        CancelEditorCommand = new RelayCommand(_ => IsEditorOpen = false);
        UnlockCommand = new AsyncRelayCommand(_ => UnlockAsync());
        CancelUnlockCommand = new RelayCommand(_ => IsUnlockOpen = false);
    }

    public Category? AccessCategory { get => _accessCategory; private set => Set(ref _accessCategory, value); }
    public Category? UnlockCategory { get => _unlockCategory; private set => Set(ref _unlockCategory, value); }
    public bool IsEditorOpen { get => _isEditorOpen; private set => Set(ref _isEditorOpen, value); }
    public bool IsUnlockOpen { get => _isUnlockOpen; private set => Set(ref _isUnlockOpen, value); }
    public string CategoryPin { get => _categoryPin; set => Set(ref _categoryPin, value ?? string.Empty); }
    public string Message { get => _message; private set => Set(ref _message, value); }
    /// <summary>
    /// Setting false is ignored, so clearing a radio button never changes the mode. Only selecting
    /// another one does.
    /// </summary>
    public bool IsVisibleMode { get => _accessMode == CategoryAccessMode.Visible; set { if (value) SetMode(CategoryAccessMode.Visible); } }
    public bool IsHiddenMode { get => _accessMode == CategoryAccessMode.Hidden; set { if (value) SetMode(CategoryAccessMode.Hidden); } }
    public bool IsLockedMode { get => _accessMode == CategoryAccessMode.Locked; set { if (value) SetMode(CategoryAccessMode.Locked); } }
    public ICommand OpenEditorCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelEditorCommand { get; }
    public ICommand UnlockCommand { get; }
    public ICommand CancelUnlockCommand { get; }

    public bool TryOpen(Category category)
    {
        // Any open editor is closed and the PIN box is cleared, so the unlock dialog starts empty.
        if (!category.IsLocked || _sessionUnlocked.Contains((category.Id, category.Kind))) return true;
        UnlockCategory = category; CategoryPin = string.Empty; Message = "Enter the four-digit parental PIN to open this category."; IsEditorOpen = false; IsUnlockOpen = true; return false;
    }

    /// <summary>
    /// Used as the command's CanExecute. It blocks the three synthetic ids, so the all, favorites
    /// and recent views can't have their access edited.
    /// </summary>
    private static bool CanEdit(object? parameter) => parameter is Category category && category.Id is not ("__all" or "__favorites" or "__recent");

    private void OpenEditor(object? parameter)
    {
        // Checked again because Execute can be called without CanExecute having passed.
        if (parameter is not Category category || !CanEdit(category)) return;
        AccessCategory = category;
        // Hidden wins when both flags are set. For example, IsHidden=true with IsLocked=true opens
        // the editor in Hidden mode.
        SetMode(category.IsHidden ? CategoryAccessMode.Hidden : category.IsLocked ? CategoryAccessMode.Locked : CategoryAccessMode.Visible);
        Message = string.Empty; IsUnlockOpen = false; IsEditorOpen = true;
    }

    private async Task SaveAsync()
    {
        var category = AccessCategory;
        if (category is null) return;
        // Lifting a lock, to Visible or Hidden, needs an unlock in this session. Keeping the
        // category Locked needs none.
        if (category.IsLocked && _accessMode != CategoryAccessMode.Locked && !_sessionUnlocked.Contains((category.Id, category.Kind))) { Message = "Open this category with the parental PIN before changing its access."; return; }
        if (_accessMode == CategoryAccessMode.Locked)
        {
            var settings = await _settings.LoadAsync();
            // Locking is refused while no PIN hash or salt is stored.
            if (string.IsNullOrWhiteSpace(settings.ParentalPinHash) || string.IsNullOrWhiteSpace(settings.ParentalPinSalt)) { Message = "Create a parental PIN in Settings before locking a category."; return; }
        }
        var hidden = _accessMode == CategoryAccessMode.Hidden;
        var locked = _accessMode == CategoryAccessMode.Locked;
        await _catalog.SetCategoryAccessAsync(_providerId, category.Id, category.Kind, hidden, locked);
        var updated = category with { IsHidden = hidden, IsLocked = locked };
        // Dropping the session entry means a later re-lock will ask for the PIN again.
        if (!locked) _sessionUnlocked.Remove((updated.Id, updated.Kind));
        // The repository is written first. If that write throws, the callback isn't called and the
        // editor stays open.
        await _saved(updated);
        Message = hidden ? "Category hidden." : locked ? "Category locked." : "Category restored."; IsEditorOpen = false;
    }

    private async Task UnlockAsync()
    {
        if (UnlockCategory is null) return;
        var settings = await _settings.LoadAsync();
        // The hint checks only the stored hash. A missing hash gives the create-a-PIN message, and
        // anything else reads as a wrong PIN.
        if (!ParentalControl.VerifyPin(CategoryPin, settings.ParentalPinHash, settings.ParentalPinSalt)) { Message = string.IsNullOrWhiteSpace(settings.ParentalPinHash) ? "Create a parental PIN in Settings first." : "That PIN is incorrect."; return; }
        _sessionUnlocked.Add((UnlockCategory.Id, UnlockCategory.Kind));
        // UnlockCategory is not cleared here. It keeps pointing at the last category until TryOpen
        // replaces it.
        var category = UnlockCategory; CategoryPin = string.Empty; Message = string.Empty; IsUnlockOpen = false; _unlocked(category);
    }

    private void SetMode(CategoryAccessMode mode)
    {
        // Returning early skips raising change events when the mode is already selected.
        if (_accessMode == mode) return;
        _accessMode = mode; Raise(nameof(IsVisibleMode)); Raise(nameof(IsHiddenMode)); Raise(nameof(IsLockedMode));
    }
}
