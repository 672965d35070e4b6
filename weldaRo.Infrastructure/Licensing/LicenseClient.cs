using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;

namespace weldaRo.Infrastructure.Licensing;

/// <summary>
/// The licence portal's JSON API under /api. Every call names the device by its hardware address,
/// its shown device code and its installation id; the portal alone decides what the licence is.
/// </summary>
public sealed class LicenseClient : ILicenseClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly Uri _portal;

    public LicenseClient(HttpClient httpClient)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        _http = httpClient;
        _portal = httpClient.BaseAddress ?? new Uri(ActivationLink.PortalBase);
    }

    public async Task<LicenseState> CheckAsync(
        DeviceIdentity identity,
        string applicationVersion,
        string architecture,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var (status, reply) = await PostAsync<CheckReply>(
            "api/device/check",
            new CheckRequest(Device(identity), applicationVersion, architecture),
            cancellationToken).ConfigureAwait(false);

        // An answer that is not a licence is treated like no answer: the caller keeps its last
        // state and reports the portal offline.
        if (status != HttpStatusCode.OK || reply is null)
        {
            throw new HttpRequestException($"The licence portal answered {(int)status} to the licence check.", null, status);
        }

        return new LicenseState(
            ParseStatus(reply.Status),
            DateTimeOffset.UtcNow,
            reply.ExpiresAtUtc,
            reply.OfflineGraceUntilUtc,
            reply.SignedPayload,
            reply.DeviceCode,
            reply.Authenticated,
            reply.Playlists,
            reply.Blocked,
            reply.BlockMessage);
    }

    public async Task<ActivationResult> ActivateAsync(
        DeviceIdentity identity,
        string activationKey,
        string applicationVersion,
        string architecture,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var (status, reply) = await PostAsync<ActivationReply>(
            "api/device/activate",
            new ActivationRequest(Device(identity), activationKey.Trim(), applicationVersion, architecture),
            cancellationToken).ConfigureAwait(false);

        // A refusal comes with the portal's reason, which the caller shows as it is.
        return new ActivationResult(
            status == HttpStatusCode.OK && reply?.Success == true,
            reply?.Message ?? $"The licence portal answered {(int)status}.");
    }

    public async Task<ManagePlaylistResult> DeletePortalPlaylistAsync(
        DeviceIdentity identity,
        string portalPlaylistId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var answer = await PostAsync<ManageReply>(
            "api/playlists/delete",
            new DeleteRequest(Device(identity), portalPlaylistId),
            cancellationToken).ConfigureAwait(false);
        return ToResult(answer);
    }

    public async Task<ManagePlaylistResult> SavePortalPlaylistAsync(
        DeviceIdentity identity,
        PortalPlaylist playlist,
        bool isUpdate,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(playlist);
        var answer = await PostAsync<ManageReply>(
            "api/playlists/save",
            new SaveRequest(Device(identity), playlist, isUpdate),
            cancellationToken).ConfigureAwait(false);
        return ToResult(answer);
    }

    public async Task<PortalHealth> PingAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _http.GetAsync(new Uri(_portal, "api/ping"), cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode ? PortalHealth.Online : PortalHealth.Offline;
        }
        catch (HttpRequestException)
        {
            return PortalHealth.Offline;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The client's timeout, not the caller, ended the request: the portal did not answer.
            return PortalHealth.Offline;
        }
    }

    private async Task<(HttpStatusCode Status, T? Reply)> PostAsync<T>(string path, object request, CancellationToken cancellationToken)
        where T : class
    {
        using var response = await _http.PostAsJsonAsync(new Uri(_portal, path), request, Json, cancellationToken).ConfigureAwait(false);
        // Error pages from proxies in front of the portal are not JSON and carry no reply.
        var reply = response.Content.Headers.ContentType?.MediaType == "application/json"
            ? await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken).ConfigureAwait(false)
            : null;
        return (response.StatusCode, reply);
    }

    private static ManagePlaylistResult ToResult((HttpStatusCode Status, ManageReply? Reply) answer) => new(
        answer.Status == HttpStatusCode.OK,
        (int)answer.Status,
        answer.Status == HttpStatusCode.Locked || answer.Reply?.Locked == true,
        answer.Reply?.Message,
        answer.Reply?.Playlists);

    private static DeviceBody Device(DeviceIdentity identity) =>
        new(identity.InstallationId, identity.DisplayId, identity.DisplayCode, identity.Aliases);

    // The portal spells states in snake case ("offline_grace"); a state this app does not know,
    // such as "not_activated", grants nothing.
    private static LicenseStatus ParseStatus(string? status) =>
        Enum.TryParse<LicenseStatus>(status?.Replace("_", string.Empty), ignoreCase: true, out var parsed)
        && Enum.IsDefined(parsed)
            ? parsed
            : LicenseStatus.Unknown;

    private sealed record DeviceBody(string InstallationId, string Mac, string DeviceCode, IReadOnlyList<string> Aliases);

    private sealed record CheckRequest(DeviceBody Device, string AppVersion, string Architecture);

    private sealed record ActivationRequest(DeviceBody Device, string Key, string AppVersion, string Architecture);

    private sealed record SaveRequest(DeviceBody Device, PortalPlaylist Playlist, bool Update);

    private sealed record DeleteRequest(DeviceBody Device, string Id);

    private sealed record CheckReply(
        string? Status,
        bool Authenticated,
        string? DeviceCode,
        DateTimeOffset? ExpiresAtUtc,
        DateTimeOffset? OfflineGraceUntilUtc,
        string? SignedPayload,
        bool Blocked,
        string? BlockMessage,
        IReadOnlyList<PortalPlaylist>? Playlists);

    private sealed record ActivationReply(bool Success, string? Message);

    private sealed record ManageReply(string? Message, bool Locked, IReadOnlyList<PortalPlaylist>? Playlists);
}
