using Microsoft.Data.Sqlite;
using weldaRo.Infrastructure.Playback;
using weldaRo.Infrastructure.Settings;
using weldaRo.Infrastructure.Storage;
using weldaRo.Stubs.CredentialVault;

namespace weldaRo.Tests.Protocols;

/// <summary>
/// The stores App.cs registers (SqliteStore, LiveCatalogCache over it, JsonSettingsStore) on a
/// temporary folder, which is deleted when the test is done.
/// </summary>
internal sealed class TempStores : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("weldaRo-stores-").FullName;

    public TempStores()
    {
        Sqlite = new SqliteStore(new MemoryCredentialVault(), Path.Combine(_directory, "weldaRo.db"));
        Catalog = new LiveCatalogCache(Sqlite, new LiveDebugService());
        Settings = new JsonSettingsStore(Path.Combine(_directory, "settings.json"));
    }

    public SqliteStore Sqlite { get; }
    public LiveCatalogCache Catalog { get; }
    public JsonSettingsStore Settings { get; }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, recursive: true);
    }
}
