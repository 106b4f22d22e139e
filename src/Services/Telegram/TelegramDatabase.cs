/*
 * Persists chat mappings and per-user sessions in SQLite over one connection that InitializeAsync
 * opens. Until that call the connection is null, so it must run first. Public methods build
 * parameterized SQL and hand it to ExecuteAsync for writes or to QuerySingleAsync for lookups that
 * map at most one row. Timestamps are stored as round-trip ("o") text and parsed back with
 * DateTime.Parse.
 */
using Microsoft.Data.Sqlite;

namespace Code.Services.Telegram;

public class TelegramDatabase : IDisposable
{
    private readonly string _dbPath;
    /// <summary>
    /// Opened in InitializeAsync and shared by every command.
    /// </summary>
    private SqliteConnection _connection;

    public TelegramDatabase(string dbPath)
    {
        _dbPath = dbPath;
    }

    public async Task InitializeAsync()
    {
        // SQLite creates the file at this path if it does not exist.
        _connection = new SqliteConnection($"Data Source={_dbPath}");
        await _connection.OpenAsync();

        // IF NOT EXISTS lets this run on every start without touching existing data. Sessions have
        // a UNIQUE TelegramUserId, while mappings have no unique key besides Id.
        await ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS TelegramChatMappings (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                TelegramChatId INTEGER NOT NULL,
                CyririoChatId INTEGER NOT NULL,
                ReplyMessageId INTEGER,
                CreatedAt TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_mappings_telegram ON TelegramChatMappings(TelegramChatId);
            CREATE INDEX IF NOT EXISTS idx_mappings_cyririo ON TelegramChatMappings(CyririoChatId);

            CREATE TABLE IF NOT EXISTS TelegramUserSessions (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                TelegramUserId INTEGER NOT NULL UNIQUE,
                ActiveChatId INTEGER NOT NULL,
                SelectedSkill TEXT NOT NULL DEFAULT '',
                UpdatedAt TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_sessions_user ON TelegramUserSessions(TelegramUserId);
        ");

        // Migrate: add SelectedSkill column if missing (existing DBs)
        try { await ExecuteAsync("ALTER TABLE TelegramUserSessions ADD COLUMN SelectedSkill TEXT NOT NULL DEFAULT ''"); }
        catch { /* Column already exists */ }
    }

    // Mapping CRUD
    public async Task SaveMappingAsync(TelegramChatMapping mapping)
    {
        // Id is left to autoincrement and there is no other unique column, so OR REPLACE never
        // finds a conflict and every call adds a row. The lookups below pick the newest row by
        // UpdatedAt.
        string sql = @"
            INSERT OR REPLACE INTO TelegramChatMappings (TelegramChatId, CyririoChatId, ReplyMessageId, CreatedAt, UpdatedAt)
            VALUES (@TelegramChatId, @CyririoChatId, @ReplyMessageId, @CreatedAt, @UpdatedAt)";
        // A null ReplyMessageId is bound as DBNull.Value so the column is stored as NULL.
        await ExecuteAsync(sql,
            new SqliteParameter("@TelegramChatId", mapping.TelegramChatId),
            new SqliteParameter("@CyririoChatId", mapping.CyririoChatId),
            new SqliteParameter("@ReplyMessageId", (object?)mapping.ReplyMessageId ?? DBNull.Value),
            new SqliteParameter("@CreatedAt", mapping.CreatedAt.ToString("o")),
            new SqliteParameter("@UpdatedAt", mapping.UpdatedAt.ToString("o")));
    }

    /// <summary>
    /// Returns the newest mapping for the Telegram chat, or null. UpdatedAt is compared as text,
    /// which matches time order for UTC values written in the fixed-width "o" layout.
    /// </summary>
    public async Task<TelegramChatMapping?> GetMappingByTelegramChatIdAsync(long telegramChatId)
    {
        return await QuerySingleAsync(@"
            SELECT Id, TelegramChatId, CyririoChatId, ReplyMessageId, CreatedAt, UpdatedAt
            FROM TelegramChatMappings WHERE TelegramChatId = @TelegramChatId
            ORDER BY UpdatedAt DESC LIMIT 1",
            reader => new TelegramChatMapping
            {
                Id = reader.GetInt32(0),
                TelegramChatId = reader.GetInt64(1),
                CyririoChatId = reader.GetInt32(2),
                ReplyMessageId = reader.IsDBNull(3) ? null : reader.GetInt32(3),
                CreatedAt = DateTime.Parse(reader.GetString(4)),
                UpdatedAt = DateTime.Parse(reader.GetString(5))
            },
            new SqliteParameter("@TelegramChatId", telegramChatId));
    }

    /// <summary>
    /// When several Telegram chats point at one CyririoChatId, only the newest by UpdatedAt is
    /// returned.
    /// </summary>
    public async Task<TelegramChatMapping?> GetMappingByCyririoChatIdAsync(int cyririoChatId)
    {
        return await QuerySingleAsync(@"
            SELECT Id, TelegramChatId, CyririoChatId, ReplyMessageId, CreatedAt, UpdatedAt
            FROM TelegramChatMappings WHERE CyririoChatId = @CyririoChatId
            ORDER BY UpdatedAt DESC LIMIT 1",
            reader => new TelegramChatMapping
            {
                Id = reader.GetInt32(0),
                TelegramChatId = reader.GetInt64(1),
                CyririoChatId = reader.GetInt32(2),
                ReplyMessageId = reader.IsDBNull(3) ? null : reader.GetInt32(3),
                CreatedAt = DateTime.Parse(reader.GetString(4)),
                UpdatedAt = DateTime.Parse(reader.GetString(5))
            },
            new SqliteParameter("@CyririoChatId", cyririoChatId));
    }

    /// <summary>
    /// Refreshing UpdatedAt also makes this row the first choice for
    /// GetMappingByTelegramChatIdAsync. An unknown mappingId updates nothing and raises no error.
    /// </summary>
    public async Task UpdateCyririoChatIdAsync(int mappingId, int cyririoChatId)
    {
        await ExecuteAsync(@"
            UPDATE TelegramChatMappings SET CyririoChatId = @CyririoChatId, UpdatedAt = @UpdatedAt
            WHERE Id = @Id",
            new SqliteParameter("@CyririoChatId", cyririoChatId),
            new SqliteParameter("@UpdatedAt", DateTime.UtcNow.ToString("o")),
            new SqliteParameter("@Id", mappingId));
    }

    /// <summary>
    /// An unknown Id deletes nothing and raises no error.
    /// </summary>
    public async Task DeleteMappingAsync(int mappingId)
    {
        await ExecuteAsync("DELETE FROM TelegramChatMappings WHERE Id = @Id",
            new SqliteParameter("@Id", mappingId));
    }

    // Session CRUD
    public async Task SaveUserSessionAsync(TelegramUserSession session)
    {
        // A user who already has a session gets that row replaced under a new Id, because
        // TelegramUserId is UNIQUE. A null SelectedSkill is saved as "" to satisfy NOT NULL.
        await ExecuteAsync(@"
            INSERT OR REPLACE INTO TelegramUserSessions (TelegramUserId, ActiveChatId, SelectedSkill, UpdatedAt)
            VALUES (@TelegramUserId, @ActiveChatId, @SelectedSkill, @UpdatedAt)",
            new SqliteParameter("@TelegramUserId", session.TelegramUserId),
            new SqliteParameter("@ActiveChatId", session.ActiveChatId),
            new SqliteParameter("@SelectedSkill", session.SelectedSkill ?? ""),
            new SqliteParameter("@UpdatedAt", session.UpdatedAt.ToString("o")));
    }

    /// <summary>
    /// Returns the user's session or null; the UNIQUE column lets at most one row match.
    /// </summary>
    public async Task<TelegramUserSession?> GetUserSessionAsync(long telegramUserId)
    {
        return await QuerySingleAsync(@"
            SELECT Id, TelegramUserId, ActiveChatId, SelectedSkill, UpdatedAt
            FROM TelegramUserSessions WHERE TelegramUserId = @TelegramUserId",
            reader => new TelegramUserSession
            {
                Id = reader.GetInt32(0),
                TelegramUserId = reader.GetInt64(1),
                ActiveChatId = reader.GetInt32(2),
                SelectedSkill = reader.IsDBNull(3) ? "" : reader.GetString(3),
                UpdatedAt = DateTime.Parse(reader.GetString(4))
            },
            new SqliteParameter("@TelegramUserId", telegramUserId));
    }

    /// <summary>
    /// ActiveChatId is not unique, so if several users share it, only the first row SQLite yields
    /// is read.
    /// </summary>
    public async Task<TelegramUserSession?> GetUserSessionByChatIdAsync(int activeChatId)
    {
        return await QuerySingleAsync(@"
            SELECT Id, TelegramUserId, ActiveChatId, SelectedSkill, UpdatedAt
            FROM TelegramUserSessions WHERE ActiveChatId = @ActiveChatId",
            reader => new TelegramUserSession
            {
                Id = reader.GetInt32(0),
                TelegramUserId = reader.GetInt64(1),
                ActiveChatId = reader.GetInt32(2),
                SelectedSkill = reader.IsDBNull(3) ? "" : reader.GetString(3),
                UpdatedAt = DateTime.Parse(reader.GetString(4))
            },
            new SqliteParameter("@ActiveChatId", activeChatId));
    }

    // Helpers
    private async Task ExecuteAsync(string sql, params SqliteParameter[] parameters)
    {
        // Each @name in sql needs a matching parameter or execution fails.
        await using var command = _connection.CreateCommand();
        command.CommandText = sql;
        foreach (var p in parameters)
            command.Parameters.Add(p);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Only the first row reaches map; with no rows the result is default(T), which is null for the
    /// classes used here.
    /// </summary>
    private async Task<T?> QuerySingleAsync<T>(string sql, Func<SqliteDataReader, T> map, params SqliteParameter[] parameters)
    {
        await using var command = _connection.CreateCommand();
        command.CommandText = sql;
        foreach (var p in parameters)
            command.Parameters.Add(p);

        // Reader and command are disposed on return, after map has copied the row into a new
        // object.
        await using var reader = await command.ExecuteReaderAsync();
        if (await reader.ReadAsync())
            return map(reader);
        return default;
    }

    public void Dispose()
    {
        // The null checks allow Dispose to run before InitializeAsync.
        _connection?.Close();
        _connection?.Dispose();
    }
}
