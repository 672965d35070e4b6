/*
 * Backs the provider setup form, whose bound text fields Test and Save both turn into a profile
 * and credentials through Build and check with ProviderValidation, stopping with the joined
 * problems as Status if any are found. Test passes the pair to the client for the selected kind.
 * Save first copies a local M3U file into the per-user import folder unless it is already there,
 * then stores the pair and awaits the completion callback. When an existing profile is passed in,
 * its fields prefill the form and Build reuses its id instead of creating a new one. IsBusy stays
 * true while either async command runs.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using weldaRo.App.Mvvm;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using weldaRo.Core.Validation;
using weldaRo.Protocols;
using weldaRo.Protocols.Stalker;
using Microsoft.Win32;

namespace weldaRo.App.ViewModels;

public sealed partial class ProviderSetupViewModel : ObservableObject
{
    private readonly IProviderRepository _providers;
    private readonly ICatalogRepository _catalog;
    private readonly IProviderClientFactory _clients;
    private readonly Func<ProviderProfile, Task> _completed;
    private ProviderKind _selectedKind;
    private bool _isBusy;
    /// <summary>
    /// Set only when a profile is being edited; null means a new provider, in which case Build
    /// creates a fresh Guid.
    /// </summary>
    private readonly Guid? _editingId;
    private string _profileName = string.Empty;
    private string _serverUrl = string.Empty;
    private string _username = string.Empty;
    private string _password = string.Empty;
    private string _portalMac = string.Empty;
    private string _serial = string.Empty;
    private string _deviceId = string.Empty;
    private string _deviceId2 = string.Empty;
    private string _signature = string.Empty;
    private string _epgUrl = string.Empty;
    private string _userAgent = string.Empty;
    private string _status = "Choose a provider and enter the account details supplied to you.";

    public ProviderSetupViewModel(IProviderRepository providers, ICatalogRepository catalog, IProviderClientFactory clients, Func<ProviderProfile, Task> completed, ProviderProfile? editing = null, ProviderCredentials? editingCredentials = null)
    {
        _providers = providers; _catalog = catalog; _clients = clients; _completed = completed;
        // The command parameter must be a string naming a ProviderKind member, otherwise
        // Enum.Parse throws.
        SelectKindCommand = new RelayCommand(value => SelectedKind = Enum.Parse<ProviderKind>((string)value!));
        TestCommand = new AsyncRelayCommand(_ => TestAsync());
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync());
        GenerateMacCommand = new RelayCommand(_ => GenerateMac());
        CopyMacCommand = new RelayCommand(_ => { if (!string.IsNullOrWhiteSpace(PortalMac)) Clipboard.SetText(PortalMac); });
        BrowseCommand = new RelayCommand(_ => Browse());
        // For a new provider every field keeps its empty default and the initial Status text.
        if (editing is null) return;
        _editingId = editing.Id;
        // Backing fields are assigned directly, so no change notifications are raised during
        // construction.
        _selectedKind = editing.Kind;
        _profileName = editing.Name;
        // For an imported M3U this is a file URI, which LocalPlaylistUri accepts again when Build
        // runs.
        _serverUrl = editing.Endpoint.ToString();
        _epgUrl = editing.EpgUrl ?? string.Empty;
        _userAgent = editing.UserAgent ?? string.Empty;
        // The signature is restored with the rest, so saving without retyping it keeps the stored one.
        if (editingCredentials is { } credentials)
        {
            _username = credentials.Username ?? string.Empty; _password = credentials.Password ?? string.Empty; _portalMac = credentials.PortalMac ?? string.Empty;
            _serial = credentials.SerialNumber ?? string.Empty; _deviceId = credentials.DeviceId ?? string.Empty; _deviceId2 = credentials.DeviceId2 ?? string.Empty;
            _signature = credentials.Signature ?? string.Empty;
        }
        _status = $"Editing {editing.Name}. Saving re-authenticates and reloads its catalog.";
    }

    public bool IsEditing => _editingId is not null;
    public string SaveLabel => IsEditing ? "Save changes" : "Save provider";

    /// <summary>
    /// Set returns false when the kind is unchanged, so the dependent flags are re-raised only on a
    /// real change.
    /// </summary>
    public ProviderKind SelectedKind { get => _selectedKind; set { if (Set(ref _selectedKind, value)) { Raise(nameof(IsXtream)); Raise(nameof(IsStalker)); Raise(nameof(IsM3U)); Raise(nameof(UsesUsername)); } } }
    public bool IsXtream => SelectedKind == ProviderKind.Xtream;
    public bool IsStalker => SelectedKind == ProviderKind.Stalker;
    public bool IsM3U => SelectedKind == ProviderKind.M3U;
    /// <summary>
    /// True for every kind except Stalker.
    /// </summary>
    public bool UsesUsername => !IsStalker;
    public string ProfileName { get => _profileName; set => Set(ref _profileName, value); }
    public string ServerUrl { get => _serverUrl; set => Set(ref _serverUrl, value); }
    public string Username { get => _username; set => Set(ref _username, value); }
    public string Password { get => _password; set => Set(ref _password, value); }
    public string PortalMac { get => _portalMac; set => Set(ref _portalMac, value); }
    public string SerialNumber { get => _serial; set => Set(ref _serial, value); }
    public string DeviceId { get => _deviceId; set => Set(ref _deviceId, value); }
    public string DeviceId2 { get => _deviceId2; set => Set(ref _deviceId2, value); }
    public string Signature { get => _signature; set => Set(ref _signature, value); }
    public string EpgUrl { get => _epgUrl; set => Set(ref _epgUrl, value); }
    public string UserAgent { get => _userAgent; set => Set(ref _userAgent, value); }
    public string Status { get => _status; private set => Set(ref _status, value); }
    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }

    public ICommand SelectKindCommand { get; }
    public ICommand TestCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand GenerateMacCommand { get; }
    public ICommand CopyMacCommand { get; }
    public ICommand BrowseCommand { get; }

    private void Browse()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose an M3U playlist",
            Filter = "M3U playlists (*.m3u;*.m3u8)|*.m3u;*.m3u8|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        // Cancelling leaves everything unchanged. The filter also offers All files, so the
        // extension is checked again here, and .txt is accepted as well.
        if (dialog.ShowDialog() != true) return;
        string chosen = Path.GetFileName(dialog.FileName);
        if (!chosen.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase) &&
            !chosen.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) &&
            !chosen.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
        {
            Status = "Please select a valid .m3u or .m3u8 playlist file.";
            return;
        }

        SelectedKind = ProviderKind.M3U;
        ServerUrl = new Uri(dialog.FileName).AbsoluteUri;
        // A name the user already typed is kept. Otherwise "Sports.M3U8" becomes "Sports", because
        // the pattern ignores case, and a file named just ".m3u" leaves nothing, so the default
        // name is used.
        if (string.IsNullOrWhiteSpace(ProfileName))
        {
            string name = System.Text.RegularExpressions.Regex.Replace(chosen, @"(?i)\.(m3u8?|txt)$", string.Empty).Trim();
            ProfileName = name.Length == 0 ? "Local M3U Playlist" : name;
        }
        // No copy is made here; SaveAsync does the import.
        Status = $"{chosen} selected. It is copied into weldaRo when you save, so moving the original will not break it.";
    }

    private async Task TestAsync()
    {
        IsBusy = true;
        try
        {
            // A malformed address makes Build throw, and the catch reports it as a connection
            // failure.
            var (profile, credentials) = Build();
            var problems = ProviderValidation.Validate(profile, credentials);
            if (problems.Count > 0) { Status = string.Join(" ", problems); return; }
            Status = "Testing secure connection…";
            // The client is chosen by the same SelectedKind that Build used to parse the endpoint.
            var result = await _clients.Get(SelectedKind).TestAsync(profile, credentials);
            Status = result.Message;
        }
        catch (Exception ex) { Status = $"Connection failed: {ex.Message}"; }
        finally { IsBusy = false; }
    }

    private async Task SaveAsync()
    {
        IsBusy = true;
        try
        {
            var (profile, credentials) = Build();
            var problems = ProviderValidation.Validate(profile, credentials);
            if (problems.Count > 0) { Status = string.Join(" ", problems); return; }

            // Only a local file outside the import folder is copied, so re-saving an already
            // imported playlist skips the copy.
            if (profile.Kind == ProviderKind.M3U && profile.Endpoint.IsFile && !IsImported(profile.Endpoint))
            {
                Status = "Importing playlist…";
                // The copy is named by profile id. Editing a profile and picking a new file
                // therefore overwrites its earlier copy.
                profile = profile with { Endpoint = await ImportAsync(profile.Endpoint, profile.Id) };
            }
            Status = "Saving playlist…";
            // If storing fails, the completion callback is not called and Status shows the error.
            await _providers.SaveAsync(profile, credentials);
            await _completed(profile);
        }
        catch (Exception ex) { Status = $"Could not save playlist: {ex.Message}"; }
        finally { IsBusy = false; }
    }

    private (ProviderProfile Profile, ProviderCredentials Credentials) Build()
    {
        // The default arm covers M3U. Local paths become file URIs, and anything else must be an
        // absolute URI or new Uri throws.
        Uri endpoint = SelectedKind switch
        {
            ProviderKind.Xtream => ProviderUrl.NormalizeBase(ServerUrl, allowInsecureLocalNetwork: true),
            ProviderKind.Stalker => ProviderUrl.ParseStalkerPortal(ServerUrl),
            _ => LocalPlaylistUri(ServerUrl) ?? new Uri(ServerUrl, UriKind.Absolute)
        };
        // A blank EPG URL or user agent is stored as null rather than an empty string.
        var profile = new ProviderProfile(_editingId ?? Guid.NewGuid(), ProfileName.Trim(), SelectedKind, endpoint, string.IsNullOrWhiteSpace(EpgUrl) ? null : EpgUrl.Trim(), string.IsNullOrWhiteSpace(UserAgent) ? null : UserAgent.Trim(), true, null);
        // The password is the only value not trimmed, so its leading or trailing spaces are kept.
        var credentials = new ProviderCredentials(Username.Trim(), Password, PortalMac.Trim(), SerialNumber.Trim(), DeviceId.Trim(), DeviceId2.Trim(), Signature.Trim());
        return (profile, credentials);
    }

    private static string ImportFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "weldaRo", "local_playlists");

    /// <summary>
    /// A case-insensitive prefix test on the local path decides whether the file already lives in
    /// the import folder.
    /// </summary>
    private static bool IsImported(Uri file) => file.LocalPath.StartsWith(ImportFolder, StringComparison.OrdinalIgnoreCase);

    private static async Task<Uri> ImportAsync(Uri source, Guid playlistId, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(ImportFolder);
        // Any source not ending in .m3u8, including .txt, is saved with the .m3u extension.
        string extension = source.LocalPath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) ? ".m3u8" : ".m3u";
        string target = Path.Combine(ImportFolder, $"{playlistId:D}{extension}");
        // FileShare.ReadWrite lets the source be read while another process still has it open for
        // writing. Both streams use 64 KB buffers and asynchronous I/O.
        await using var input = new FileStream(source.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024, useAsync: true);
        await using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
        await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        // The returned URI points at the copy, and SaveAsync stores it in place of the original
        // path.
        return new Uri(target);
    }

    private static Uri? LocalPlaylistUri(string value)
    {
        // Surrounding whitespace and quotes are removed, so "\"C:\tv.m3u\"" becomes C:\tv.m3u.
        // Empty input returns null, which leaves Build's fallback to reject it.
        string candidate = value?.Trim().Trim('"') ?? string.Empty;
        if (candidate.Length == 0) return null;
        // Web URLs are absolute but not file URIs, so they fall through and yield null for Build's
        // fallback to parse.
        if (Uri.TryCreate(candidate, UriKind.Absolute, out Uri? absolute) && absolute.IsFile) return absolute;
        return Path.IsPathFullyQualified(candidate) && Uri.TryCreate(candidate, UriKind.Absolute, out Uri? local) && local.IsFile ? local : null;
    }

    private void GenerateMac()
    {
        // Replaces any typed MAC with one generated by StalkerPortalClient.
        PortalMac = StalkerPortalClient.GenerateMac();
    }
}
