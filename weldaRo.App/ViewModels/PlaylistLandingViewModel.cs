/*
 * A view model for the playlist landing page. It loads the device identity, the saved playlists
 * and the licence state when it is constructed, and it locks the screen until the licence allows
 * playback. The licence check also pushes and pulls portal playlists, reloading the cards when
 * anything changed, and deleting a card removes it from the portal before the local stores.
 * Commands cover opening, testing, editing, deleting, stepwise or drag reordering, and activation,
 * and their CanExecute state is re-raised whenever the selection or the licence changes. A
 * cancellable loop pings the portal every thirty seconds while the page is shown.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using weldaRo.App.Mvvm;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using weldaRo.Infrastructure.Licensing;

namespace weldaRo.App.ViewModels;

/// <summary>
/// Drives the landing page: the saved playlists, selection, testing,
/// device information, and reordering.
/// </summary>
public sealed class PlaylistLandingViewModel : ObservableObject
{
    private readonly IProviderRepository _providers;
    private readonly IPlaylistRepository _playlists;
    private readonly ICatalogRepository _catalog;
    private readonly IProviderClientFactory _clients;
    private readonly IDeviceIdentityService _identityService;
    private readonly ILicenseClient _licenseClient;
    /// <summary>
    /// Called with each fresh licence state, before this view model stores that state and raises
    /// its own properties.
    /// </summary>
    private readonly Action<LicenseState> _licenseUpdated;
    /// <summary>
    /// Awaited by OpenAsync once the chosen card has been made the active provider.
    /// </summary>
    private readonly Func<ProviderProfile, Task> _openDashboard;
    private readonly Action _addPlaylist;
    private readonly Action<ProviderProfile, ProviderCredentials?> _editPlaylist;
    /// <summary>
    /// Awaited after the local catalog, the provider and any imported file have been removed, with
    /// the deleted playlist's id.
    /// </summary>
    private readonly Func<Guid, Task> _playlistDeleted;
    /// <summary>
    /// Non-null exactly while a health-polling loop started by StartHealthPolling is running, which
    /// lets Start ignore repeat calls and Stop cancel the loop.
    /// </summary>
    private CancellationTokenSource? _polling;

    /// <summary>
    /// Rebuilt from scratch by LoadPlaylistsAsync and reordered in place by MoveAsync and
    /// ReorderAsync, so the index of a card is its display position.
    /// </summary>
    public ObservableCollection<PlaylistCard> Playlists { get; } = [];

    private PlaylistCard? _selected;
    private bool _isReordering;
    /// <summary>
    /// Keeps the IsSelected flag on the cards in step with this property, so that at most one card
    /// set through here carries the flag.
    /// </summary>
    public PlaylistCard? Selected
    {
        get => _selected;
        set
        {
            // The old card is unmarked first and marked again below if the value did not change.
            // This way assigning the same card is harmless and does not raise notifications.
            if (_selected is not null)
            {
                _selected.IsSelected = false;
            }

            if (!Set(ref _selected, value))
            {
                if (_selected is not null)
                {
                    _selected.IsSelected = true;
                }

                return;
            }

            if (_selected is not null)
            {
                _selected.IsSelected = true;
            }

            // HasSelection and the selection-dependent commands are refreshed only when the
            // selected card actually changed.
            Raise(nameof(HasSelection));
            RaiseSelectionCommands();
        }
    }

    public bool HasSelection => Selected is not null;

    // Nothing can be added, edited or removed without an active licence —
    // the whole screen is locked until the device is recognised.
    public bool IsActivated => _licenseState?.AllowsPlayback(DateTimeOffset.UtcNow) == true;

    /// <summary>The inverse of <see cref="IsActivated"/>, handy for bindings.</summary>
    public bool IsLocked => !IsActivated;

    /// <summary>
    /// False until the first licence check has stored a state.
    /// </summary>
    public bool IsBlocked => _licenseState?.Blocked == true;

    /// <summary>The portal's reason for the block, when it gave one.</summary>
    public string? BlockMessage => _licenseState?.BlockMessage;

    public string LockedTitle => IsBlocked ? "Device blocked" : "Playlists locked";

    /// <summary>
    /// Prefers the portal's own block reason, and falls back to a generic contact message when that
    /// reason is missing or blank.
    /// </summary>
    public string LockedMessage
    {
        get
        {
            if (!IsBlocked)
            {
                return
                    "This device is not activated. Your playlists are saved and will reappear "
                    + "once it is activated on weldaro.example.";
            }

            return string.IsNullOrWhiteSpace(BlockMessage)
                ? "This device has been blocked. Contact support on weldaro.example."
                : BlockMessage;
        }
    }

    /// <summary>
    /// Depends on the licence as well as the list, so it is raised both after a licence check and
    /// after a reload of the playlists.
    /// </summary>
    public bool HasPlaylists => IsActivated && Playlists.Count > 0;

    /// <summary>
    /// Raises every property derived from _licenseState, then re-queries the commands whose
    /// CanExecute reads IsActivated or HasPlaylists. Call it after _licenseState has been replaced.
    /// </summary>
    private void RaiseActivationState()
    {
        Raise(nameof(IsActivated));
        Raise(nameof(IsLocked));
        Raise(nameof(HasPlaylists));
        Raise(nameof(IsBlocked));
        Raise(nameof(BlockMessage));
        Raise(nameof(LockedTitle));
        Raise(nameof(LockedMessage));
        Raise(nameof(PlanLabel));
        Raise(nameof(ShowPlanDetails));
        Raise(nameof(PlanDetail));

        (AddPlaylistCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (EditPlaylistCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (DeletePlaylistCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ReorderCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
    /// <summary>
    /// Open flag of the palette used to choose a playlist for editing or deleting.
    /// </summary>
    private bool _isChooserOpen;
    /// <summary>
    /// Chooses what ChooseAsync does with the picked card and which title the palette shows: true
    /// means edit, false means delete.
    /// </summary>
    private bool _chooserEditing;
    public bool IsChooserOpen
    {
        get => _isChooserOpen;
        private set
        {
            if (!Set(ref _isChooserOpen, value))
            {
                return;
            }

            Raise(nameof(ChooserTitle));
        }
    }

    /// <summary>
    /// Reads _chooserEditing, so that field must be set before the change is raised.
    /// </summary>
    public string ChooserTitle => _chooserEditing
        ? "Select playlist to edit"
        : "Select playlist to delete";

    /// <summary>Picks a playlist in the "edit / delete" palette.</summary>
    public ICommand ChooseCommand { get; }

    /// <summary>Closes the "edit / delete" palette without choosing a playlist.</summary>
    public ICommand CloseChooserCommand { get; }

    private bool _isBusy;
    /// <summary>
    /// Shown until the first licence check in LoadAsync replaces it.
    /// </summary>
    private string _status = "Checking licence…";
    private string _activationKey = string.Empty;
    private string _deviceId = "…";
    /// <summary>
    /// Placeholder until LoadAsync reads the identity; a later licence check may replace it with
    /// the code the server returns.
    /// </summary>
    private string _deviceKey = "------";
    private string? _qrPayload;
    private LicenseStatus _plan;
    private DateTimeOffset? _expiresAt;
    /// <summary>
    /// Reference time for DaysLeft. It holds the licence check's time, not the current clock, so
    /// the days shown count from when the server answered.
    /// </summary>
    private DateTimeOffset _checkedAt = DateTimeOffset.UtcNow;
    /// <summary>
    /// Null until a licence check succeeds, and while it is null the page counts as locked.
    /// </summary>
    private LicenseState? _licenseState;
    /// <summary>
    /// Optional; when absent, syncing reports nothing changed and deletes skip the immediate
    /// re-sync.
    /// </summary>
    private readonly PortalPlaylistSync? _portalSync;

    /// <summary>
    /// Pushes the local logins to the portal and pulls the ones it reports into
    /// the local library, so the same portal identity shows the same lists on
    /// every device. Returns <c>true</c> when anything was pushed or pulled.
    /// </summary>
    private async Task<bool> SyncPortalPlaylistsAsync(LicenseState state)
    {
        // Without a sync helper there is nothing to push or pull, so the caller skips reloading
        // the cards.
        if (_portalSync is null)
        {
            return false;
        }

        try
        {
            // Push first, so a login typed here gains its server id and is
            // recognised as the same playlist instead of being duplicated.
            var pushed = await _portalSync.PushLocalPlaylistsAsync(
                _licenseClient,
                await _identityService.GetOrCreateAsync(),
                state);

            // The pull runs after the push so that it sees the server ids the push just assigned.
            var pulled = await _portalSync.SyncAsync(state);
            // The counts decide whether RefreshLicenseAsync reloads the cards; for example, 0
            // pushed and 2 pulled gives true.
            return pulled > 0 || pushed > 0;
        }
        catch (Exception ex) when (ex is IOException
            or InvalidOperationException or HttpRequestException)
        {
            // Only the filtered exception types are reported here. Other exceptions propagate to
            // RefreshLicenseAsync, which then shows the portal as offline.
            Status = "Playlists from weldaro.example could not be applied: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Shown as checking until the first ping or licence check reports a result.
    /// </summary>
    private PortalHealth _portal = PortalHealth.Checking;
    private DateTimeOffset? _portalCheckedAt;

    /// <summary>Health of the live portal connection.</summary>
    public PortalHealth Portal
    {
        get => _portal;
        private set
        {
            if (!Set(ref _portal, value))
            {
                return;
            }

            Raise(nameof(PortalLabel));
        }
    }

    public string PortalLabel => Portal switch
    {
        PortalHealth.Online => "Online",
        PortalHealth.Offline => "Unreachable",
        _ => "Checking…",
    };

    /// <summary>
    /// _portalCheckedAt is set by the polling loop and by the licence check, and raising
    /// PortalCheckedLabel is left to those callers.
    /// </summary>
    public string PortalCheckedLabel => _portalCheckedAt is { } at
        ? $"Last checked: {at.ToLocalTime():MMM d, yyyy h:mm:ss tt}"
        : "Not checked yet";

    /// <summary>How often the connection is tested while this page is open.</summary>
    private static readonly TimeSpan HealthInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Wired in the constructor; several are RelayCommand or AsyncRelayCommand instances whose
    /// CanExecute is re-raised by RaiseActivationState and RaiseSelectionCommands.
    /// </summary>
    public ICommand OpenCommand { get; }
    public ICommand SelectCommand { get; }
    public ICommand AddPlaylistCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand TestPortalCommand { get; }
    public ICommand EditPlaylistCommand { get; }
    public ICommand DeletePlaylistCommand { get; }
    public ICommand EditCardCommand { get; }
    public ICommand DeleteCardCommand { get; }
    public ICommand ReorderCommand { get; }
    public ICommand MoveLeftCommand { get; }
    public ICommand MoveRightCommand { get; }
    public ICommand SubmitKeyCommand { get; }
    public ICommand OpenPortalCommand { get; }
    public ICommand CopyDeviceIdCommand { get; }
    public ICommand CopyDeviceKeyCommand { get; }

    /// <summary>
    /// Starts re-checking the portal and updates <see cref="Portal"/>, so the
    /// badge shows whether the app is really connected to the website.
    /// </summary>
    public void StartHealthPolling()
    {
        // A second call while polling is running would start a parallel loop, so it is ignored.
        if (_polling is not null)
        {
            return;
        }

        _polling = new CancellationTokenSource();
        // The loop is not awaited; it ends through the token that StopHealthPolling cancels.
        _ = PollHealthAsync(_polling.Token);
    }

    /// <summary>Stops polling when the page is no longer visible.</summary>
    public void StopHealthPolling()
    {
        if (_polling is null)
        {
            return;
        }

        // Cancelling makes the pending ping or timer wait throw OperationCanceledException, which
        // PollHealthAsync absorbs.
        _polling.Cancel();
        _polling.Dispose();
        _polling = null;
    }

    /// <summary>Re-reads the saved playlists from storage.</summary>
    public Task ReloadPlaylistsAsync() => LoadPlaylistsAsync();

    private async Task PollHealthAsync(CancellationToken cancellationToken)
    {
        // Disposed when the loop exits, which stops the timer.
        using var timer = new PeriodicTimer(HealthInterval);

        // One check straight away, then only every HealthInterval — no point
        // hammering the server from a page that is simply sitting there.
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The ping runs before the first timer wait, so the badge updates as soon as
                // polling starts.
                Portal = await _licenseClient.PingAsync(cancellationToken);
                _portalCheckedAt = DateTimeOffset.Now;
                Raise(nameof(PortalCheckedLabel));

                // WaitForNextTickAsync returns false once the timer is disposed, which also ends
                // the loop.
                if (!await timer.WaitForNextTickAsync(cancellationToken))
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Leaving the page stops polling; that is not an error.
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => Set(ref _isBusy, value);
    }

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    /// <summary>The device's ID, shown to the user and used for the link.</summary>
    public string DeviceId
    {
        get => _deviceId;
        private set => Set(ref _deviceId, value);
    }

    /// <summary>The code the user types at the portal.</summary>
    public string DeviceKey
    {
        get => _deviceKey;
        private set => Set(ref _deviceKey, value);
    }

    /// <summary>
    /// Holds the activation link for the device. OpenPortal launches it, and a fallback address is
    /// used while it is still null.
    /// </summary>
    public string? QrPayload
    {
        get => _qrPayload;
        private set => Set(ref _qrPayload, value);
    }

    /// <summary>The host the QR code points at, shown under it as a visible fallback.</summary>
    public string ActivePortal => "https://www.weldaro.example";

    /// <summary>
    /// Typed by the user; ActivateAsync clears it after a successful activation.
    /// </summary>
    public string ActivationKey
    {
        get => _activationKey;
        set => Set(ref _activationKey, value);
    }

    /// <summary>
    /// While this is true, OpenAsync only selects the clicked card instead of opening it.
    /// </summary>
    public bool IsReordering
    {
        get => _isReordering;
        private set
        {
            if (!Set(ref _isReordering, value))
            {
                return;
            }

            Raise(nameof(ReorderLabel));
        }
    }

    public string ReorderLabel => IsReordering ? "Done reordering" : "Reorder playlists";

    /// <summary>
    /// Assigned by RefreshLicenseAsync after the expiry and check time, so PlanDetail reads the new
    /// values when this setter raises it.
    /// </summary>
    public LicenseStatus Plan
    {
        get => _plan;
        private set
        {
            if (!Set(ref _plan, value))
            {
                return;
            }

            Raise(nameof(PlanLabel));
            Raise(nameof(IsPremium));
            Raise(nameof(ShowActivationKey));
            Raise(nameof(ShowPlanDetails));
            Raise(nameof(PlanDetail));
        }
    }

    /// <summary>
    /// A block overrides the plan name. Unknown and any unlisted status read as not activated.
    /// </summary>
    public string PlanLabel => IsBlocked ? "BLOCKED" : Plan switch
    {
        LicenseStatus.Paid => "PAID",
        LicenseStatus.Trial => "TRIAL",
        LicenseStatus.Expired => "EXPIRED",
        LicenseStatus.OfflineGrace => "OFFLINE",
        _ => "NOT ACTIVATED",
    };

    public bool IsPremium => Plan == LicenseStatus.Paid;
    public bool ShowActivationKey => !IsPremium;
    /// <summary>
    /// The `or` pattern binds to Plan, so this reads as not blocked and the plan is either paid or
    /// trial.
    /// </summary>
    public bool ShowPlanDetails => !IsBlocked && Plan is LicenseStatus.Paid or LicenseStatus.Trial;

    /// <summary>
    /// Trial and expired texts fall back to generic wording when the server sent no expiry.
    /// </summary>
    public string PlanDetail => Plan switch
    {
        LicenseStatus.Paid => "Lifetime access enabled",
        LicenseStatus.Trial => _expiresAt is { } expiry
            ? $"{DaysLeft(expiry)} · ends {expiry.ToLocalTime():d MMM yyyy}"
            : "Trial access on this device",
        LicenseStatus.Expired => _expiresAt is { } end
            ? $"Expired on {end.ToLocalTime():d MMM yyyy}"
            : "This device's access has expired",
        _ => string.Empty,
    };

    /// <summary>
    /// Rounds partial days up and counts from _checkedAt. An expiry 1.2 days after the check gives
    /// "2 days left", 0.5 gives "1 day left", and 0.3 days past gives a ceiling of 0, which reads
    /// "expired".
    /// </summary>
    private string DaysLeft(DateTimeOffset expiry)
    {
        var days = (int)Math.Ceiling((expiry - _checkedAt).TotalDays);
        return days <= 0 ? "expired" : days == 1 ? "1 day left" : $"{days} days left";
    }

    private async Task LoadAsync()
    {
        // The landing page is blank unless these refresh themselves; waiting
        // for a manual Refresh meant playlists only appeared after one.
        var identity = await _identityService.GetOrCreateAsync();
        // The identity is read before anything else so the device id, key and QR code can show
        // while the slower steps run.
        DeviceId = identity.DisplayId;
        DeviceKey = identity.DisplayCode;
        QrPayload = ActivationLink.ForDevice(identity).ToString();

        // Playlists load before the licence check, because a successful check may sync from the
        // portal and then reload them again.
        await LoadPlaylistsAsync();
        await RefreshLicenseAsync();
    }

    /// <summary>
    /// Merges the provider profiles with the playlist records, which carry sort order, lock flag
    /// and portal id per provider id. The selected card is preserved by id across the rebuild.
    /// </summary>
    private async Task LoadPlaylistsAsync()
    {
        var profiles = await _providers.GetAllAsync();
        var records = await _playlists.GetAllPlaylistsAsync();
        // ToDictionary throws on a repeated id, so the records are expected to hold one row per
        // playlist.
        var order = records.ToDictionary(playlist => playlist.Id, playlist => playlist.SortOrder);
        // Set of playlists marked as locked, looked up when each card is built.
        var locked = records.Where(playlist => playlist.IsLocked).Select(playlist => playlist.Id).ToHashSet();
        // Only records linked to the portal get an entry; cards without one get a null PortalId
        // from GetValueOrDefault.
        var portalIds = records.Where(playlist => playlist.PortalId is not null)
            .ToDictionary(playlist => playlist.Id, playlist => playlist.PortalId);
        // Captured by id because the card objects are replaced below.
        var previous = Selected?.Id;

        Playlists.Clear();
        // Profiles with no stored order sort after the others (int.MaxValue) and among themselves
        // by name, ignoring case in the current culture.
        foreach (var profile in profiles
            .OrderBy(profile => order.TryGetValue(profile.Id, out var sort) ? sort : int.MaxValue)
            .ThenBy(profile => profile.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // An unordered profile takes its insertion index as its sort order. With stored orders
            // A:0 and B:1 plus an unordered C, C is added third and gets 2.
            Playlists.Add(new PlaylistCard(
                profile,
                order.TryGetValue(profile.Id, out var sortOrder) ? sortOrder : Playlists.Count)
            {
                IsLocked = locked.Contains(profile.Id),
                PortalId = portalIds.GetValueOrDefault(profile.Id),
            });
        }

        // HasPlaylists reads Playlists.Count, and clearing and adding cards does not raise it.
        Raise(nameof(HasPlaylists));
        // Selection falls back from the previously selected id, to the card flagged active, to the
        // first card; with no cards it becomes null.
        Selected = Playlists.FirstOrDefault(card => card.Id == previous)
            ?? Playlists.FirstOrDefault(card => card.IsActive)
            ?? Playlists.FirstOrDefault();
    }

    /// <summary>
    /// Makes the card the active provider, reads the active profile back and hands it to the
    /// dashboard callback; failures end up in Status.
    /// </summary>
    private async Task OpenAsync(PlaylistCard? card)
    {
        if (card is null)
        {
            return;
        }

        // In reorder mode a click selects the card so the move buttons act on it.
        if (IsReordering)
        {
            Selected = card;
            return;
        }

        IsBusy = true;
        try
        {
            Status = "Opening " + card.Name + "…";
            // The active profile is read back after setting it; the dashboard opens only if that
            // read returns a profile.
            await _providers.SetActiveAsync(card.Id);

            var profile = await _providers.GetActiveAsync();
            if (profile is null)
            {
                Status = "That playlist could not be made active.";
                return;
            }

            await _openDashboard(profile);
        }
        catch (Exception ex)
        {
            Status = "Could not open " + card.Name + ": " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Tests the selected card with its stored credentials through the client for its provider kind
    /// and shows the client's message.
    /// </summary>
    private async Task TestPortalAsync()
    {
        var card = Selected;
        if (card is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Status = "Testing " + card.Name + "…";
            // Without stored credentials there is nothing to test with, so no client is created.
            var creds = await _providers.GetCredentialsAsync(card.Id);
            if (creds is null)
            {
                Status = card.Name + " has no stored credentials to test with.";
                return;
            }

            var client = _clients.Get(card.Kind);
            var result = await client.TestAsync(card.Profile, creds);
            Status = card.Name + ": " + result.Message;
        }
        catch (Exception ex)
        {
            Status = card.Name + " could not be reached: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The constructor stores the dependencies, builds the commands and starts loading without
    /// waiting, so it returns before identity, playlists and licence are known.
    /// </summary>
    public PlaylistLandingViewModel(
        IProviderRepository providers,
        IPlaylistRepository playlists,
        ICatalogRepository catalog,
        IProviderClientFactory clients,
        IDeviceIdentityService identityService,
        ILicenseClient licenseClient,
        Action<LicenseState> licenseUpdated,
        Func<ProviderProfile, Task> openDashboard,
        Action addPlaylist,
        Action<ProviderProfile, ProviderCredentials?> editPlaylist,
        Func<Guid, Task> playlistDeleted,
        PortalPlaylistSync? portalSync = null)
    {
        _portalSync = portalSync;
        _playlistDeleted = playlistDeleted;
        _providers = providers;
        _playlists = playlists;
        _catalog = catalog;
        _clients = clients;
        _identityService = identityService;
        _licenseClient = licenseClient;
        _licenseUpdated = licenseUpdated;
        _openDashboard = openDashboard;
        _addPlaylist = addPlaylist;
        _editPlaylist = editPlaylist;

        // The CanExecute check rejects anything that is not a card, so a null or wrong parameter
        // leaves the command disabled.
        OpenCommand = new AsyncRelayCommand(o => OpenAsync(o as PlaylistCard), o => o is PlaylistCard);
        SelectCommand = new RelayCommand(o => Selected = o as PlaylistCard);
        // The execute body checks IsActivated again and shows a hint, in case the command runs
        // while the device is locked.
        AddPlaylistCommand = new RelayCommand(_ =>
        {
            if (!IsActivated)
            {
                Status = "Activate this device on weldaro.example to add a playlist.";
                return;
            }

            _addPlaylist();
        }, _ => IsActivated);
        // Unlike the other licence actions, a refresh does not set IsBusy.
        RefreshCommand = new AsyncRelayCommand(_ => RefreshLicenseAsync());
        TestPortalCommand = new AsyncRelayCommand(_ => TestPortalAsync(), _ => Selected is not null);
        EditPlaylistCommand = new RelayCommand(_ => OpenChooser(true), _ => HasPlaylists);
        DeletePlaylistCommand = new RelayCommand(_ => OpenChooser(false), _ => HasPlaylists);
        // The casts rely on the CanExecute check above having accepted a PlaylistCard.
        EditCardCommand = new AsyncRelayCommand(o => EditAsync((PlaylistCard)o!), o => o is PlaylistCard);
        DeleteCardCommand = new AsyncRelayCommand(o => DeleteAsync((PlaylistCard)o!), o => o is PlaylistCard);
        ChooseCommand = new AsyncRelayCommand(o => ChooseAsync(o as PlaylistCard), o => o is PlaylistCard);
        CloseChooserCommand = new RelayCommand(_ => IsChooserOpen = false);
        // Toggles reorder mode; the label and the behaviour of OpenAsync follow the flag.
        ReorderCommand = new RelayCommand(_ => IsReordering = !IsReordering);
        // The direction is -1 for left and +1 for right, and CanMove keeps the move inside the
        // list.
        MoveLeftCommand = new AsyncRelayCommand(o => MoveAsync(o as PlaylistCard, -1), o => CanMove(o as PlaylistCard, -1));
        MoveRightCommand = new AsyncRelayCommand(o => MoveAsync(o as PlaylistCard, 1), o => CanMove(o as PlaylistCard, 1));
        SubmitKeyCommand = new AsyncRelayCommand(_ => ActivateAsync());
        OpenPortalCommand = new RelayCommand(_ => OpenPortal());
        // Copies the current displayed values to the system clipboard.
        CopyDeviceIdCommand = new RelayCommand(_ => System.Windows.Clipboard.SetText(DeviceId));
        CopyDeviceKeyCommand = new RelayCommand(_ => System.Windows.Clipboard.SetText(DeviceKey));

        // The task is discarded, so a failure in the identity or playlist steps is not reported
        // through Status; the licence step catches its own errors.
        _ = LoadAsync();
    }

    /// <summary>
    /// Opens the edit or delete palette; with no visible playlists it shows a status message
    /// instead.
    /// </summary>
    private void OpenChooser(bool editing)
    {
        if (!HasPlaylists)
        {
            Status = "No playlists available.";
            return;
        }

        // The mode is set before the palette opens, so the title raised by the IsChooserOpen
        // setter already matches it.
        _chooserEditing = editing;
        IsChooserOpen = true;
        // Raised again here because the setter raises nothing when the palette was already open
        // and only the mode changed.
        Raise(nameof(ChooserTitle));
    }

    /// <summary>
    /// Closes the palette first, then edits or deletes the picked card according to the mode set by
    /// OpenChooser.
    /// </summary>
    private async Task ChooseAsync(PlaylistCard? card)
    {
        if (card is null)
        {
            return;
        }

        IsChooserOpen = false;
        if (_chooserEditing)
        {
            await EditAsync(card);
        }
        else
        {
            await DeleteAsync(card);
        }
    }

    private async Task EditAsync(PlaylistCard card)
    {
        // Locked playlists are blocked before their credentials are read.
        if (card.IsLocked)
        {
            Status = "“" + card.Name + "” is locked on weldaro.example and cannot be edited here.";
            return;
        }

        // The credentials may be null; the edit callback receives them as they are.
        var credentials = await _providers.GetCredentialsAsync(card.Id);
        _editPlaylist(card.Profile, credentials);
    }

    private async Task DeleteAsync(PlaylistCard card)
    {
        // The server is the authority on what is locked — the device-code
        // playlists page is how a locked playlist gets unlocked. Enforcing it
        // only here would just mean the next licence refresh brought it back.
        if (card.IsLocked)
        {
            Status = "“" + card.Name + "” is locked on weldaro.example and cannot be deleted here. "
                + "Unlock it on the manage-device page first.";
            return;
        }

        // The prompt text tells the user that downloaded files stay on disk.
        if (MessageBox.Show(
                "Delete “" + card.Name + "” and everything cached for it?\n\n"
                + "Downloaded files are not touched.",
                "Delete playlist",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // Order matters here: portal first, then local catalog, provider, imported file and
        // callback, then re-sync and reload. A refusal by the portal returns before anything local
        // is removed.
        IsBusy = true;
        try
        {
            // A playlist that came from the portal must be removed over
            // there as well, otherwise the next licence refresh simply brings
            // it straight back. Deleting only fails if the portal refuses.
            ManagePlaylistResult? portalResult = null;
            // Only cards linked to the portal are deleted there; purely local playlists skip
            // straight to local removal.
            if (card.PortalId is { } portalId)
            {
                var identity = await _identityService.GetOrCreateAsync();
                portalResult = await _licenseClient.DeletePortalPlaylistAsync(identity, portalId);
                // The portal's lock answer is checked before its general success flag, so a locked
                // playlist gets the lock message.
                if (portalResult.Locked)
                {
                    Status = "“" + card.Name + "” is locked on weldaro.example and cannot be deleted here.";
                    return;
                }

                if (!portalResult.Success)
                {
                    // A 404 means the portal does not recognise the stored id, so the user is told
                    // to refresh and retry; any other failure shows the portal's message.
                    Status = portalResult.StatusCode == 404
                        ? "weldaro.example does not know “" + card.Name + "” by the stored id. "
                          + "Press Refresh to re-sync your playlists, then delete again."
                        : "Could not delete on weldaro.example: " + portalResult.Message;
                    return;
                }

                // Keep it removed if the refresh below drops the response.
                await _playlists.DismissPortalPlaylistAsync(card.Id);
            }

            // The cached catalog is cleared before the provider itself is deleted.
            await _catalog.ClearAsync(card.Id);
            await _providers.DeleteAsync(card.Id);

            // A login imported from disk leaves a copy inside the app's own
            // data folder; it must not be left behind with no provider.
            DeleteImportedCopy(card.Profile);

            // Runs after local removal, so the callback sees the playlist already gone from the
            // provider store.
            await _playlistDeleted(card.Id);

            // The delete response already lists what the portal still holds,
            // so the library can follow it immediately instead of waiting on a
            // separate listing request.
            if (portalResult?.Playlists is not null && _portalSync is not null && _licenseState is not null)
            {
                // Syncs from a copy of the current licence state whose playlist list is replaced
                // by the one in the delete response.
                await _portalSync.SyncAsync(_licenseState with { Playlists = portalResult.Playlists });
            }

            Status = "Deleted " + card.Name + ".";
            // The cards are rebuilt from storage, and selection falls back through the rules in
            // LoadPlaylistsAsync.
            await LoadPlaylistsAsync();
        }
        catch (Exception ex)
        {
            Status = "Could not delete " + card.Name + ": " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Deletes the file behind an M3U playlist only when it is a local file inside the app's
    /// local_playlists folder under local application data; other files are left alone.
    /// </summary>
    private void DeleteImportedCopy(ProviderProfile profile)
    {
        if (profile.Kind != ProviderKind.M3U || !profile.Endpoint.IsFile)
        {
            return;
        }

        // The folder is built from the local application data path and two fixed segments.
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "weldaRo", "local_playlists");

        var path = profile.Endpoint.LocalPath;
        // A case-insensitive prefix test decides whether the file counts as the app's own copy.
        if (!path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // File errors are swallowed so the provider removal that already happened still completes.
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // Trying to delete a file that is still being downloaded is not a
            // reason to leave the provider half-removed.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// True when the card is in the list and its neighbour in the given direction exists. With
    /// three cards, index 0 cannot move -1 and index 2 cannot move +1.
    /// </summary>
    private bool CanMove(PlaylistCard? card, int direction)
    {
        if (card is null)
        {
            return false;
        }

        var index = Playlists.IndexOf(card);
        return index >= 0 && index + direction >= 0 && index + direction < Playlists.Count;
    }

    private async Task MoveAsync(PlaylistCard? card, int direction)
    {
        // The check is repeated because the command may run after the list changed since
        // CanExecute was last queried.
        if (!CanMove(card, direction) || card is null)
        {
            return;
        }

        // ObservableCollection.Move shifts the cards in between. Moving index 1 by +1 swaps it
        // with index 2.
        var index = Playlists.IndexOf(card);
        Playlists.Move(index, index + direction);

        // Selection is by object, but re-assert it so the Move above can't drop it.
        Selected = card;
        // Persisting stores the new positions as sort orders, so LoadPlaylistsAsync restores this
        // order later.
        await PersistOrderAsync();
        // Move-left and move-right availability depends on the card's new index.
        RaiseSelectionCommands();
    }

    /// <summary>
    /// Moves <paramref name="moved"/> to <paramref name="targetIndex"/> in the
    /// collection and persists the new order. Used by drag-and-drop in the view;
    /// the button commands cover single steps.
    /// </summary>
    public async Task ReorderAsync(PlaylistCard moved, int targetIndex)
    {
        if (moved is null)
        {
            return;
        }

        // A card that is no longer in the collection, for example after a reload, is ignored.
        var currentIndex = Playlists.IndexOf(moved);
        if (currentIndex < 0)
        {
            return;
        }

        // An out-of-range drop target is pulled into the list. With four cards, a target of 9
        // becomes 3 and -2 becomes 0.
        targetIndex = Math.Clamp(targetIndex, 0, Playlists.Count - 1);
        if (currentIndex == targetIndex)
        {
            return;
        }

        // Moves the card straight to the target; the cards in between shift by one.
        Playlists.Move(currentIndex, targetIndex);

        // Keep the dragged card selected so the action row stays visible.
        Selected = moved;
        await PersistOrderAsync();
        RaiseSelectionCommands();
    }

    /// <summary>
    /// Writes each card's list index as its sort order, skipping cards whose stored value already
    /// matches, so a single swap saves two rows.
    /// </summary>
    private async Task PersistOrderAsync()
    {
        for (var position = 0; position < Playlists.Count; position++)
        {
            var card = Playlists[position];
            if (card.SortOrder == position)
            {
                continue;
            }

            card.SortOrder = position;
            // The in-memory value is updated before the store so the card matches the saved order.
            await _playlists.SetSortOrderAsync(card.Id, position);
        }
    }

    /// <summary>
    /// Checks the licence with the portal, retries once with the derived device code when the
    /// device is neither recognised nor blocked, and stores the code the server returns. It then
    /// publishes the state, syncs portal playlists and updates plan and status. A failure marks the
    /// portal as offline.
    /// </summary>
    private async Task RefreshLicenseAsync()
    {
        try
        {
            Status = "Checking with weldaro.example…";

            // The persisted device code is what the portal looks up. If that
            // comes back rejected, fall back once to the derived code — a device
            // activated before server codes existed still holds its own code —
            // and keep whichever one the server accepts.
            var identity = await _identityService.GetOrCreateAsync();
            // ToString(3) gives major.minor.build; the fixed fallback is used when the assembly
            // has no version.
            var appVersion = System.Reflection.Assembly.GetExecutingAssembly()
                .GetName().Version?.ToString(3) ?? "1.0.0";
            // The lower-cased enum name of the process architecture, such as "x64".
            var architecture = System.Runtime.InteropServices.RuntimeInformation
                .ProcessArchitecture.ToString().ToLowerInvariant();

            var state = await _licenseClient.CheckAsync(identity, appVersion, architecture);
            // A blocked answer is final, so the fallback code is tried only when the device was
            // not recognised.
            if (!state.Authenticated && !state.Blocked)
            {
                await _identityService.ResetToDerivedDeviceCodeAsync();
                identity = await _identityService.GetOrCreateAsync();
                state = await _licenseClient.CheckAsync(identity, appVersion, architecture);
            }

            // A blank code from the server leaves the stored key and QR link unchanged.
            if (!string.IsNullOrWhiteSpace(state.DeviceCode))
            {
                await _identityService.StoreServerDeviceCodeAsync(state.DeviceCode);
                DeviceKey = state.DeviceCode;
                // The link is rebuilt from the display id and the server's code, not from the
                // identity object.
                QrPayload = ActivationLink.ForDevice(identity.DisplayId, state.DeviceCode).ToString();
            }

            // The callback sees the new state before this view model's own properties are updated.
            _licenseUpdated(state);

            // The state must be stored before RaiseActivationState, because every property it
            // raises reads _licenseState.
            _licenseState = state;
            RaiseActivationState();

            // Playlists held by the portal are pulled here so they appear
            // without any manual copying.
            if (await SyncPortalPlaylistsAsync(state))
            {
                await LoadPlaylistsAsync();
            }

            // Set before Plan so the trial countdown uses this check's expiry and time.
            _expiresAt = state.ExpiresAtUtc;
            _checkedAt = state.CheckedAtUtc;
            // An unauthenticated answer shows as not activated, whatever status the server
            // reported.
            Plan = state.Authenticated ? state.Status : LicenseStatus.Unknown;
            Portal = PortalHealth.Online;
            _portalCheckedAt = DateTimeOffset.Now;
            Raise(nameof(PortalCheckedLabel));
            // A block takes precedence over the authentication result in the status text.
            Status = state.Blocked
                ? "This device is blocked"
                : state.Authenticated
                    ? "Licence checked just now"
                    : "Device key was not accepted";
        }
        catch (Exception exception)
        {
            Status = "Could not check licence: " + exception.Message;
            // Any exception from the check or the sync, including one not filtered there, marks
            // the portal as unreachable.
            Portal = PortalHealth.Offline;
            _portalCheckedAt = DateTimeOffset.Now;
            Raise(nameof(PortalCheckedLabel));
        }
    }

    /// <summary>
    /// Sends the typed key with the device identity, shows the server's message, and on success
    /// clears the key and re-checks the licence.
    /// </summary>
    private async Task ActivateAsync()
    {
        // A blank key is rejected before any request is made.
        if (string.IsNullOrWhiteSpace(ActivationKey))
        {
            Status = "Enter an activation key.";
            return;
        }

        IsBusy = true;
        try
        {
            Status = "Activating device…";
            var identity = await _identityService.GetOrCreateAsync();
            var appVersion = System.Reflection.Assembly.GetExecutingAssembly()
                .GetName().Version?.ToString(3) ?? "1.0.0";
            var architecture = System.Runtime.InteropServices.RuntimeInformation
                .ProcessArchitecture.ToString().ToLowerInvariant();

            // The same version and architecture strings are sent as in the licence check.
            var result = await _licenseClient.ActivateAsync(
                identity, ActivationKey, appVersion, architecture);

            Status = result.Message;
            // On failure the key stays in the box so the user can correct it.
            if (!result.IsSuccess)
            {
                return;
            }

            ActivationKey = string.Empty;
            // The re-check runs while IsBusy is still true, and it updates the plan, lock state
            // and playlists.
            await RefreshLicenseAsync();
        }
        catch (Exception exception)
        {
            Status = "Could not activate: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Opens the activation link in the default handler through the shell; while no link is known,
    /// a fixed activation page is opened.
    /// </summary>
    private void OpenPortal() =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            QrPayload ?? "https://www.weldaro.example/#activate-device") { UseShellExecute = true });

    /// <summary>
    /// Re-queries the commands whose availability depends on the selected card or on the card's
    /// position in the list.
    /// </summary>
    private void RaiseSelectionCommands()
    {
        (TestPortalCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (EditPlaylistCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (DeletePlaylistCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (MoveLeftCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (MoveRightCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }
}
