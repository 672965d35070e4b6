// Stand-in for the licence/device portal that LicenseClient calls (weldaRo.Infrastructure.Licensing),
// on loopback only. It ALWAYS REFUSES: every licence check answers that the device is not
// activated, with no expiry or grace, so no answer allows playback, and every activation key is
// refused with a message. It pairs devices by address and keeps their hosted playlists in memory,
// so checks, pings and playlist saves and deletes answer as the real portal's API would.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace weldaRo.Stubs.ProviderServer;

/// <summary>
/// Pairings are kept in one dictionary keyed by MAC address and created anew by each
/// MapLicensePortal call, so they and their playlists last only while the app runs. A device's code
/// is the first six hex digits of SHA-256 over its lowercased MAC, so the same address always gets
/// the same code. Each device's playlist list is locked for every read and write. Save and delete
/// answer 401 unless the MAC and device code match a pairing that a check made.
/// </summary>
public static class LicensePortalApi
{
    public static void MapLicensePortal(this WebApplication app)
    {
        var devices = new ConcurrentDictionary<string, PairedDevice>(StringComparer.OrdinalIgnoreCase);

        app.MapGet("/api/ping", () => Results.Json(new { status = "ok" }));

        app.MapPost("/api/device/check", (CheckRequest request) =>
        {
            // The first check pairs the address with a code the portal issues; afterwards only
            // that code is accepted for it.
            var paired = false;
            var device = devices.GetOrAdd(request.Device.Mac, mac =>
            {
                paired = true;
                return new PairedDevice(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(mac.ToLowerInvariant())))[..6]);
            });
            var authenticated = paired || string.Equals(request.Device.DeviceCode, device.Code, StringComparison.OrdinalIgnoreCase);
            lock (device.Playlists)
            {
                return Results.Json(new
                {
                    status = "not_activated",
                    authenticated,
                    deviceCode = authenticated ? device.Code : null,
                    playlists = authenticated ? device.Playlists.ToList() : null,
                });
            }
        });

        app.MapPost("/api/device/activate", (ActivationRequest request) => Results.Json(
            new { success = false, message = $"The key “{request.Key}” does not activate device {request.Device.Mac.ToUpperInvariant()}." },
            statusCode: StatusCodes.Status403Forbidden));

        app.MapPost("/api/playlists/save", (SaveRequest request) =>
        {
            if (Paired(devices, request.Device) is not { } device) return NotPaired();
            lock (device.Playlists)
            {
                var index = device.Playlists.FindIndex(playlist => playlist.Id == request.Playlist.Id);
                if (request.Update && index < 0) return Unknown(request.Playlist.Id);
                var saved = request.Playlist with { Id = request.Update ? request.Playlist.Id : Guid.NewGuid().ToString("N") };
                if (request.Update) device.Playlists[index] = saved;
                else device.Playlists.Add(saved);
                return Results.Json(new { message = $"Saved “{saved.Name}”.", locked = false, playlists = device.Playlists.ToList() });
            }
        });

        app.MapPost("/api/playlists/delete", (DeleteRequest request) =>
        {
            if (Paired(devices, request.Device) is not { } device) return NotPaired();
            lock (device.Playlists)
            {
                var removed = device.Playlists.RemoveAll(playlist => playlist.Id == request.Id);
                return removed == 0
                    ? Unknown(request.Id)
                    : Results.Json(new { message = "Deleted.", locked = false, playlists = device.Playlists.ToList() });
            }
        });
    }

    private static PairedDevice? Paired(ConcurrentDictionary<string, PairedDevice> devices, DeviceBody device) =>
        devices.TryGetValue(device.Mac, out var paired) && string.Equals(paired.Code, device.DeviceCode, StringComparison.OrdinalIgnoreCase)
            ? paired
            : null;

    private static IResult NotPaired() =>
        Results.Json(new { message = "This device is not paired with the portal." }, statusCode: StatusCodes.Status401Unauthorized);

    private static IResult Unknown(string id) =>
        Results.Json(new { message = $"No playlist with id {id}." }, statusCode: StatusCodes.Status404NotFound);

    private sealed class PairedDevice(string code)
    {
        public string Code { get; } = code;
        public List<HostedPlaylist> Playlists { get; } = [];
    }

    public sealed record DeviceBody(string InstallationId, string Mac, string DeviceCode, IReadOnlyList<string> Aliases);

    public sealed record CheckRequest(DeviceBody Device, string AppVersion, string Architecture);

    public sealed record ActivationRequest(DeviceBody Device, string Key, string AppVersion, string Architecture);

    public sealed record SaveRequest(DeviceBody Device, HostedPlaylist Playlist, bool Update);

    public sealed record DeleteRequest(DeviceBody Device, string Id);

    public sealed record HostedPlaylist(
        string Id, string Name, string Url, string PlaylistType, string? User, string? Pass, string? Mac,
        string? DeviceId, string? DeviceId2, string? SerialNumber, bool HideSmartCategories, bool IsLocked);
}
