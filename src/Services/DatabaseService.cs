/*
 * Stores profiles and key/value application state in a local SQLite file. Each public method opens
 * its own pooled connection through OpenAsync, runs one parameterized command and disposes both,
 * so no connection is held between calls. InitializeAsync must run first. It switches the journal
 * to WAL, creates both tables when user_version is below the schema version, and seeds four
 * default profiles into an empty profiles table. Dates are stored as round-trip "O" strings and
 * kinds as integers, and ReadProfile maps them back by column position.
 */
using System.Globalization;
using CosmicBrowser.Models;
using Microsoft.Data.Sqlite;

namespace CosmicBrowser.Services;

/// <summary>Persistance locale SQLite pour les profils et l'état global de l'application.</summary>
public sealed class DatabaseService {
    private const int CurrentSchemaVersion = 1;

    private readonly string _connectionString;

    public DatabaseService(string? databasePath = null) {
        // A null argument falls back to the application's default path; the chosen path is kept in
        // DatabasePath.
        DatabasePath = databasePath ?? AppPaths.AppDatabasePath;
        // Pooling lets the short-lived connections opened by each method be reused rather than
        // reopened. ForeignKeys turns on SQLite foreign key enforcement for every connection.
        _connectionString = new SqliteConnectionStringBuilder {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            ForeignKeys = true,
            Pooling = true
        }.ToString();
    }

    public string DatabasePath { get; }

    public async Task InitializeAsync() {
        await using SqliteConnection connection = await OpenAsync();
        // WAL mode persists in the database file, so setting it again on each start leaves it
        // unchanged.
        await ExecuteAsync(connection, "PRAGMA journal_mode=WAL;");

        long version = await ScalarLongAsync(connection, "PRAGMA user_version;");
        if (version < CurrentSchemaVersion) {
            // CREATE TABLE IF NOT EXISTS keeps the script rerunnable if a table already exists
            // while user_version is still 0. All statements are sent as one command text.
            await ExecuteAsync(connection, """
            CREATE TABLE IF NOT EXISTS profiles (
                id TEXT PRIMARY KEY,
                name TEXT NOT NULL,
                kind INTEGER NOT NULL,
                user_data_folder TEXT NOT NULL,
                created_at TEXT NOT NULL,
                last_used_at TEXT NOT NULL,
                accent_color TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS app_state (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );

            PRAGMA user_version = 1;
            """);
        }

        // Runs on every initialization but inserts only into an empty table, so deleting every
        // profile brings the four defaults back on the next start.
        await SeedDefaultProfilesAsync(connection);
    }

    private async Task SeedDefaultProfilesAsync(SqliteConnection connection) {
        long count = await ScalarLongAsync(connection, "SELECT COUNT(1) FROM profiles;");
        if (count > 0) {
            return;
        }

        (string Id, string Name, ProfileKind Kind, string Accent)[] defaults = [
            ("personal", "Personnel", ProfileKind.Personal, "#8B5CF6"),
            ("work", "Travail", ProfileKind.Work, "#3B82F6"),
            ("gaming", "Jeux", ProfileKind.Gaming, "#22D3EE"),
            ("guest", "Invité", ProfileKind.Guest, "#94A3B8")
        ];

        // The default profiles use fixed word ids rather than GUIDs, so each one's folder is
        // derived from a fixed id. created_at and last_used_at both receive the same $created
        // value.
        foreach ((string id, string name, ProfileKind kind, string accent) in defaults) {
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
            INSERT INTO profiles (id, name, kind, user_data_folder, created_at, last_used_at, accent_color)
            VALUES ($id, $name, $kind, $folder, $created, $created, $accent);
            """;
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$kind", (int)kind);
            command.Parameters.AddWithValue("$folder", AppPaths.ProfileUserDataFolder(id));
            // The timestamp is computed per row, so the four default rows may carry slightly
            // different times.
            command.Parameters.AddWithValue("$created", DateTimeOffset.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$accent", accent);
            await command.ExecuteNonQueryAsync();
        }
    }

    public async Task<List<Profile>> GetProfilesAsync() {
        await using SqliteConnection connection = await OpenAsync();
        await using SqliteCommand command = connection.CreateCommand();
        // Rows sort by the stored integer kind, then by name ignoring case, so profiles of the
        // same kind come out alphabetically.
        command.CommandText = """
        SELECT id, name, kind, user_data_folder, created_at, last_used_at, accent_color
        FROM profiles ORDER BY kind, name COLLATE NOCASE;
        """;

        List<Profile> profiles = [];
        await using SqliteDataReader reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) {
            profiles.Add(ReadProfile(reader));
        }
        return profiles;
    }

    public async Task<Profile?> GetProfileAsync(string id) {
        await using SqliteConnection connection = await OpenAsync();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
        SELECT id, name, kind, user_data_folder, created_at, last_used_at, accent_color
        FROM profiles WHERE id = $id;
        """;
        command.Parameters.AddWithValue("$id", id);
        await using SqliteDataReader reader = await command.ExecuteReaderAsync();
        // Returns null when no row matches; id is the primary key, so at most one row can be read.
        return await reader.ReadAsync() ? ReadProfile(reader) : null;
    }

    public async Task<Profile> CreateProfileAsync(string name, ProfileKind kind = ProfileKind.Custom, string accentColor = "#8B5CF6") {
        // The "N" GUID format gives 32 hex digits with no hyphens. That value serves both as the
        // primary key and as the source of the user data folder path. The name is trimmed before
        // it is stored.
        var profile = new Profile {
            Id = Guid.NewGuid().ToString("N"),
            Name = name.Trim(),
            Kind = kind,
            AccentColor = accentColor,
            CreatedAt = DateTimeOffset.UtcNow,
            LastUsedAt = DateTimeOffset.UtcNow
        };
        // Set after the initializer because the folder depends on the generated Id.
        profile.UserDataFolder = AppPaths.ProfileUserDataFolder(profile.Id);

        await using SqliteConnection connection = await OpenAsync();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
        INSERT INTO profiles (id, name, kind, user_data_folder, created_at, last_used_at, accent_color)
        VALUES ($id, $name, $kind, $folder, $created, $used, $accent);
        """;
        command.Parameters.AddWithValue("$id", profile.Id);
        command.Parameters.AddWithValue("$name", profile.Name);
        command.Parameters.AddWithValue("$kind", (int)profile.Kind);
        command.Parameters.AddWithValue("$folder", profile.UserDataFolder);
        command.Parameters.AddWithValue("$created", profile.CreatedAt.ToString("O"));
        command.Parameters.AddWithValue("$used", profile.LastUsedAt.ToString("O"));
        command.Parameters.AddWithValue("$accent", profile.AccentColor);
        await command.ExecuteNonQueryAsync();
        // The returned object is the in-memory profile built above; nothing is read back from the
        // database.
        return profile;
    }

    /// <summary>
    /// Like the other updates, an unknown id matches no row and the call completes without error.
    /// </summary>
    public async Task RenameProfileAsync(string id, string name) {
        await using SqliteConnection connection = await OpenAsync();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "UPDATE profiles SET name = $name WHERE id = $id;";
        command.Parameters.AddWithValue("$name", name.Trim());
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }

    public async Task TouchProfileAsync(string id) {
        await using SqliteConnection connection = await OpenAsync();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "UPDATE profiles SET last_used_at = $used WHERE id = $id;";
        command.Parameters.AddWithValue("$used", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }

    public async Task UpdateProfileAccentAsync(string id, string accent) {
        await using SqliteConnection connection = await OpenAsync();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "UPDATE profiles SET accent_color = $accent WHERE id = $id;";
        command.Parameters.AddWithValue("$accent", accent);
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }

    public async Task DeleteProfileAsync(string id) {
        await using SqliteConnection connection = await OpenAsync();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "DELETE FROM profiles WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }

    public async Task<string?> GetStateAsync(string key) {
        await using SqliteConnection connection = await OpenAsync();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM app_state WHERE key = $key;";
        command.Parameters.AddWithValue("$key", key);
        // A missing key makes ExecuteScalarAsync yield null, and the as cast also turns any
        // non-string value into null.
        return await command.ExecuteScalarAsync() as string;
    }

    public async Task SetStateAsync(string key, string value) {
        await using SqliteConnection connection = await OpenAsync();
        await using SqliteCommand command = connection.CreateCommand();
        // Upsert: a new key is inserted, and an existing key has its value replaced through
        // excluded.value, so repeated calls with one key leave a single row.
        command.CommandText = """
        INSERT INTO app_state (key, value) VALUES ($key, $value)
        ON CONFLICT(key) DO UPDATE SET value = excluded.value;
        """;
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The caller owns the opened connection and must dispose it; every caller here uses await
    /// using.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync() {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        return connection;
    }

    private static Profile ReadProfile(SqliteDataReader reader) {
        // Column ordinals match the SELECT lists in GetProfilesAsync and GetProfileAsync, so
        // changing the column order in one place requires the same change in the others.
        return new Profile {
            Id = reader.GetString(0),
            Name = reader.GetString(1),
            Kind = (ProfileKind)reader.GetInt32(2),
            UserDataFolder = reader.GetString(3),
            CreatedAt = ParseDate(reader.GetString(4)),
            LastUsedAt = ParseDate(reader.GetString(5)),
            AccentColor = reader.GetString(6)
        };
    }

    /// <summary>
    /// Unparseable text falls back to the current time instead of throwing, so a corrupt date reads
    /// as now. RoundtripKind keeps the offset written by the "O" format.
    /// </summary>
    internal static DateTimeOffset ParseDate(string value) {
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset parsed)
            ? parsed
            : DateTimeOffset.UtcNow;
    }

    internal static string ToStorage(DateTimeOffset value) {
        // Converts to UTC before formatting, so a value with any offset is written in "O" form
        // with a +00:00 offset.
        return value.ToUniversalTime().ToString("O");
    }

    private static async Task ExecuteAsync(SqliteConnection connection, string sql) {
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync();
    }

    private static async Task<long> ScalarLongAsync(SqliteConnection connection, string sql) {
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        object? result = await command.ExecuteScalarAsync();
        // A null or DBNull result, such as from a query returning no row, becomes 0; other values
        // go through Convert.ToInt64.
        return result is null or DBNull ? 0 : Convert.ToInt64(result);
    }
}
