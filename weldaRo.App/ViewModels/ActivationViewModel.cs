/*
 * Loads the device identity, shows its ID, code and activation link, then asks the licence client
 * for the device's licence state and mirrors it into bindable properties. The constructor starts
 * LoadAsync, which fills the identity fields and then runs RefreshAsync. RefreshAsync passes each
 * state to the _updated callback and then sets Plan, IsBlocked, Portal and Status. ActivateAsync
 * sends a typed key and refreshes after a success. A separate timer loop, started and stopped by
 * the host, keeps Portal current between refreshes.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using weldaRo.App.Mvvm;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;

namespace weldaRo.App.ViewModels;

/// <summary>State for the activation screen: pairing code, QR link and the portal link state.</summary>
public sealed class ActivationViewModel : ObservableObject
{
    /// <summary>
    /// Gap between pings in PollHealthAsync; the first ping runs at once, not after one interval.
    /// </summary>
    private static readonly TimeSpan HealthInterval = TimeSpan.FromSeconds(30);

    private readonly IDeviceIdentityService _identityService;
    private readonly ILicenseClient _licenseClient;
    /// <summary>
    /// Receives every licence state RefreshAsync obtains, before this view model's own properties
    /// change.
    /// </summary>
    private readonly Action<LicenseState> _updated;

    /// <summary>
    /// Non-null only while polling runs, so it also serves as the started flag.
    /// </summary>
    private CancellationTokenSource? _polling;

    /// <summary>
    /// Placeholder texts stay visible until LoadAsync and RefreshAsync replace them.
    /// </summary>
    private string _deviceId = "Loading…";
    private string _deviceCode = "------";
    private string? _qrPayload;
    private string _status = "Checking license…";
    private string _activationKey = string.Empty;
    private LicenseStatus _plan = LicenseStatus.Unknown;
    private PortalHealth _portal = PortalHealth.Checking;
    private DateTimeOffset? _expiresAt;
    private bool _isBlocked;

    public ActivationViewModel(
        IDeviceIdentityService identityService,
        ILicenseClient licenseClient,
        Action<LicenseState> updated)
    {
        _identityService = identityService;
        _licenseClient = licenseClient;
        _updated = updated;

        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync());
        CopyIdCommand = new RelayCommand(_ => Clipboard.SetText(DeviceId));
        CopyCodeCommand = new RelayCommand(_ => Clipboard.SetText(DeviceCode));
        // Disabled until QrPayload is set; the QrPayload setter raises CanExecuteChanged so the
        // button enables once a link exists.
        CopyLinkCommand = new RelayCommand(_ => Clipboard.SetText(QrPayload ?? string.Empty), _ => QrPayload is not null);
        // With no payload yet, OpenPortal opens its fixed fallback address instead.
        OpenPortalCommand = new RelayCommand(_ => OpenPortal(QrPayload));
        SubmitKeyCommand = new AsyncRelayCommand(_ => ActivateAsync());

        // Loading starts without being awaited, so the constructor returns while the placeholders
        // are still shown.
        _ = LoadAsync();
    }

    public string DeviceId
    {
        get => _deviceId;
        private set => Set(ref _deviceId, value);
    }

    public string DeviceCode
    {
        get => _deviceCode;
        private set => Set(ref _deviceCode, value);
    }

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    /// <summary>Typed fallback for when the QR cannot be scanned.</summary>
    public string ActivationKey
    {
        get => _activationKey;
        set => Set(ref _activationKey, value);
    }

    public string? QrPayload
    {
        get => _qrPayload;
        private set
        {
            // Set returns false for an unchanged value, which skips re-evaluating the copy
            // command.
            if (!Set(ref _qrPayload, value)) return;
            (CopyLinkCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public LicenseStatus Plan
    {
        get => _plan;
        private set
        {
            // PlanLabel, PlanDetail and IsActivated all derive from Plan, so each is re-raised.
            if (!Set(ref _plan, value)) return;
            Raise(nameof(PlanLabel));
            Raise(nameof(PlanDetail));
            Raise(nameof(IsActivated));
        }
    }

    public PortalHealth Portal
    {
        get => _portal;
        private set
        {
            if (!Set(ref _portal, value)) return;
            Raise(nameof(PortalLabel));
        }
    }

    /// <summary>
    /// Portal reported this device as blocked; PlanLabel then reads "BLOCKED".
    /// </summary>
    public bool IsBlocked
    {
        get => _isBlocked;
        private set
        {
            // Same equality guard as Set, done by hand so PlanLabel can be raised as well.
            if (_isBlocked == value) return;
            _isBlocked = value;
            Raise(nameof(IsBlocked));
            Raise(nameof(PlanLabel));
        }
    }

    /// <summary>
    /// Blocked overrides every plan: Plan Paid with IsBlocked true still reads BLOCKED.
    /// </summary>
    public string PlanLabel => IsBlocked ? "BLOCKED" : Plan switch
    {
        LicenseStatus.Paid => "PREMIUM",
        LicenseStatus.Trial => "TRIAL",
        LicenseStatus.Expired => "EXPIRED",
        LicenseStatus.OfflineGrace => "OFFLINE",
        _ => "NOT ACTIVATED"
    };

    /// <summary>
    /// Reads _expiresAt, which has no notifying setter, so RefreshAsync raises PlanDetail itself
    /// after storing the date.
    /// </summary>
    public string PlanDetail => Plan switch
    {
        LicenseStatus.Paid => "Full access on this device",
        LicenseStatus.Trial => _expiresAt is { } t
            ? $"Trial ends {t.ToLocalTime():d MMMM yyyy}"
            : "Trial access on this device",
        LicenseStatus.Expired => _expiresAt is { } e
            ? $"Expired on {e.ToLocalTime():d MMMM yyyy}. Enter a key or activate on the portal to continue."
            : "Enter a key or activate on the portal to continue",
        LicenseStatus.OfflineGrace => "Running on the last known licence until the portal answers",
        _ => "Scan the code or enter a key to activate this device"
    };

    /// <summary>
    /// Expired, OfflineGrace and Unknown all count as not activated.
    /// </summary>
    public bool IsActivated => Plan is LicenseStatus.Trial or LicenseStatus.Paid;

    public string PortalLabel => Portal switch
    {
        PortalHealth.Online => "Portal online",
        PortalHealth.Offline => "Portal unreachable",
        _ => "Checking portal…"
    };

    public ICommand RefreshCommand { get; }
    public ICommand CopyIdCommand { get; }
    public ICommand CopyCodeCommand { get; }
    public ICommand CopyLinkCommand { get; }
    public ICommand OpenPortalCommand { get; }
    public ICommand SubmitKeyCommand { get; }

    public void StartHealthPolling()
    {
        // A second start while a loop runs is ignored, so only one loop pings at a time.
        if (_polling is not null) return;
        _polling = new CancellationTokenSource();
        _ = PollHealthAsync(_polling.Token);
    }

    public void StopHealthPolling()
    {
        if (_polling is null) return;
        // Cancelling ends the loop through OperationCanceledException, which PollHealthAsync
        // catches.
        _polling.Cancel();
        _polling.Dispose();
        _polling = null;
    }

    private async Task LoadAsync()
    {
        var identity = await _identityService.GetOrCreateAsync();
        DeviceId = identity.DisplayId;
        DeviceCode = identity.DisplayCode;
        // First link from the local identity; RefreshAsync replaces it if the server returns its
        // own device code.
        QrPayload = ActivationLink.ForDevice(identity).ToString();
        await RefreshAsync();
    }

    private async Task PollHealthAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(HealthInterval);
            // Do-while pings once immediately, then after each tick until the token is cancelled.
            do
            {
                Portal = await _licenseClient.PingAsync(cancellationToken);
            }
            while (await timer.WaitForNextTickAsync(cancellationToken));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RefreshAsync()
    {
        try
        {
            Status = "Checking with portal.example…";
            var identity = await _identityService.GetOrCreateAsync();
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
            var architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
            var state = await _licenseClient.CheckAsync(identity, version, architecture);
            // When the check fails without a block, the identity is reset to its derived code and
            // the check runs once more; that second result is used whatever it says.
            if (!state.Authenticated && !state.Blocked)
            {
                await _identityService.ResetToDerivedDeviceCodeAsync();
                identity = await _identityService.GetOrCreateAsync();
                state = await _licenseClient.CheckAsync(identity, version, architecture);
            }

            // A server-issued code is stored and replaces both the shown code and the link; a
            // blank one leaves the local values.
            if (!string.IsNullOrWhiteSpace(state.DeviceCode))
            {
                await _identityService.StoreServerDeviceCodeAsync(state.DeviceCode);
                DeviceCode = state.DeviceCode;
                QrPayload = ActivationLink.ForDevice(identity.DisplayId, state.DeviceCode).ToString();
            }

            _updated(state);
            _expiresAt = state.ExpiresAtUtc;
            IsBlocked = state.Blocked;
            // Unauthenticated results show Unknown whatever status the server reported.
            Plan = state.Authenticated ? state.Status : LicenseStatus.Unknown;
            // Needed because Plan may not change while the expiry date did.
            Raise(nameof(PlanDetail));
            // A completed check proves the portal answered, so the health label updates without
            // waiting for the next ping.
            Portal = PortalHealth.Online;
            // Blocked is checked first, so a blocked device never reads as checked.
            Status = state.Blocked
                ? "This device is blocked"
                : state.Authenticated
                    ? "Licence checked just now"
                    : "Device key was not accepted";
        }
        catch (Exception ex)
        {
            // Any failure marks the portal offline but leaves the previous plan and blocked state
            // as they were.
            Status = $"Could not refresh: {ex.Message}";
            Portal = PortalHealth.Offline;
        }
    }

    private async Task ActivateAsync()
    {
        // A blank or whitespace key stops here without contacting the server.
        if (string.IsNullOrWhiteSpace(ActivationKey))
        {
            Status = "Enter an activation key.";
            return;
        }

        try
        {
            Status = "Activating device…";
            var identity = await _identityService.GetOrCreateAsync();
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
            var architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
            var result = await _licenseClient.ActivateAsync(identity, ActivationKey, version, architecture);
            // The server's message shows on failure too; on success RefreshAsync then overwrites
            // it with its own status.
            Status = result.Message;
            if (result.IsSuccess)
            {
                // Cleared only after success, so a rejected key stays in the box for editing.
                ActivationKey = string.Empty;
                await RefreshAsync();
            }
        }
        catch (Exception ex)
        {
            Status = $"Could not activate: {ex.Message}";
        }
    }

    /// <summary>
    /// Shell execute lets the system open the link in its default handler instead of running it as
    /// a program.
    /// </summary>
    private static void OpenPortal(string? payload)
        => Process.Start(new ProcessStartInfo(payload ?? "https://www.portal.example/#activate-device")
        {
            UseShellExecute = true
        });
}
