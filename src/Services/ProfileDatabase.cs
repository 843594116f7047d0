/*
 * Persists one browser profile's favourites and their folders, visit history, download records,
 * new-tab shortcuts and the open-tab session in a single SQLite file. InitializeAsync must run
 * first on a new file: it creates the directory, switches the file to WAL, creates the tables when
 * the stored user_version is below the schema constant, and seeds default shortcuts. Each public
 * method after that opens its own pooled connection through OpenAsync, runs parameterised SQL,
 * maps rows to model objects and disposes the connection. Reorder and session saves run their
 * statements inside one transaction. Dates pass through DatabaseService.ToStorage and ParseDate in
 * both directions.
 */
using Microsoft.Data.Sqlite;
using CosmicBrowser.Models;

namespace CosmicBrowser.Services;

/// <summary>
/// SQLite-backed store for everything the browser needs to persist:
/// favourites + folders, history, downloads ledger, shortcut links and the
/// saved session. One database per profile.
///
/// Concurrency model: each public operation opens a short-lived connection
/// (pooled by the SQLite provider). WAL journaling lets readers run while
/// writers commit, so history/download bookkeeping never blocks UI reads.
/// </summary>
public sealed class ProfileDatabase
{
    private const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Built once in the constructor and reused by every OpenAsync call, so all connections share
    /// the same pool and settings.
    /// </summary>
    private readonly string _connectionString;

    public ProfileDatabase(string databasePath)
    {
        DatabasePath = databasePath;
        // ReadWriteCreate creates the file if it is missing, but not its parent directory, which
        // InitializeAsync creates. ForeignKeys = true turns on SQLite's foreign-key enforcement
        // for each connection, which the ON DELETE SET NULL rule on favorites depends on.
        // DefaultTimeout is the default command timeout, in seconds.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            ForeignKeys = true,
            Pooling = true,
            DefaultTimeout = 10
        }.ToString();
    }

    public string DatabasePath { get; }

    // ---------------------------------------------------------------- schema

    public async Task InitializeAsync()
    {
        // For a bare file name GetDirectoryName returns an empty string, so directory creation is
        // skipped and the file goes in the current directory. CreateDirectory does nothing when
        // the directory already exists.
        var directory = Path.GetDirectoryName(DatabasePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await using var connection = await OpenAsync();

        // WAL mode is stored in the database file itself, so issuing it on every start is harmless
        // once it is set.
        await ExecuteAsync(connection, "PRAGMA journal_mode=WAL;");

        // A brand-new database reports user_version 0, so 0 < 1 sends it through the creation
        // script. A database already at version 1 skips both the script and the seeding.
        var version = await ScalarLongAsync(connection, "PRAGMA user_version;");
        if (version < CurrentSchemaVersion)
        {
            await ExecuteAsync(connection, """
                CREATE TABLE IF NOT EXISTS favorite_folders (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    name TEXT NOT NULL,
                    position INTEGER NOT NULL DEFAULT 0
                );

                CREATE TABLE IF NOT EXISTS favorites (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    title TEXT NOT NULL DEFAULT '',
                    url TEXT NOT NULL,
                    folder_id INTEGER NULL REFERENCES favorite_folders(id) ON DELETE SET NULL,
                    position INTEGER NOT NULL DEFAULT 0,
                    created_at TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_favorites_folder ON favorites(folder_id, position);

                CREATE TABLE IF NOT EXISTS history (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    url TEXT NOT NULL,
                    title TEXT NOT NULL DEFAULT '',
                    visited_at TEXT NOT NULL,
                    visit_count INTEGER NOT NULL DEFAULT 1
                );
                CREATE INDEX IF NOT EXISTS idx_history_visited ON history(visited_at DESC);
                CREATE INDEX IF NOT EXISTS idx_history_url ON history(url);

                CREATE TABLE IF NOT EXISTS downloads (
                    id TEXT PRIMARY KEY,
                    file_name TEXT NOT NULL,
                    url TEXT NOT NULL,
                    file_path TEXT NOT NULL DEFAULT '',
                    total_bytes INTEGER NOT NULL DEFAULT 0,
                    received_bytes INTEGER NOT NULL DEFAULT 0,
                    state INTEGER NOT NULL DEFAULT 0,
                    started_at TEXT NOT NULL,
                    finished_at TEXT NULL
                );

                CREATE TABLE IF NOT EXISTS shortcuts (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    title TEXT NOT NULL,
                    url TEXT NOT NULL,
                    position INTEGER NOT NULL DEFAULT 0,
                    accent TEXT NOT NULL DEFAULT '#8B5CF6'
                );

                CREATE TABLE IF NOT EXISTS session_tabs (
                    window_index INTEGER NOT NULL,
                    position INTEGER NOT NULL,
                    url TEXT NOT NULL,
                    title TEXT NOT NULL DEFAULT '',
                    is_pinned INTEGER NOT NULL DEFAULT 0,
                    group_name TEXT NULL,
                    group_color TEXT NULL,
                    group_collapsed INTEGER NOT NULL DEFAULT 0,
                    PRIMARY KEY (window_index, position)
                );

                PRAGMA user_version = 1;
                """);

            // Seeding sits inside the version check, so it runs only during schema creation. If
            // the user later deletes every shortcut, they are not recreated on the next start.
            await SeedShortcutsAsync(connection);
        }
    }

    /// <summary>
    /// Inserts the built-in shortcut list only when the shortcuts table is empty, so a rerun of the
    /// schema block never duplicates existing rows.
    /// </summary>
    private static async Task SeedShortcutsAsync(SqliteConnection connection)
    {
        var count = await ScalarLongAsync(connection, "SELECT COUNT(1) FROM shortcuts;");
        if (count > 0)
        {
            return;
        }

        // Each tuple is title, URL and accent colour, in that order, matching Item1, Item2 and
        // Item3 below.
        var defaults = new[]
        {
            ("YouTube", "https://www.youtube.com/", "#FF3B3B"),
            ("Spotify", "https://open.spotify.com/", "#1DB954"),
            ("Gmail", "https://mail.google.com/", "#EA4335"),
            ("GitHub", "https://github.com/", "#A78BFA"),
            ("Wikipedia", "https://fr.wikipedia.org/", "#E2E8F0"),
            ("Twitch", "https://www.twitch.tv/", "#9146FF")
        };

        // The loop index becomes the position, so the six defaults get positions 0 to 5 in array
        // order, and AddShortcutAsync later appends at 6.
        for (var i = 0; i < defaults.Length; i++)
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = "INSERT INTO shortcuts (title, url, position, accent) VALUES ($title, $url, $pos, $accent);";
            cmd.Parameters.AddWithValue("$title", defaults[i].Item1);
            cmd.Parameters.AddWithValue("$url", defaults[i].Item2);
            cmd.Parameters.AddWithValue("$pos", i);
            cmd.Parameters.AddWithValue("$accent", defaults[i].Item3);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    // ------------------------------------------------------------- favorites

    public async Task<IReadOnlyList<FavoriteFolder>> GetFoldersAsync()
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        // The correlated subquery counts each folder's favourites. An empty folder gets 0 rather
        // than being dropped. Folders sharing a position are then ordered by name, ignoring case.
        command.CommandText = """
            SELECT f.id, f.name, f.position,
                   (SELECT COUNT(1) FROM favorites WHERE folder_id = f.id) AS item_count
            FROM favorite_folders f
            ORDER BY f.position, f.name COLLATE NOCASE;
            """;

        var folders = new List<FavoriteFolder>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            folders.Add(new FavoriteFolder
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                Position = reader.GetInt32(2),
                ItemCount = reader.GetInt32(3)
            });
        }

        return folders;
    }

    public async Task<FavoriteFolder> AddFolderAsync(string name)
    {
        await using var connection = await OpenAsync();

        // Appends at the end: an empty table gives COALESCE(NULL, -1) + 1 = 0, and a table whose
        // highest position is 4 gives 5.
        var position = (int)await ScalarLongAsync(connection,
            "SELECT COALESCE(MAX(position), -1) + 1 FROM favorite_folders;");

        await using var command = connection.CreateCommand();
        // The INSERT returns no rows, so ExecuteScalar yields the value of the following SELECT.
        // last_insert_rowid reads this same connection, so it gives the id of the row just
        // inserted.
        command.CommandText = "INSERT INTO favorite_folders (name, position) VALUES ($name, $pos); SELECT last_insert_rowid();";
        // Name is trimmed both here and in the returned object, so the caller sees exactly what
        // was stored. A null name throws on Trim before anything is written.
        command.Parameters.AddWithValue("$name", name.Trim());
        command.Parameters.AddWithValue("$pos", position);
        var id = Convert.ToInt64(await command.ExecuteScalarAsync());

        return new FavoriteFolder { Id = id, Name = name.Trim(), Position = position };
    }

    public async Task RenameFolderAsync(long id, string name)
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "UPDATE favorite_folders SET name = $name WHERE id = $id;";
        command.Parameters.AddWithValue("$name", name.Trim());
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }

    public async Task DeleteFolderAsync(long id)
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        // Favourites pointing at this folder are not deleted. The foreign key's ON DELETE SET NULL
        // sets their folder_id to NULL, which only happens because the connection string enables
        // foreign keys.
        command.CommandText = "DELETE FROM favorite_folders WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }

    public async Task<IReadOnlyList<Favorite>> GetFavoritesAsync()
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        // Position is a single sequence across all favourites, not per folder, so the caller
        // groups by FolderId itself. Ties fall back to title, ignoring case.
        command.CommandText = """
            SELECT id, title, url, folder_id, position, created_at
            FROM favorites ORDER BY position, title COLLATE NOCASE;
            """;

        var favorites = new List<Favorite>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            favorites.Add(new Favorite
            {
                Id = reader.GetInt64(0),
                Title = reader.GetString(1),
                Url = reader.GetString(2),
                FolderId = reader.IsDBNull(3) ? null : reader.GetInt64(3),
                Position = reader.GetInt32(4),
                CreatedAt = DatabaseService.ParseDate(reader.GetString(5))
            });
        }

        return favorites;
    }

    public async Task<Favorite?> FindFavoriteAsync(string url)
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        // An exact text match on url. With no ORDER BY, duplicate URLs mean any one of the
        // matching rows may be returned.
        command.CommandText = """
            SELECT id, title, url, folder_id, position, created_at
            FROM favorites WHERE url = $url LIMIT 1;
            """;
        command.Parameters.AddWithValue("$url", url);

        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return null;
        }

        return new Favorite
        {
            Id = reader.GetInt64(0),
            Title = reader.GetString(1),
            Url = reader.GetString(2),
            FolderId = reader.IsDBNull(3) ? null : reader.GetInt64(3),
            Position = reader.GetInt32(4),
            CreatedAt = DatabaseService.ParseDate(reader.GetString(5))
        };
    }

    public async Task<Favorite> AddFavoriteAsync(string title, string url, long? folderId = null)
    {
        await using var connection = await OpenAsync();

        // Like AddFolderAsync, this takes the next position from the whole favorites table
        // regardless of folderId, so a new favourite sorts after every existing one.
        var position = (int)await ScalarLongAsync(connection,
            "SELECT COALESCE(MAX(position), -1) + 1 FROM favorites;");

        await using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO favorites (title, url, folder_id, position, created_at)
            VALUES ($title, $url, $folder, $pos, $created);
            SELECT last_insert_rowid();
            """;
        // A null, empty or whitespace title is replaced by the URL, so the NOT NULL title column
        // never receives a blank name from this path.
        command.Parameters.AddWithValue("$title", string.IsNullOrWhiteSpace(title) ? url : title.Trim());
        command.Parameters.AddWithValue("$url", url);
        // A null folderId must be sent as DBNull so the column stores SQL NULL, which the readers
        // map back to a null FolderId.
        command.Parameters.AddWithValue("$folder", folderId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$pos", position);
        command.Parameters.AddWithValue("$created", DatabaseService.ToStorage(DateTimeOffset.UtcNow));

        var id = Convert.ToInt64(await command.ExecuteScalarAsync());

        return new Favorite
        {
            Id = id,
            Title = string.IsNullOrWhiteSpace(title) ? url : title.Trim(),
            Url = url,
            FolderId = folderId,
            Position = position,
            CreatedAt = DateTimeOffset.UtcNow
        };
    }

    public async Task UpdateFavoriteAsync(long id, string title, string url, long? folderId)
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "UPDATE favorites SET title = $title, url = $url, folder_id = $folder WHERE id = $id;";
        // Unlike AddFavoriteAsync, there is no fallback to the URL here: a whitespace title is
        // stored as an empty string, and a null title throws.
        command.Parameters.AddWithValue("$title", title.Trim());
        command.Parameters.AddWithValue("$url", url);
        command.Parameters.AddWithValue("$folder", folderId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }

    public async Task DeleteFavoriteAsync(long id)
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM favorites WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }

    public async Task ReorderFavoritesAsync(IReadOnlyList<long> orderedIds)
    {
        await using var connection = await OpenAsync();
        // Wrapping every position update in one transaction makes the reorder all-or-nothing. If
        // any update throws, the transaction is disposed uncommitted and rolled back, leaving the
        // old order.
        await using var transaction = await connection.BeginTransactionAsync();

        // The list index becomes the new position, so ids [7, 3, 9] get positions 0, 1 and 2.
        // Favourites left out of the list keep their old position, and ids with no matching row
        // update nothing.
        for (var i = 0; i < orderedIds.Count; i++)
        {
            await using var command = connection.CreateCommand();
            // BeginTransactionAsync returns the base DbTransaction type, so it is cast back.
            // Microsoft.Data.Sqlite rejects a command on a connection with an open transaction
            // unless the command's Transaction is set to it.
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText = "UPDATE favorites SET position = $pos WHERE id = $id;";
            command.Parameters.AddWithValue("$pos", i);
            command.Parameters.AddWithValue("$id", orderedIds[i]);
            await command.ExecuteNonQueryAsync();
        }

        await transaction.CommitAsync();
    }

    // --------------------------------------------------------------- history

    public async Task AddHistoryAsync(string url, string title)
    {
        // Blank URLs are ignored before any connection is opened.
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        await using var connection = await OpenAsync();

        // Collapse repeated navigations to the same URL within a short window
        // into a visit counter instead of flooding the table (redirect storms).
        await using (var lookup = connection.CreateCommand())
        {
            // Finds the newest row for this exact URL to decide between bumping that row and
            // inserting a new one.
            lookup.CommandText = "SELECT id, visited_at FROM history WHERE url = $url ORDER BY visited_at DESC LIMIT 1;";
            lookup.Parameters.AddWithValue("$url", url);

            await using var reader = await lookup.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                var id = reader.GetInt64(0);
                var last = DatabaseService.ParseDate(reader.GetString(1));
                // Example: the last visit stored at 12:00:00 and a new call at 12:00:40 gives 40
                // seconds, under one minute, so the existing row is updated. Because visited_at is
                // moved forward each time, a page revisited every 30 seconds keeps folding into
                // one row.
                if (DateTimeOffset.UtcNow - last < TimeSpan.FromMinutes(1))
                {
                    // Releases the read statement before the write on the same connection. The
                    // enclosing await using disposes the reader again at scope exit, which has no
                    // further effect.
                    await reader.DisposeAsync();

                    await using var update = connection.CreateCommand();
                    // An empty title keeps the stored one, so a visit that reports no title yet
                    // does not erase an earlier title. A null title arrives here as an empty
                    // string.
                    update.CommandText = """
                        UPDATE history SET visited_at = $visited, visit_count = visit_count + 1,
                            title = CASE WHEN $title = '' THEN title ELSE $title END
                        WHERE id = $id;
                        """;
                    update.Parameters.AddWithValue("$visited", DatabaseService.ToStorage(DateTimeOffset.UtcNow));
                    update.Parameters.AddWithValue("$title", title ?? string.Empty);
                    update.Parameters.AddWithValue("$id", id);
                    await update.ExecuteNonQueryAsync();
                    // The update path adds no row, so the size check below is skipped.
                    return;
                }
            }
        }

        await using (var command = connection.CreateCommand())
        {
            // visit_count is left to its column default of 1 for a fresh row.
            command.CommandText = "INSERT INTO history (url, title, visited_at) VALUES ($url, $title, $visited);";
            command.Parameters.AddWithValue("$url", url);
            command.Parameters.AddWithValue("$title", title ?? string.Empty);
            command.Parameters.AddWithValue("$visited", DatabaseService.ToStorage(DateTimeOffset.UtcNow));
            await command.ExecuteNonQueryAsync();
        }

        // Bound the table: anything past the newest N rows is dropped.
        var total = await ScalarLongAsync(connection, "SELECT COUNT(1) FROM history;");
        // Checked after every insert. At 20,001 rows the delete below removes exactly one row, the
        // oldest by visited_at.
        if (total > MaxHistoryRows)
        {
            await using var prune = connection.CreateCommand();
            // In SQLite a negative LIMIT means no limit, so this selects every row after the
            // newest MaxHistoryRows, however many there are.
            prune.CommandText = """
                DELETE FROM history WHERE id IN (
                    SELECT id FROM history ORDER BY visited_at DESC LIMIT -1 OFFSET $max
                );
                """;
            prune.Parameters.AddWithValue("$max", MaxHistoryRows);
            await prune.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Cap used by the pruning step in AddHistoryAsync. The table can briefly hold one row more
    /// than this, between the insert and the delete.
    /// </summary>
    private const int MaxHistoryRows = 20000;

    public async Task<IReadOnlyList<HistoryEntry>> GetHistoryAsync(int limit = 500)
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, url, title, visited_at, visit_count FROM history
            ORDER BY visited_at DESC LIMIT $limit;
            """;
        // The limit is passed through unchecked. SQLite treats a negative LIMIT as unlimited, so
        // -1 returns the whole history.
        command.Parameters.AddWithValue("$limit", limit);

        return await ReadHistoryAsync(command);
    }

    public async Task<IReadOnlyList<HistoryEntry>> SearchHistoryAsync(string query, int limit = 300)
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, url, title, visited_at, visit_count FROM history
            WHERE url LIKE $q ESCAPE '\' OR title LIKE $q ESCAPE '\'
            ORDER BY visited_at DESC LIMIT $limit;
            """;
        // The query is escaped first, so a literal % or _ typed by the user is matched as that
        // character and not as a wildcard. The surrounding % signs make it a substring search over
        // both URL and title. A null query throws inside EscapeLike.
        command.Parameters.AddWithValue("$q", $"%{EscapeLike(query)}%");
        command.Parameters.AddWithValue("$limit", limit);

        return await ReadHistoryAsync(command);
    }

    public async Task<IReadOnlyList<HistoryEntry>> GetHistoryForHostAsync(string host, int limit = 100)
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, url, title, visited_at, visit_count FROM history
            WHERE url LIKE $q ESCAPE '\' OR url LIKE $port ESCAPE '\'
            ORDER BY visited_at DESC LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$q", $"%://{EscapeLike(host)}/%");
        command.Parameters.AddWithValue("$port", $"%://{EscapeLike(host)}:%");
        command.Parameters.AddWithValue("$limit", limit);

        return await ReadHistoryAsync(command);
    }

    public async Task DeleteHistoryItemAsync(long id)
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM history WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }

    public async Task DeleteHistoryForHostAsync(string host)
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        // This is a regular string literal, so '\\' is a single backslash, the same escape
        // character that the raw-string queries above declare as '\'.
        command.CommandText = "DELETE FROM history WHERE url LIKE $q ESCAPE '\\' OR url LIKE $port ESCAPE '\\';";
        command.Parameters.AddWithValue("$q", $"%://{EscapeLike(host)}/%");
        command.Parameters.AddWithValue("$port", $"%://{EscapeLike(host)}:%");
        await command.ExecuteNonQueryAsync();
    }

    public async Task<int> ClearHistoryAsync()
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM history;";
        // Returns how many rows were deleted, which is 0 when history was already empty.
        return await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Shared row mapper for the three history queries, each of which must select id, url, title,
    /// visited_at and visit_count in this order. The command stays owned, and disposed, by the
    /// caller.
    /// </summary>
    private static async Task<IReadOnlyList<HistoryEntry>> ReadHistoryAsync(SqliteCommand command)
    {
        var entries = new List<HistoryEntry>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            entries.Add(new HistoryEntry
            {
                Id = reader.GetInt64(0),
                Url = reader.GetString(1),
                Title = reader.GetString(2),
                VisitedAt = DatabaseService.ParseDate(reader.GetString(3)),
                VisitCount = reader.GetInt32(4)
            });
        }

        return entries;
    }

    private static string EscapeLike(string value)
    {
        // Backslash has to be doubled first: doing it last would also double the backslashes just
        // added before % and _. Example: 50%_off becomes 50\%\_off.
        return value.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");
    }

    // ------------------------------------------------------------ downloads

    public async Task UpsertDownloadAsync(DownloadEntry entry)
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        // On an existing id every column except started_at is overwritten, so repeated progress
        // updates for the same download keep the start time recorded by the first call.
        command.CommandText = """
            INSERT INTO downloads (id, file_name, url, file_path, total_bytes, received_bytes, state, started_at, finished_at)
            VALUES ($id, $name, $url, $path, $total, $received, $state, $started, $finished)
            ON CONFLICT(id) DO UPDATE SET
                file_name = excluded.file_name,
                url = excluded.url,
                file_path = excluded.file_path,
                total_bytes = excluded.total_bytes,
                received_bytes = excluded.received_bytes,
                state = excluded.state,
                finished_at = excluded.finished_at;
            """;
        command.Parameters.AddWithValue("$id", entry.Id);
        command.Parameters.AddWithValue("$name", entry.FileName);
        command.Parameters.AddWithValue("$url", entry.Url);
        command.Parameters.AddWithValue("$path", entry.FilePath);
        command.Parameters.AddWithValue("$total", entry.TotalBytes);
        command.Parameters.AddWithValue("$received", entry.ReceivedBytes);
        // The enum is stored as its numeric value and cast back in GetDownloadsAsync, so
        // renumbering DownloadState members would change how existing rows are read.
        command.Parameters.AddWithValue("$state", (int)entry.State);
        command.Parameters.AddWithValue("$started", DatabaseService.ToStorage(entry.StartedAt));
        // A null FinishedAt is written as SQL NULL. Because finished_at is in the update list, an
        // upsert with no finish time also clears a time that was stored before.
        command.Parameters.AddWithValue("$finished", entry.FinishedAt is { } f ? DatabaseService.ToStorage(f) : DBNull.Value);
        await command.ExecuteNonQueryAsync();
    }

    public async Task<IReadOnlyList<DownloadEntry>> GetDownloadsAsync()
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        // Newest first, by comparing the stored started_at text. That matches time order only as
        // long as ToStorage produces strings that sort chronologically.
        command.CommandText = """
            SELECT id, file_name, url, file_path, total_bytes, received_bytes, state, started_at, finished_at
            FROM downloads ORDER BY started_at DESC;
            """;

        var downloads = new List<DownloadEntry>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            downloads.Add(new DownloadEntry
            {
                Id = reader.GetString(0),
                FileName = reader.GetString(1),
                Url = reader.GetString(2),
                FilePath = reader.GetString(3),
                TotalBytes = reader.GetInt64(4),
                ReceivedBytes = reader.GetInt64(5),
                State = (DownloadState)reader.GetInt32(6),
                StartedAt = DatabaseService.ParseDate(reader.GetString(7)),
                FinishedAt = reader.IsDBNull(8) ? null : DatabaseService.ParseDate(reader.GetString(8))
            });
        }

        return downloads;
    }

    public async Task DeleteDownloadAsync(string id)
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM downloads WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }

    public async Task ClearDownloadsAsync()
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM downloads;";
        await command.ExecuteNonQueryAsync();
    }

    // ------------------------------------------------------------ shortcuts

    public async Task<IReadOnlyList<ShortcutLink>> GetShortcutsAsync()
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        // The id tiebreak keeps the order stable when two shortcuts share a position, for example
        // after appends mixed with a partial reorder.
        command.CommandText = "SELECT id, title, url, position, accent FROM shortcuts ORDER BY position, id;";

        var shortcuts = new List<ShortcutLink>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            shortcuts.Add(new ShortcutLink
            {
                Id = reader.GetInt64(0),
                Title = reader.GetString(1),
                Url = reader.GetString(2),
                Position = reader.GetInt32(3),
                Accent = reader.GetString(4)
            });
        }

        return shortcuts;
    }

    public async Task<ShortcutLink> AddShortcutAsync(string title, string url, string? accent = null)
    {
        await using var connection = await OpenAsync();

        // Same append rule as favourites: the first shortcut after the six seeds gets position 6.
        var position = (int)await ScalarLongAsync(connection,
            "SELECT COALESCE(MAX(position), -1) + 1 FROM shortcuts;");

        await using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO shortcuts (title, url, position, accent) VALUES ($title, $url, $pos, $accent);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$title", title.Trim());
        command.Parameters.AddWithValue("$url", url);
        command.Parameters.AddWithValue("$pos", position);
        // A null or blank accent falls back to the same colour that the column default uses, and
        // the returned object carries that resolved value.
        command.Parameters.AddWithValue("$accent", string.IsNullOrWhiteSpace(accent) ? "#8B5CF6" : accent);

        var id = Convert.ToInt64(await command.ExecuteScalarAsync());
        return new ShortcutLink
        {
            Id = id,
            Title = title.Trim(),
            Url = url,
            Position = position,
            Accent = string.IsNullOrWhiteSpace(accent) ? "#8B5CF6" : accent
        };
    }

    public async Task UpdateShortcutAsync(long id, string title, string url, string? accent = null)
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "UPDATE shortcuts SET title = $title, url = $url, accent = $accent WHERE id = $id;";
        command.Parameters.AddWithValue("$title", title.Trim());
        command.Parameters.AddWithValue("$url", url);
        // Passing no accent does not keep the existing colour: it resets the shortcut to the
        // default one.
        command.Parameters.AddWithValue("$accent", string.IsNullOrWhiteSpace(accent) ? "#8B5CF6" : accent);
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }

    public async Task DeleteShortcutAsync(long id)
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM shortcuts WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }

    public async Task ReorderShortcutsAsync(IReadOnlyList<long> orderedIds)
    {
        await using var connection = await OpenAsync();
        // Same all-or-nothing pattern as ReorderFavoritesAsync: the list index becomes the
        // position, and a failure rolls everything back.
        await using var transaction = await connection.BeginTransactionAsync();

        for (var i = 0; i < orderedIds.Count; i++)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText = "UPDATE shortcuts SET position = $pos WHERE id = $id;";
            command.Parameters.AddWithValue("$pos", i);
            command.Parameters.AddWithValue("$id", orderedIds[i]);
            await command.ExecuteNonQueryAsync();
        }

        await transaction.CommitAsync();
    }

    // -------------------------------------------------------------- session

    public async Task SaveSessionAsync(IReadOnlyList<SessionTabInfo> tabs)
    {
        await using var connection = await OpenAsync();
        // Clearing and reinserting happen in one transaction, so the stored session is replaced as
        // a whole. Under WAL, readers see either the previous snapshot or the new one.
        await using var transaction = await connection.BeginTransactionAsync();

        await using (var clear = connection.CreateCommand())
        {
            clear.Transaction = (SqliteTransaction)transaction;
            // Old tabs are removed first, so an empty list simply leaves the session empty once
            // committed.
            clear.CommandText = "DELETE FROM session_tabs;";
            await clear.ExecuteNonQueryAsync();
        }

        foreach (var tab in tabs)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText = """
                INSERT INTO session_tabs (window_index, position, url, title, is_pinned, group_name, group_color, group_collapsed)
                VALUES ($window, $pos, $url, $title, $pinned, $group, $color, $collapsed);
                """;
            command.Parameters.AddWithValue("$window", tab.WindowIndex);
            // (window_index, position) is the table's primary key. Two tabs with the same pair
            // make this insert throw, the transaction is never committed, and the previous session
            // stays intact.
            command.Parameters.AddWithValue("$pos", tab.Position);
            command.Parameters.AddWithValue("$url", tab.Url);
            command.Parameters.AddWithValue("$title", tab.Title ?? string.Empty);
            command.Parameters.AddWithValue("$pinned", tab.IsPinned ? 1 : 0);
            command.Parameters.AddWithValue("$group", (object?)tab.GroupName ?? DBNull.Value);
            command.Parameters.AddWithValue("$color", (object?)tab.GroupColor ?? DBNull.Value);
            command.Parameters.AddWithValue("$collapsed", tab.GroupCollapsed ? 1 : 0);
            await command.ExecuteNonQueryAsync();
        }

        await transaction.CommitAsync();
    }

    public async Task<IReadOnlyList<SessionTabInfo>> LoadSessionAsync()
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        // Rows come back grouped by window, and in tab order within each window, which is the
        // order the caller needs to rebuild windows.
        command.CommandText = """
            SELECT window_index, position, url, title, is_pinned, group_name, group_color, group_collapsed
            FROM session_tabs ORDER BY window_index, position;
            """;

        var tabs = new List<SessionTabInfo>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            tabs.Add(new SessionTabInfo
            {
                WindowIndex = reader.GetInt32(0),
                Position = reader.GetInt32(1),
                Url = reader.GetString(2),
                Title = reader.GetString(3),
                IsPinned = reader.GetInt32(4) != 0,
                GroupName = reader.IsDBNull(5) ? null : reader.GetString(5),
                GroupColor = reader.IsDBNull(6) ? null : reader.GetString(6),
                GroupCollapsed = reader.GetInt32(7) != 0
            });
        }

        return tabs;
    }

    public async Task ClearSessionAsync()
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM session_tabs;";
        await command.ExecuteNonQueryAsync();
    }

    // --------------------------------------------------------------- plumbing

    private async Task<SqliteConnection> OpenAsync()
    {
        // The caller owns the returned connection and must dispose it. Every public method does so
        // with await using, and pooling makes reopening cheap.
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        return connection;
    }

    private static async Task ExecuteAsync(SqliteConnection connection, string sql)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync();
    }

    private static async Task<long> ScalarLongAsync(SqliteConnection connection, string sql)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        var value = await command.ExecuteScalarAsync();
        // A query with no row, or a NULL result, is reported as 0. For example, MAX over an empty
        // table reaches here as DBNull only if it is not wrapped in COALESCE as the position
        // queries do.
        return value is null or DBNull ? 0 : Convert.ToInt64(value);
    }
}
