/*
 * Stores application settings as indented JSON in one file, which defaults to a folder under the
 * user's local application data. Loading returns defaults when the file is missing. Saving
 * replaces the file only after the new content has been fully written.
 */
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using System.Text.Json;

namespace weldaRo.Infrastructure.Settings;

public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _path;

    public JsonSettingsStore(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "weldaRo", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_path)) return new AppSettings();
        await using var stream = File.OpenRead(_path);
        // A JSON null literal deserializes to null, so defaults are used.
        var loaded = await JsonSerializer.DeserializeAsync<AppSettings>(stream, Options, cancellationToken).ConfigureAwait(false) ?? new AppSettings();
        // If the external player is chosen with a blank path, LibMpv is returned instead; the
        // with-expression leaves the stored file unchanged until the next save.
        return loaded.MediaPlayer == MediaPlayerKind.External && string.IsNullOrWhiteSpace(loaded.ExternalPlayerPath)
            ? loaded with { MediaPlayer = MediaPlayerKind.LibMpv } : loaded;
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        var temporary = _path + ".tmp";
        // The using block closes the stream before the move, and a failed or cancelled write
        // leaves the previous settings file intact.
        await using (var stream = File.Create(temporary))
            await JsonSerializer.SerializeAsync(stream, settings, Options, cancellationToken).ConfigureAwait(false);
        File.Move(temporary, _path, overwrite: true);
    }
}
