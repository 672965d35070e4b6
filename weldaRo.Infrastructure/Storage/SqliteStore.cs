using System.Text.Json;
using Microsoft.Data.Sqlite;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;

namespace weldaRo.Infrastructure.Storage;

/// <summary>
/// The local database: providers and playlist options, the cached catalogue with the user's own
/// state kept beside it (favourites, recently viewed, resume points, category access and order),
/// and last episodes. Provider credentials go to the credential vault, never into this file.
/// </summary>
public sealed class SqliteStore : IProviderRepository, IPlaylistRepository
{
    /// <summary>
    /// WAL mode is recorded in the database file itself, so setting it once here covers every later
    /// connection. Every timestamp column holds Unix milliseconds. There are no foreign keys, so
    /// rows tied to a provider are removed by the delete methods themselves.
    /// </summary>
    private const string Schema = """
        PRAGMA journal_mode = WAL;
        CREATE TABLE IF NOT EXISTS providers (
            id TEXT PRIMARY KEY, name TEXT NOT NULL, kind INTEGER NOT NULL, endpoint TEXT NOT NULL,
            epg_url TEXT, user_agent TEXT, is_active INTEGER NOT NULL DEFAULT 0, last_refresh_utc INTEGER,
            created_at_utc INTEGER NOT NULL, updated_at_utc INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS playlist_options (
            provider_id TEXT PRIMARY KEY, is_local INTEGER NOT NULL DEFAULT 1, hide_smart_categories INTEGER NOT NULL DEFAULT 0,
            sort_order INTEGER NOT NULL DEFAULT 0, is_locked INTEGER NOT NULL DEFAULT 0, portal_id TEXT);
        CREATE TABLE IF NOT EXISTS dismissed_portal_playlists (id TEXT PRIMARY KEY);
        CREATE TABLE IF NOT EXISTS categories (
            provider_id TEXT NOT NULL, kind INTEGER NOT NULL, id TEXT NOT NULL, name TEXT NOT NULL,
            PRIMARY KEY (provider_id, kind, id));
        CREATE TABLE IF NOT EXISTS items (
            provider_id TEXT NOT NULL, kind INTEGER NOT NULL, id TEXT NOT NULL, category_id TEXT NOT NULL, name TEXT NOT NULL,
            stream_uri TEXT, artwork_uri TEXT, backdrop_uri TEXT, summary TEXT, number INTEGER, year INTEGER, rating REAL,
            duration_ms INTEGER, epg_channel_id TEXT, container_extension TEXT);
        CREATE INDEX IF NOT EXISTS ix_items_category ON items (provider_id, kind, category_id);
        CREATE INDEX IF NOT EXISTS ix_items_id ON items (provider_id, id);
        CREATE TABLE IF NOT EXISTS catalog_refresh (provider_id TEXT PRIMARY KEY, refreshed_at_utc INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS category_access (
            provider_id TEXT NOT NULL, kind INTEGER NOT NULL, category_id TEXT NOT NULL,
            is_hidden INTEGER NOT NULL, is_locked INTEGER NOT NULL, PRIMARY KEY (provider_id, kind, category_id));
        CREATE TABLE IF NOT EXISTS category_order (
            provider_id TEXT NOT NULL, kind INTEGER NOT NULL, category_id TEXT NOT NULL, position INTEGER NOT NULL,
            PRIMARY KEY (provider_id, kind, category_id));
        CREATE TABLE IF NOT EXISTS favorites (provider_id TEXT NOT NULL, item_id TEXT NOT NULL, PRIMARY KEY (provider_id, item_id));
        CREATE TABLE IF NOT EXISTS recently_viewed (
            provider_id TEXT NOT NULL, item_id TEXT NOT NULL, kind INTEGER NOT NULL, viewed_at_utc INTEGER NOT NULL,
            PRIMARY KEY (provider_id, item_id, kind));
        CREATE TABLE IF NOT EXISTS resume_points (
            provider_id TEXT NOT NULL, item_id TEXT NOT NULL, kind INTEGER NOT NULL, progress REAL NOT NULL,
            position_ms INTEGER NOT NULL, updated_at_utc INTEGER NOT NULL, PRIMARY KEY (provider_id, item_id, kind));
        CREATE TABLE IF NOT EXISTS last_episodes (
            provider_id TEXT NOT NULL, series_id TEXT NOT NULL, episode_id TEXT NOT NULL, PRIMARY KEY (provider_id, series_id));
        """;

    // The catalogue tables hold rows that only make sense while the provider's cache exists;
    // clearing the cache or deleting the provider empties all of them.
    private static readonly string[] CatalogTables =
        ["categories", "items", "catalog_refresh", "category_access", "category_order", "favorites", "recently_viewed", "resume_points", "last_episodes"];

    /// <summary>
    /// The column order must match the ordinals read in ReadProvidersAsync.
    /// </summary>
    private const string ProviderColumns = "id, name, kind, endpoint, epg_url, user_agent, is_active, last_refresh_utc";

    /// <summary>
    /// SQLite treats a negative LIMIT as no limit, so GetItemsAsync passes -1 to get every row.
    /// When $recent is 0 the CASE yields NULL for every row, and the order falls back to rowid: the
    /// order ReplaceAsync inserted the items in. A null $category matches every category.
    /// Favourites are joined without kind, so marking an id favours it under every kind that shares
    /// that id.
    /// </summary>
    private const string ItemQuery = """
        SELECT i.id, i.name, i.kind, i.category_id, i.stream_uri, i.artwork_uri, i.backdrop_uri, i.summary, i.number, i.year,
               i.rating, i.duration_ms, r.progress, f.item_id IS NOT NULL, i.epg_channel_id, i.container_extension, v.viewed_at_utc
        FROM items i
        LEFT JOIN resume_points r ON r.provider_id = i.provider_id AND r.item_id = i.id AND r.kind = i.kind
        LEFT JOIN favorites f ON f.provider_id = i.provider_id AND f.item_id = i.id
        LEFT JOIN recently_viewed v ON v.provider_id = i.provider_id AND v.item_id = i.id AND v.kind = i.kind
        WHERE i.provider_id = $provider AND i.kind = $kind AND ($category IS NULL OR i.category_id = $category)
          AND ($favorites = 0 OR f.item_id IS NOT NULL) AND ($recent = 0 OR v.viewed_at_utc IS NOT NULL)
        ORDER BY CASE WHEN $recent = 1 THEN v.viewed_at_utc END DESC, i.rowid
        LIMIT $limit
        """;

    private readonly ICredentialVault _vault;
    private readonly string _databasePath;
    private readonly string _connectionString;

    public SqliteStore(ICredentialVault vault, string? databasePath = null)
    {
        ArgumentNullException.ThrowIfNull(vault);
        _vault = vault;
        _databasePath = databasePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "weldaRo", "weldaRo.db");
        // GetFullPath makes sure a bare file name still yields a directory to create. Without it,
        // GetDirectoryName would return an empty string and CreateDirectory would throw.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_databasePath))!);
        // Every method opens its own connection. Pooling lets those opens reuse native connections
        // instead of reopening the file each time.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = _databasePath, Pooling = true }.ToString();
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = Schema;
        command.ExecuteNonQuery();
    }

    public async Task<IReadOnlyList<ProviderProfile>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // COLLATE NOCASE sorts names without regard to ASCII case.
        return await ReadProvidersAsync(Command(connection, $"SELECT {ProviderColumns} FROM providers ORDER BY name COLLATE NOCASE"), cancellationToken).ConfigureAwait(false);
    }

    public async Task<ProviderProfile?> GetActiveAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // SaveAsync and SetActiveAsync keep at most one row active. LIMIT 1 still caps the result
        // at a single profile.
        var active = await ReadProvidersAsync(Command(connection, $"SELECT {ProviderColumns} FROM providers WHERE is_active = 1 LIMIT 1"), cancellationToken).ConfigureAwait(false);
        return active.FirstOrDefault();
    }

    /// <summary>
    /// A profile saved as active becomes the only active one.
    /// </summary>
    public async Task SaveAsync(ProviderProfile profile, ProviderCredentials credentials, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(credentials);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // BeginTransactionAsync is declared to return DbTransaction, so the result is cast to the
        // SQLite type.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Other providers are deactivated inside the same transaction as the upsert, so a failed
        // save never leaves them all inactive. Saving an inactive profile leaves the other rows as
        // they are.
        if (profile.IsActive)
            await Command(connection, "UPDATE providers SET is_active = 0 WHERE id <> $id", ("$id", Key(profile.Id))).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await Command(connection, """
            INSERT INTO providers (id, name, kind, endpoint, epg_url, user_agent, is_active, last_refresh_utc, created_at_utc, updated_at_utc)
            VALUES ($id, $name, $kind, $endpoint, $epg, $agent, $active, $refresh, $now, $now)
            ON CONFLICT (id) DO UPDATE SET name = excluded.name, kind = excluded.kind, endpoint = excluded.endpoint,
                epg_url = excluded.epg_url, user_agent = excluded.user_agent, is_active = excluded.is_active,
                last_refresh_utc = excluded.last_refresh_utc, updated_at_utc = excluded.updated_at_utc
            """,
            ("$id", Key(profile.Id)), ("$name", profile.Name), ("$kind", (int)profile.Kind), ("$endpoint", profile.Endpoint.OriginalString),
            ("$epg", profile.EpgUrl), ("$agent", profile.UserAgent), ("$active", profile.IsActive),
            ("$refresh", profile.LastRefreshUtc?.ToUnixTimeMilliseconds()), ("$now", now)).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The secrets are written once the provider row stands, so a failed save leaves none behind.
        await _vault.SaveAsync(CredentialKey(profile.Id), JsonSerializer.SerializeToUtf8Bytes(credentials), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Null when the vault holds nothing for the provider.
    /// </summary>
    public async Task<ProviderCredentials?> GetCredentialsAsync(Guid providerId, CancellationToken cancellationToken = default)
    {
        var secret = await _vault.ReadAsync(CredentialKey(providerId), cancellationToken).ConfigureAwait(false);
        return secret.Length == 0 ? null : JsonSerializer.Deserialize<ProviderCredentials>(secret);
    }

    public async Task SetActiveAsync(Guid providerId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The comparison evaluates to 1 for the matching row and 0 for every other row, so one
        // statement leaves exactly one provider active. An id that matches no row leaves none
        // active.
        await Command(connection, "UPDATE providers SET is_active = (id = $id)", ("$id", Key(providerId))).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the provider with its playlist options, its cached catalogue and its encrypted
    /// credentials.
    /// </summary>
    public async Task DeleteAsync(Guid providerId, CancellationToken cancellationToken = default)
    {
        // The using block closes the connection and ends the transaction before the vault is
        // touched, so credentials are removed only after the rows are committed. If the vault
        // delete fails, the provider rows are already gone.
        await using (var connection = await OpenAsync(cancellationToken).ConfigureAwait(false))
        await using (var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
        {
            await Command(connection, "DELETE FROM providers WHERE id = $provider", ("$provider", Key(providerId))).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await Command(connection, "DELETE FROM playlist_options WHERE provider_id = $provider", ("$provider", Key(providerId))).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await DeleteCatalogAsync(connection, providerId, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        await _vault.DeleteAsync(CredentialKey(providerId), cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<PlaylistRecord>> GetAllPlaylistsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The inner join lists only providers that have a playlist_options row; a provider saved
        // without options is left out.
        await using var reader = await Command(connection, """
            SELECT p.id, p.name, p.kind, p.endpoint, o.is_local, p.is_active, o.hide_smart_categories, o.sort_order,
                   p.created_at_utc, p.updated_at_utc, o.is_locked, o.portal_id
            FROM playlist_options o JOIN providers p ON p.id = o.provider_id
            ORDER BY o.sort_order
            """).ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var records = new List<PlaylistRecord>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            records.Add(new PlaylistRecord(reader.GetGuid(0), reader.GetString(1), (ProviderKind)reader.GetInt32(2), new Uri(reader.GetString(3)),
                reader.GetBoolean(4), reader.GetBoolean(5), reader.GetBoolean(6), reader.GetInt32(7), Time(reader.GetInt64(8)), Time(reader.GetInt64(9)),
                reader.GetBoolean(10), reader.IsDBNull(11) ? null : reader.GetString(11)));
        return records;
    }

    public async Task SetPlaylistOptionsAsync(Guid playlistId, bool isLocal, bool hideSmartCategories, int sortOrder, bool locked = false, string? portalId = null, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await Command(connection, """
            INSERT INTO playlist_options (provider_id, is_local, hide_smart_categories, sort_order, is_locked, portal_id)
            VALUES ($id, $local, $hide, $sort, $locked, $portal)
            ON CONFLICT (provider_id) DO UPDATE SET is_local = excluded.is_local, hide_smart_categories = excluded.hide_smart_categories,
                sort_order = excluded.sort_order, is_locked = excluded.is_locked, portal_id = excluded.portal_id
            """,
            ("$id", Key(playlistId)), ("$local", isLocal), ("$hide", hideSmartCategories), ("$sort", sortOrder), ("$locked", locked), ("$portal", portalId))
            .ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A playlist without options yet gets a local, unlocked record holding only its order.
    /// </summary>
    public async Task SetSortOrderAsync(Guid playlistId, int sortOrder, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The insert relies on the column defaults: local, not hiding smart categories, unlocked,
        // with no portal id.
        await Command(connection, """
            INSERT INTO playlist_options (provider_id, sort_order) VALUES ($id, $sort)
            ON CONFLICT (provider_id) DO UPDATE SET sort_order = excluded.sort_order
            """, ("$id", Key(playlistId)), ("$sort", sortOrder)).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DismissPortalPlaylistAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // OR IGNORE makes dismissing the same playlist twice a no-op instead of a key violation.
        await Command(connection, "INSERT OR IGNORE INTO dismissed_portal_playlists (id) VALUES ($id)", ("$id", Key(id))).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<Guid>> GetDismissedPortalPlaylistsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var reader = await Command(connection, "SELECT id FROM dismissed_portal_playlists").ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var ids = new List<Guid>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) ids.Add(reader.GetGuid(0));
        return ids;
    }

    /// <summary>
    /// A custom order comes first (categories it does not name follow it); the rest is
    /// alphabetical. SortOrder is the position in the returned list.
    /// </summary>
    public async Task<IReadOnlyList<Category>> GetCategoriesAsync(Guid providerId, MediaKind kind, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // "o.position IS NULL" is 0 for ordered categories and 1 for the rest, which puts the
        // custom order first. The categories without a position then follow by name, ignoring
        // case.
        await using var reader = await Command(connection, """
            SELECT c.id, c.name, COALESCE(a.is_hidden, 0), COALESCE(a.is_locked, 0)
            FROM categories c
            LEFT JOIN category_access a ON a.provider_id = c.provider_id AND a.kind = c.kind AND a.category_id = c.id
            LEFT JOIN category_order o ON o.provider_id = c.provider_id AND o.kind = c.kind AND o.category_id = c.id
            WHERE c.provider_id = $provider AND c.kind = $kind
            ORDER BY o.position IS NULL, o.position, c.name COLLATE NOCASE
            """, ("$provider", Key(providerId)), ("$kind", (int)kind)).ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var categories = new List<Category>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            categories.Add(new Category(reader.GetString(0), reader.GetString(1), kind, reader.GetBoolean(2), reader.GetBoolean(3), categories.Count));
        return categories;
    }

    public Task<IReadOnlyList<MediaItem>> GetItemsAsync(Guid providerId, MediaKind kind, string? categoryId = null, CancellationToken cancellationToken = default)
        => ReadItemsAsync(providerId, kind, categoryId, false, false, -1, cancellationToken);

    /// <summary>
    /// The rows the live cache warms ahead of time: a category's first items, the favourites, or
    /// the most recently viewed first.
    /// </summary>
    public Task<IReadOnlyList<MediaItem>> GetPreloadItemsAsync(Guid providerId, MediaKind kind, string? categoryId, bool favoritesOnly, bool recentOnly, int limit, CancellationToken cancellationToken = default)
        => ReadItemsAsync(providerId, kind, categoryId, favoritesOnly, recentOnly, limit, cancellationToken);

    /// <summary>
    /// One transaction swaps the provider's categories and items; favourites, recently viewed,
    /// resume points and category access and order live in their own tables and stay.
    /// </summary>
    public async Task ReplaceAsync(Guid providerId, IReadOnlyList<Category> categories, IReadOnlyList<MediaItem> items, CancellationToken cancellationToken = default)
    {
        // Both lists are required; an empty list is allowed and leaves the provider with no
        // categories or no items.
        ArgumentNullException.ThrowIfNull(categories);
        ArgumentNullException.ThrowIfNull(items);
        var provider = Key(providerId);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Both deletes and all inserts share the transaction. If anything throws before the
        // commit, disposal rolls everything back and the previous catalogue stays.
        await Command(connection, "DELETE FROM categories WHERE provider_id = $provider", ("$provider", provider)).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await Command(connection, "DELETE FROM items WHERE provider_id = $provider", ("$provider", provider)).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        // One prepared command per table is reused for every row; a provider sends tens of thousands.
        // A category id repeated by the provider keeps its first name.
        var insertCategory = Command(connection, "INSERT OR IGNORE INTO categories (provider_id, kind, id, name) VALUES ($provider, $kind, $id, $name)",
            ("$provider", provider), ("$kind", 0), ("$id", string.Empty), ("$name", string.Empty));
        foreach (var category in categories)
        {
            insertCategory.Parameters["$kind"].Value = (int)category.Kind;
            insertCategory.Parameters["$id"].Value = category.Id;
            insertCategory.Parameters["$name"].Value = category.Name;
            await insertCategory.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // The order of these names must match the values array built for each row, index by index.
        // Adding a column means changing both lists in step.
        string[] columns = ["kind", "id", "category_id", "name", "stream_uri", "artwork_uri", "backdrop_uri", "summary", "number", "year", "rating", "duration_ms", "epg_channel_id", "container_extension"];
        var insertItem = Command(connection,
            $"INSERT INTO items (provider_id, {string.Join(", ", columns)}) VALUES ($provider, {string.Join(", ", columns.Select(column => "$" + column))})",
            [("$provider", provider), .. columns.Select(column => ("$" + column, (object?)null))]);
        foreach (var item in items)
        {
            // The duration is cast to whole milliseconds, truncating any fraction. For example,
            // 1.9 ms is stored as 1.
            object?[] values = [(int)item.Kind, item.Id, item.CategoryId, item.Name, item.StreamUri?.OriginalString, item.ArtworkUri?.OriginalString,
                item.BackdropUri?.OriginalString, item.Summary, item.Number, item.Year, item.Rating, (long?)item.Duration?.TotalMilliseconds,
                item.EpgChannelId, item.ContainerExtension];
            for (var index = 0; index < columns.Length; index++)
                insertItem.Parameters["$" + columns[index]].Value = values[index] ?? DBNull.Value;
            await insertItem.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // The refresh time is written in the same transaction, so it only ever names a catalogue
        // that was actually committed.
        await Command(connection, """
            INSERT INTO catalog_refresh (provider_id, refreshed_at_utc) VALUES ($provider, $now)
            ON CONFLICT (provider_id) DO UPDATE SET refreshed_at_utc = excluded.refreshed_at_utc
            """, ("$provider", provider), ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A category that is neither hidden nor locked needs no row, so restoring it removes the row.
    /// </summary>
    public Task SetCategoryAccessAsync(Guid providerId, string categoryId, MediaKind kind, bool hidden, bool locked, CancellationToken cancellationToken = default)
        => ExecuteAsync(hidden || locked
                ? """
                  INSERT INTO category_access (provider_id, kind, category_id, is_hidden, is_locked) VALUES ($provider, $kind, $category, $hidden, $locked)
                  ON CONFLICT (provider_id, kind, category_id) DO UPDATE SET is_hidden = excluded.is_hidden, is_locked = excluded.is_locked
                  """
                : "DELETE FROM category_access WHERE provider_id = $provider AND kind = $kind AND category_id = $category",
            cancellationToken, ("$provider", Key(providerId)), ("$kind", (int)kind), ("$category", categoryId), ("$hidden", hidden), ("$locked", locked));

    public Task ResetCategoryAccessAsync(Guid providerId, CancellationToken cancellationToken = default)
        => ExecuteAsync("DELETE FROM category_access WHERE provider_id = $provider", cancellationToken, ("$provider", Key(providerId)));

    /// <summary>
    /// OR IGNORE makes favouriting an id twice a no-op. Unfavouriting an id that was never a
    /// favourite deletes nothing.
    /// </summary>
    public Task SetFavoriteAsync(Guid providerId, string itemId, bool favorite, CancellationToken cancellationToken = default)
        => ExecuteAsync(favorite
                ? "INSERT OR IGNORE INTO favorites (provider_id, item_id) VALUES ($provider, $item)"
                : "DELETE FROM favorites WHERE provider_id = $provider AND item_id = $item",
            cancellationToken, ("$provider", Key(providerId)), ("$item", itemId));

    /// <summary>
    /// Viewing an item again overwrites its timestamp, which moves it back to the top of the recent
    /// list rather than adding a second row.
    /// </summary>
    public Task SetRecentlyViewedAsync(Guid providerId, string itemId, MediaKind kind, DateTimeOffset viewedAtUtc, CancellationToken cancellationToken = default)
        => ExecuteAsync("""
            INSERT INTO recently_viewed (provider_id, item_id, kind, viewed_at_utc) VALUES ($provider, $item, $kind, $viewed)
            ON CONFLICT (provider_id, item_id, kind) DO UPDATE SET viewed_at_utc = excluded.viewed_at_utc
            """, cancellationToken, ("$provider", Key(providerId)), ("$item", itemId), ("$kind", (int)kind), ("$viewed", viewedAtUtc.ToUnixTimeMilliseconds()));

    public async Task SetCategoryOrderAsync(Guid providerId, MediaKind kind, IReadOnlyList<string> orderedCategoryIds, CancellationToken cancellationToken = default)
    {
        // A null list throws before any connection is opened, so the stored order is left
        // untouched.
        ArgumentNullException.ThrowIfNull(orderedCategoryIds);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Clearing first means the new list fully replaces the old order for this kind; other
        // kinds keep their own order.
        await Command(connection, "DELETE FROM category_order WHERE provider_id = $provider AND kind = $kind", ("$provider", Key(providerId)), ("$kind", (int)kind))
            .ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // OR IGNORE keeps the first position of an id listed twice, so positions can have gaps.
        // For example, ["a", "b", "a", "c"] stores a=0, b=1, c=3. Only the relative order matters
        // to GetCategoriesAsync.
        var insert = Command(connection, "INSERT OR IGNORE INTO category_order (provider_id, kind, category_id, position) VALUES ($provider, $kind, $category, $position)",
            ("$provider", Key(providerId)), ("$kind", (int)kind), ("$category", string.Empty), ("$position", 0));
        // An empty list leaves no stored order, and the categories fall back to alphabetical
        // order.
        for (var position = 0; position < orderedCategoryIds.Count; position++)
        {
            insert.Parameters["$category"].Value = orderedCategoryIds[position];
            insert.Parameters["$position"].Value = position;
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task ResetCategoryOrderAsync(Guid providerId, MediaKind kind, CancellationToken cancellationToken = default)
        => ExecuteAsync("DELETE FROM category_order WHERE provider_id = $provider AND kind = $kind", cancellationToken, ("$provider", Key(providerId)), ("$kind", (int)kind));

    /// <summary>
    /// Drops the provider's cached catalogue together with its favourites, recently viewed,
    /// resume points, last episodes and category access and order.
    /// </summary>
    public async Task ClearAsync(Guid providerId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // This runs inside a transaction, so the catalogue tables are either all emptied or all
        // left as they were.
        await DeleteCatalogAsync(connection, providerId, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// DatabaseBytes is the size of the whole database file; LastRefreshUtc is the time of the
    /// provider's last ReplaceAsync.
    /// </summary>
    public async Task<CatalogCacheStatus> GetCacheStatusAsync(Guid providerId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var reader = await Command(connection, """
            SELECT (SELECT COUNT(*) FROM items WHERE provider_id = $provider AND kind = $live),
                   (SELECT COUNT(*) FROM items WHERE provider_id = $provider AND kind = $movie),
                   (SELECT COUNT(*) FROM items WHERE provider_id = $provider AND kind = $series),
                   (SELECT COUNT(*) FROM categories WHERE provider_id = $provider),
                   (SELECT page_count * page_size FROM pragma_page_count(), pragma_page_size()),
                   (SELECT refreshed_at_utc FROM catalog_refresh WHERE provider_id = $provider)
            """, ("$provider", Key(providerId)), ("$live", (int)MediaKind.Live), ("$movie", (int)MediaKind.Movie), ("$series", (int)MediaKind.Series))
            .ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        return new CatalogCacheStatus(reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2), reader.GetInt32(3), reader.GetInt64(4),
            reader.IsDBNull(5) ? null : Time(reader.GetInt64(5)));
    }

    /// <summary>
    /// Only the fields metadata enrichment supplies are written: artwork, backdrop, summary, year
    /// and rating.
    /// </summary>
    public Task UpdateMetadataAsync(Guid providerId, MediaItem item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Fields the item lacks overwrite stored values with NULL. A row matches only on provider,
        // id and kind, so an unmatched item updates nothing.
        return ExecuteAsync("""
            UPDATE items SET artwork_uri = $artwork, backdrop_uri = $backdrop, summary = $summary, year = $year, rating = $rating
            WHERE provider_id = $provider AND id = $item AND kind = $kind
            """, cancellationToken, ("$provider", Key(providerId)), ("$item", item.Id), ("$kind", (int)item.Kind),
            ("$artwork", item.ArtworkUri?.OriginalString), ("$backdrop", item.BackdropUri?.OriginalString), ("$summary", item.Summary),
            ("$year", item.Year), ("$rating", item.Rating));
    }

    public async Task<ResumePoint?> GetAsync(Guid providerId, string itemId, MediaKind kind, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var reader = await Command(connection,
            "SELECT progress, position_ms, updated_at_utc FROM resume_points WHERE provider_id = $provider AND item_id = $item AND kind = $kind",
            ("$provider", Key(providerId)), ("$item", itemId), ("$kind", (int)kind)).ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // A missing row gives null rather than a zero resume point.
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            ? new ResumePoint(itemId, kind, reader.GetDouble(0), TimeSpan.FromMilliseconds(reader.GetInt64(1)), Time(reader.GetInt64(2)))
            : null;
    }

    public Task SaveAsync(Guid providerId, ResumePoint point, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(point);
        return ExecuteAsync("""
            INSERT INTO resume_points (provider_id, item_id, kind, progress, position_ms, updated_at_utc) VALUES ($provider, $item, $kind, $progress, $position, $updated)
            ON CONFLICT (provider_id, item_id, kind) DO UPDATE SET progress = excluded.progress, position_ms = excluded.position_ms, updated_at_utc = excluded.updated_at_utc
            """, cancellationToken, ("$provider", Key(providerId)), ("$item", point.ItemId), ("$kind", (int)point.Kind), ("$progress", point.Progress),
            ("$position", (long)point.Position.TotalMilliseconds), ("$updated", point.UpdatedAtUtc.ToUnixTimeMilliseconds()));
    }

    /// <summary>
    /// This overload drops a single resume point. The one-argument ClearAsync drops the whole
    /// catalogue.
    /// </summary>
    public Task ClearAsync(Guid providerId, string itemId, MediaKind kind, CancellationToken cancellationToken = default)
        => ExecuteAsync("DELETE FROM resume_points WHERE provider_id = $provider AND item_id = $item AND kind = $kind",
            cancellationToken, ("$provider", Key(providerId)), ("$item", itemId), ("$kind", (int)kind));

    public async Task<string?> GetLastEpisodeAsync(Guid providerId, string seriesId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // ExecuteScalarAsync returns null when no row matches, and "as string" passes that through
        // as "no last episode".
        return await Command(connection, "SELECT episode_id FROM last_episodes WHERE provider_id = $provider AND series_id = $series",
            ("$provider", Key(providerId)), ("$series", seriesId)).ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
    }

    public Task SetLastEpisodeAsync(Guid providerId, string seriesId, string episodeId, CancellationToken cancellationToken = default)
        => ExecuteAsync("""
            INSERT INTO last_episodes (provider_id, series_id, episode_id) VALUES ($provider, $series, $episode)
            ON CONFLICT (provider_id, series_id) DO UPDATE SET episode_id = excluded.episode_id
            """, cancellationToken, ("$provider", Key(providerId)), ("$series", seriesId), ("$episode", episodeId));

    private async Task<IReadOnlyList<MediaItem>> ReadItemsAsync(Guid providerId, MediaKind kind, string? categoryId, bool favoritesOnly, bool recentOnly, int limit, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var reader = await Command(connection, ItemQuery, ("$provider", Key(providerId)), ("$kind", (int)kind), ("$category", categoryId),
            ("$favorites", favoritesOnly), ("$recent", recentOnly), ("$limit", limit)).ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var items = new List<MediaItem>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            items.Add(new MediaItem(reader.GetString(0), reader.GetString(1), (MediaKind)reader.GetInt32(2), reader.GetString(3),
                OptionalUri(reader, 4), OptionalUri(reader, 5), OptionalUri(reader, 6),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetInt32(8),
                reader.IsDBNull(9) ? null : reader.GetInt32(9),
                reader.IsDBNull(10) ? null : reader.GetDouble(10),
                reader.IsDBNull(11) ? null : TimeSpan.FromMilliseconds(reader.GetInt64(11)),
                reader.IsDBNull(12) ? 0 : Math.Clamp(reader.GetDouble(12), 0d, 1d),
                reader.GetBoolean(13),
                reader.IsDBNull(14) ? null : reader.GetString(14),
                reader.IsDBNull(15) ? null : reader.GetString(15),
                reader.IsDBNull(16) ? null : Time(reader.GetInt64(16))));
        }
        return items;
    }

    private static async Task<IReadOnlyList<ProviderProfile>> ReadProvidersAsync(SqliteCommand command, CancellationToken cancellationToken)
    {
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var profiles = new List<ProviderProfile>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            profiles.Add(new ProviderProfile(reader.GetGuid(0), reader.GetString(1), (ProviderKind)reader.GetInt32(2), new Uri(reader.GetString(3)),
                reader.IsDBNull(4) ? null : reader.GetString(4), reader.IsDBNull(5) ? null : reader.GetString(5), reader.GetBoolean(6),
                reader.IsDBNull(7) ? null : Time(reader.GetInt64(7))));
        return profiles;
    }

    private static async Task DeleteCatalogAsync(SqliteConnection connection, Guid providerId, CancellationToken cancellationToken)
    {
        // The table name comes only from the fixed CatalogTables array, and every table in it has
        // a provider_id column. A table added to the array must have that column too.
        foreach (var table in CatalogTables)
            await Command(connection, $"DELETE FROM {table} WHERE provider_id = $provider", ("$provider", Key(providerId))).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task ExecuteAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await Command(connection, sql, parameters).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // The caller owns the returned connection and must dispose it. Every caller here does so
        // with "await using".
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    // Microsoft.Data.Sqlite enlists commands in the connection's open transaction itself, so the
    // commands built here join it without being handed the transaction.
    private static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        // The command is bound to this connection, and its parameters are added in the order
        // given. Null values are turned into DBNull so they bind as SQL NULL.
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    // Guids are stored as text; a Guid parameter would be bound as a blob and never match.
    private static string Key(Guid id) => id.ToString("D");

    /// <summary>
    /// The key combines a fixed prefix with the hyphenated Guid. For example, it yields
    /// "provider:3f2504e0-4f89-11d3-9a0c-0305e82c3301". Changing the format would orphan
    /// credentials already in the vault.
    /// </summary>
    private static string CredentialKey(Guid providerId) => $"provider:{providerId:D}";

    /// <summary>
    /// Every stored timestamp is Unix milliseconds in UTC, so the results carry a zero offset.
    /// </summary>
    private static DateTimeOffset Time(long unixMilliseconds) => DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds);

    private static Uri? OptionalUri(SqliteDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : new Uri(reader.GetString(ordinal), UriKind.RelativeOrAbsolute);
}
