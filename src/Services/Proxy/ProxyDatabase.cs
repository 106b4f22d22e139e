/*
 * Keeps a local SQLite file of proxied request logs and a keyed reasoning cache, and answers
 * filtered, paged queries over those logs. Initialize must run first: it creates the schema and
 * sets the flag that the write, cleanup and cache methods check before touching the file. Every
 * call opens its own short-lived connection to the same path. One lock serializes initialization,
 * inserts, cache reads and writes, and cleanup. A 24-hour timer and one background run at start
 * delete request logs older than 30 days and cache entries older than 7 days.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Code.Services.Proxy.Models;

namespace Code.Services.Proxy;

/// <summary>
/// Owns only the cleanup timer. Connections are opened and disposed inside each method, so Dispose
/// has no database handles to release.
/// </summary>
public class ProxyDatabase : IDisposable
{
    /// <summary>
    /// Resolved once in the constructor. Every connection string in the class uses it, so all
    /// methods share the same file.
    /// </summary>
    private readonly string _dbPath;
    private readonly ILogger<ProxyDatabase> _logger;
    /// <summary>
    /// Set only inside the lock in Initialize. LogRequest, CleanupOldLogs, StoreReasoningContent
    /// and LookupReasoningContent return early while it is false. The query methods do not check
    /// it.
    /// </summary>
    private bool _initialized;
    private System.Timers.Timer? _cleanupTimer;
    /// <summary>
    /// Serializes schema creation, inserts, cleanup deletes and reasoning-cache lookups and stores,
    /// so at most one of these runs against the file at a time.
    /// </summary>
    private readonly Lock _writeLock = new();

    /// <summary>
    /// The path comes from the project root when the service is constructed. A later change of
    /// project root does not move an existing instance to a new file.
    /// </summary>
    public ProxyDatabase(ILogger<ProxyDatabase> logger, ProjectSettingsService projectSettingsService)
    {
        var projectRoot = projectSettingsService.GetProjectRoot();
        _dbPath = BrandService.GetConfigFilePath(projectRoot, "proxy.db");
        _logger = logger;
    }

    public string DbPath => _dbPath;

    /// <summary>
    /// Safe to call more than once: after the first success, later calls return before taking the
    /// lock or starting a second timer.
    /// </summary>
    public void Initialize()
    {
        // Lock-free fast path. The check at 33 repeats it inside the lock, so two threads racing
        // here still create the tables only once.
        if (_initialized)
            return;

        using (_writeLock.EnterScope())
        {
            if (_initialized)
                return;

            _logger.LogInformation("Initializing proxy database at {DbPath}", _dbPath);

            // Mode=ReadWriteCreate creates the database file if it does not exist. Cache=Shared
            // lets connections within the process share one SQLite cache.
            using var connection = new SqliteConnection($"Data Source={_dbPath};Cache=Shared;Mode=ReadWriteCreate");
            connection.Open();

            CreateTables(connection);
            // Set only after CreateTables returns. If schema creation throws, the flag stays false
            // and the exception leaves Initialize with no timer started.
            _initialized = true;
        }

        // Start cleanup timer (runs every 24h)
        _cleanupTimer = new System.Timers.Timer(TimeSpan.FromHours(24).TotalMilliseconds);
        // The interval is 24 × 3,600,000 = 86,400,000 ms. The Elapsed handler runs on a
        // thread-pool thread and goes through the same lock as every other writer.
        _cleanupTimer.Elapsed += OnCleanupTimerElapsed;
        _cleanupTimer.Start();

        // Run initial cleanup in background
        Task.Run(CleanupOldLogs);

        // The background cleanup may still be waiting on the lock when this message is written.
        _logger.LogInformation("Proxy database initialized at {DbPath}", _dbPath);
    }

    /// <summary>
    /// All statements use IF NOT EXISTS, so running this against an existing database leaves
    /// tables, rows and indexes as they are.
    /// </summary>
    private static void CreateTables(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        // Timestamps are stored as round-trip text, so range filters and cleanup compare strings.
        // Those comparisons follow time order only while every value uses the same format and
        // DateTime kind. created_at in reasoning_cache is instead a REAL count of seconds since
        // 1970.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS request_logs (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                request_id TEXT NOT NULL,
                timestamp TEXT NOT NULL,
                chat_id INTEGER NULL,
                environment_name TEXT,
                model TEXT,
                provider_type TEXT,
                prompt_tokens INTEGER DEFAULT 0,
                completion_tokens INTEGER DEFAULT 0,
                total_tokens INTEGER DEFAULT 0,
                cache_read_tokens INTEGER DEFAULT 0,
                cache_write_tokens INTEGER DEFAULT 0,
                duration_ms INTEGER DEFAULT 0,
                is_streaming INTEGER DEFAULT 0,
                is_error INTEGER DEFAULT 0,
                status_code INTEGER DEFAULT 0,
                error_message TEXT,
                error_details TEXT,
                messages_count INTEGER DEFAULT 0,
                request_headers TEXT,
                request_body TEXT,
                response_headers TEXT,
                response_body TEXT,
                conversion_log TEXT
            );

            CREATE INDEX IF NOT EXISTS IX_request_logs_timestamp ON request_logs (timestamp);
            CREATE INDEX IF NOT EXISTS IX_request_logs_chat_id ON request_logs (chat_id);
            CREATE INDEX IF NOT EXISTS IX_request_logs_environment_name ON request_logs (environment_name);
            CREATE INDEX IF NOT EXISTS IX_request_logs_model ON request_logs (model);
            CREATE INDEX IF NOT EXISTS IX_request_logs_request_id ON request_logs (request_id);

            CREATE TABLE IF NOT EXISTS reasoning_cache (
                key TEXT PRIMARY KEY,
                reasoning TEXT NOT NULL,
                message_json TEXT NOT NULL,
                created_at REAL NOT NULL
            );
        ";
        // The whole multi-statement script is sent in one ExecuteNonQuery call.
        cmd.ExecuteNonQuery();

        // Migration: add environment_name column if not exists (for existing databases)
        try
        {
            // On a database created by the script above, the column already exists and this ALTER
            // fails. The catch below absorbs that failure along with any other error.
            using var alterCmd = connection.CreateCommand();
            alterCmd.CommandText = "ALTER TABLE request_logs ADD COLUMN environment_name TEXT;";
            alterCmd.ExecuteNonQuery();
        }
        catch
        {
            // Column already exists, ignore
        }

        // Migration: add environment_name index if not exists
        try
        {
            // Repeats an index already in the creation script. It only has an effect if that
            // earlier statement did not create the index.
            using var idxCmd = connection.CreateCommand();
            idxCmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_request_logs_environment_name ON request_logs (environment_name);";
            idxCmd.ExecuteNonQuery();
        }
        catch
        {
            // Index already exists, ignore
        }
    }

    /// <summary>
    /// Never throws to the caller. If initialization has not run, the call returns without writing.
    /// Any database error is logged as a warning and the entry is dropped.
    /// </summary>
    public void LogRequest(ProxyRequestLog log)
    {
        try
        {
            using (_writeLock.EnterScope())
            {
                if (!_initialized)
                    return;

                // A new connection per insert, opened inside the lock, so inserts from different
                // threads are written one after another.
                using var connection = new SqliteConnection($"Data Source={_dbPath};Cache=Shared;Mode=ReadWriteCreate");
                connection.Open();

                using var cmd = connection.CreateCommand();
                cmd.CommandText = @"
                    INSERT INTO request_logs (
                        request_id, timestamp, chat_id, environment_name, model, provider_type,
                        prompt_tokens, completion_tokens, total_tokens,
                        cache_read_tokens, cache_write_tokens, duration_ms,
                        is_streaming, is_error, status_code, error_message, error_details,
                        messages_count, request_headers, request_body, response_headers,
                        response_body, conversion_log
                    ) VALUES (
                        @request_id, @timestamp, @chat_id, @environment_name, @model, @provider_type,
                        @prompt_tokens, @completion_tokens, @total_tokens,
                        @cache_read_tokens, @cache_write_tokens, @duration_ms,
                        @is_streaming, @is_error, @status_code, @error_message, @error_details,
                        @messages_count, @request_headers, @request_body, @response_headers,
                        @response_body, @conversion_log
                    );
                ";

                cmd.Parameters.AddWithValue("@request_id", log.RequestId);
                // Stored with the "o" round-trip format. GetRequestLogs and CleanupOldLogs compare
                // their bounds against this text.
                cmd.Parameters.AddWithValue("@timestamp", log.Timestamp.ToString("o"));
                cmd.Parameters.AddWithValue("@chat_id", log.ChatId ?? (object)DBNull.Value);
                // Empty optional strings are written as NULL. MapReaderToLog turns NULL back into
                // "", so callers read empty and missing values the same way.
                cmd.Parameters.AddWithValue("@environment_name", string.IsNullOrEmpty(log.EnvironmentName) ? DBNull.Value : log.EnvironmentName);
                cmd.Parameters.AddWithValue("@model", log.Model);
                cmd.Parameters.AddWithValue("@provider_type", log.ProviderType);
                cmd.Parameters.AddWithValue("@prompt_tokens", log.PromptTokens);
                cmd.Parameters.AddWithValue("@completion_tokens", log.CompletionTokens);
                cmd.Parameters.AddWithValue("@total_tokens", log.TotalTokens);
                cmd.Parameters.AddWithValue("@cache_read_tokens", log.CacheReadTokens);
                cmd.Parameters.AddWithValue("@cache_write_tokens", log.CacheWriteTokens);
                cmd.Parameters.AddWithValue("@duration_ms", log.DurationMs);
                // Booleans are stored as 0/1 integers. The DEFAULT 0 on these columns is why
                // MapReaderToLog reads them without a null check.
                cmd.Parameters.AddWithValue("@is_streaming", log.IsStreaming ? 1 : 0);
                cmd.Parameters.AddWithValue("@is_error", log.IsError ? 1 : 0);
                cmd.Parameters.AddWithValue("@status_code", log.StatusCode);
                cmd.Parameters.AddWithValue("@error_message", string.IsNullOrEmpty(log.ErrorMessage) ? DBNull.Value : log.ErrorMessage);
                cmd.Parameters.AddWithValue("@error_details", string.IsNullOrEmpty(log.ErrorDetails) ? DBNull.Value : log.ErrorDetails);
                cmd.Parameters.AddWithValue("@messages_count", log.MessagesCount);
                cmd.Parameters.AddWithValue("@request_headers", string.IsNullOrEmpty(log.RequestHeaders) ? DBNull.Value : log.RequestHeaders);
                cmd.Parameters.AddWithValue("@request_body", string.IsNullOrEmpty(log.RequestBody) ? DBNull.Value : log.RequestBody);
                cmd.Parameters.AddWithValue("@response_headers", string.IsNullOrEmpty(log.ResponseHeaders) ? DBNull.Value : log.ResponseHeaders);
                cmd.Parameters.AddWithValue("@response_body", string.IsNullOrEmpty(log.ResponseBody) ? DBNull.Value : log.ResponseBody);
                cmd.Parameters.AddWithValue("@conversion_log", string.IsNullOrEmpty(log.ConversionLog) ? DBNull.Value : log.ConversionLog);

                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to log proxy request {RequestId}", log.RequestId);
        }
    }

    /// <summary>
    /// Every filter is optional, and omitted filters add nothing to the WHERE clause. Results are
    /// newest first, and any failure returns an empty list instead of throwing.
    /// </summary>
    public List<ProxyRequestLog> GetRequestLogs(
        int? chatId = null,
        string? model = null,
        string? environmentName = null,
        DateTime? from = null,
        DateTime? to = null,
        bool? errorsOnly = null,
        int page = 1,
        int pageSize = 50)
    {
        try
        {
            var conditions = new List<string>();
            var parameters = new List<(string name, object value)>();
            // Incremented only for filters that are present, so names stay sequential. For
            // example, chatId plus environmentName gives @p1 and @p2.
            int paramIndex = 0;

            if (chatId.HasValue)
            {
                paramIndex++;
                conditions.Add($"chat_id = @p{paramIndex}");
                parameters.Add(($"@p{paramIndex}", chatId.Value));
            }
            if (!string.IsNullOrEmpty(model))
            {
                paramIndex++;
                // The value is wrapped in % signs, so this is a substring match. Any % or _ typed
                // into the filter also acts as a LIKE wildcard.
                conditions.Add($"model LIKE @p{paramIndex}");
                parameters.Add(($"@p{paramIndex}", $"%{model}%"));
            }
            if (!string.IsNullOrEmpty(environmentName))
            {
                paramIndex++;
                conditions.Add($"environment_name = @p{paramIndex}");
                parameters.Add(($"@p{paramIndex}", environmentName));
            }
            if (from.HasValue)
            {
                paramIndex++;
                conditions.Add($"timestamp >= @p{paramIndex}");
                // The bound is formatted the same way as stored timestamps so the text comparison
                // lines up with them. Both ends of the range are inclusive.
                parameters.Add(($"@p{paramIndex}", from.Value.ToString("o")));
            }
            if (to.HasValue)
            {
                paramIndex++;
                conditions.Add($"timestamp <= @p{paramIndex}");
                parameters.Add(($"@p{paramIndex}", to.Value.ToString("o")));
            }
            // Only true adds the filter. Both false and null return error and non-error rows
            // alike.
            if (errorsOnly == true)
            {
                conditions.Add("is_error = 1");
            }

            string whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";
            // Pages are 1-based. With page = 3 and pageSize = 50, offset = 100 and rows 101–150 of
            // the sorted result are returned.
            int offset = (page - 1) * pageSize;
            // Only the generated clause text and the two integers are placed in the SQL string.
            // Values from the caller stay in parameters.
            string sql = $@"
                SELECT * FROM request_logs
                {whereClause}
                ORDER BY timestamp DESC
                LIMIT {pageSize} OFFSET {offset};
            ";

            return ExecuteQuery(sql, parameters);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to query proxy request logs");
            return new List<ProxyRequestLog>();
        }
    }

    /// <summary>
    /// Returns null both when no row matches and when the query fails. request_id has a plain,
    /// non-unique index, so if duplicates exist, no particular one of them is guaranteed.
    /// </summary>
    public ProxyRequestLog? GetRequestLogDetail(string requestId)
    {
        try
        {
            string sql = "SELECT * FROM request_logs WHERE request_id = @request_id LIMIT 1;";
            var parameters = new List<(string name, object value)> { ("@request_id", requestId) };
            var logs = ExecuteQuery(sql, parameters);
            return logs.FirstOrDefault();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get proxy request log detail for {RequestId}", requestId);
            return null;
        }
    }

    /// <summary>
    /// Does not catch exceptions and does not check the initialized flag. Callers wrap it and
    /// supply their own fallback.
    /// </summary>
    private List<ProxyRequestLog> ExecuteQuery(string sql, List<(string name, object value)> parameters)
    {
        using var connection = new SqliteConnection($"Data Source={_dbPath};Cache=Shared;Mode=ReadWriteCreate");
        connection.Open();

        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;

        foreach (var (name, value) in parameters)
        {
            cmd.Parameters.AddWithValue(name, value);
        }

        var results = new List<ProxyRequestLog>();
        // Every row is mapped into memory before returning. The LIMIT clause in each caller's SQL
        // bounds the list size.
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            results.Add(MapReaderToLog(reader));
        }
        return results;
    }

    /// <summary>
    /// Reads by column name, so it depends on SELECT * returning the request_logs columns. NULL
    /// text becomes "" and NULL numbers become 0. A NULL in id, request_id or timestamp has no
    /// fallback and throws.
    /// </summary>
    private static ProxyRequestLog MapReaderToLog(SqliteDataReader reader)
    {
        var log = new ProxyRequestLog
        {
            Id = reader.GetInt64(reader.GetOrdinal("id")),
            RequestId = reader.GetString(reader.GetOrdinal("request_id")),
            Timestamp = DateTime.Parse(reader.GetString(reader.GetOrdinal("timestamp"))),
            ChatId = reader.IsDBNull(reader.GetOrdinal("chat_id")) ? null : reader.GetInt32(reader.GetOrdinal("chat_id")),
            EnvironmentName = reader.IsDBNull(reader.GetOrdinal("environment_name")) ? "" : reader.GetString(reader.GetOrdinal("environment_name")),
            Model = reader.IsDBNull(reader.GetOrdinal("model")) ? "" : reader.GetString(reader.GetOrdinal("model")),
            ProviderType = reader.IsDBNull(reader.GetOrdinal("provider_type")) ? "" : reader.GetString(reader.GetOrdinal("provider_type")),
            PromptTokens = reader.IsDBNull(reader.GetOrdinal("prompt_tokens")) ? 0 : reader.GetInt32(reader.GetOrdinal("prompt_tokens")),
            CompletionTokens = reader.IsDBNull(reader.GetOrdinal("completion_tokens")) ? 0 : reader.GetInt32(reader.GetOrdinal("completion_tokens")),
            TotalTokens = reader.IsDBNull(reader.GetOrdinal("total_tokens")) ? 0 : reader.GetInt32(reader.GetOrdinal("total_tokens")),
            CacheReadTokens = reader.IsDBNull(reader.GetOrdinal("cache_read_tokens")) ? 0 : reader.GetInt32(reader.GetOrdinal("cache_read_tokens")),
            CacheWriteTokens = reader.IsDBNull(reader.GetOrdinal("cache_write_tokens")) ? 0 : reader.GetInt32(reader.GetOrdinal("cache_write_tokens")),
            DurationMs = reader.IsDBNull(reader.GetOrdinal("duration_ms")) ? 0 : reader.GetInt32(reader.GetOrdinal("duration_ms")),
            IsStreaming = reader.GetInt32(reader.GetOrdinal("is_streaming")) != 0,
            IsError = reader.GetInt32(reader.GetOrdinal("is_error")) != 0,
            StatusCode = reader.IsDBNull(reader.GetOrdinal("status_code")) ? 0 : reader.GetInt32(reader.GetOrdinal("status_code")),
            ErrorMessage = reader.IsDBNull(reader.GetOrdinal("error_message")) ? "" : reader.GetString(reader.GetOrdinal("error_message")),
            ErrorDetails = reader.IsDBNull(reader.GetOrdinal("error_details")) ? "" : reader.GetString(reader.GetOrdinal("error_details")),
            MessagesCount = reader.IsDBNull(reader.GetOrdinal("messages_count")) ? 0 : reader.GetInt32(reader.GetOrdinal("messages_count")),
            RequestHeaders = reader.IsDBNull(reader.GetOrdinal("request_headers")) ? "" : reader.GetString(reader.GetOrdinal("request_headers")),
            RequestBody = reader.IsDBNull(reader.GetOrdinal("request_body")) ? "" : reader.GetString(reader.GetOrdinal("request_body")),
            ResponseHeaders = reader.IsDBNull(reader.GetOrdinal("response_headers")) ? "" : reader.GetString(reader.GetOrdinal("response_headers")),
            ResponseBody = reader.IsDBNull(reader.GetOrdinal("response_body")) ? "" : reader.GetString(reader.GetOrdinal("response_body")),
            ConversionLog = reader.IsDBNull(reader.GetOrdinal("conversion_log")) ? "" : reader.GetString(reader.GetOrdinal("conversion_log"))
        };
        return log;
    }

    /// <summary>
    /// Builds one summary per chat that has a chat_id, most recently active first. The optional
    /// model filter keeps every request of any chat that used a matching model at least once, not
    /// just the matching requests.
    /// </summary>
    public List<ProxyChatSummary> GetDistinctChats(string? model = null, int page = 1, int pageSize = 50)
    {
        try
        {
            // Starts with a fixed condition, so the WHERE keyword is always emitted and rows
            // without a chat never form a NULL group.
            var conditions = new List<string> { "chat_id IS NOT NULL" };
            var parameters = new List<(string name, object value)>();
            int paramIndex = 0;

            if (!string.IsNullOrEmpty(model))
            {
                paramIndex++;
                // Filtering through a subquery keeps the totals for the whole chat. Filtering the
                // outer rows directly would count only the matching requests.
                conditions.Add($"chat_id IN (SELECT chat_id FROM request_logs WHERE model LIKE @p{paramIndex} GROUP BY chat_id)");
                parameters.Add(($"@p{paramIndex}", $"%{model}%"));
            }

            string whereClause = "WHERE " + string.Join(" AND ", conditions);
            int offset = (page - 1) * pageSize;
            string sql = $@"
                SELECT
                    chat_id,
                    MAX(environment_name) as environment_name,
                    COUNT(*) as request_count,
                    MIN(timestamp) as first_request,
                    MAX(timestamp) as last_request,
                    SUM(prompt_tokens) as total_prompt_tokens,
                    SUM(completion_tokens) as total_completion_tokens,
                    SUM(cache_read_tokens) as total_cache_read_tokens,
                    SUM(cache_write_tokens) as total_cache_write_tokens,
                    SUM(CASE WHEN is_error = 1 THEN 1 ELSE 0 END) as error_count
                FROM request_logs
                {whereClause}
                GROUP BY chat_id
                ORDER BY last_request DESC
                LIMIT {pageSize} OFFSET {offset};
            ";

            using var connection = new SqliteConnection($"Data Source={_dbPath};Cache=Shared;Mode=ReadWriteCreate");
            connection.Open();

            using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;

            foreach (var (name, value) in parameters)
            {
                cmd.Parameters.AddWithValue(name, value);
            }

            var results = new List<ProxyChatSummary>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                int chatId = reader.GetInt32(reader.GetOrdinal("chat_id"));
                results.Add(new ProxyChatSummary
                {
                    ChatId = chatId,
                    EnvironmentName = reader.IsDBNull(reader.GetOrdinal("environment_name")) ? "" : reader.GetString(reader.GetOrdinal("environment_name")),
                    RequestCount = reader.GetInt32(reader.GetOrdinal("request_count")),
                    FirstRequest = DateTime.Parse(reader.GetString(reader.GetOrdinal("first_request"))),
                    LastRequest = DateTime.Parse(reader.GetString(reader.GetOrdinal("last_request"))),
                    Model = GetLatestModelForChat(chatId),
                    TotalPromptTokens = reader.GetInt32(reader.GetOrdinal("total_prompt_tokens")),
                    TotalCompletionTokens = reader.GetInt32(reader.GetOrdinal("total_completion_tokens")),
                    TotalCacheReadTokens = reader.GetInt32(reader.GetOrdinal("total_cache_read_tokens")),
                    TotalCacheWriteTokens = reader.GetInt32(reader.GetOrdinal("total_cache_write_tokens")),
                    HasErrors = reader.GetInt32(reader.GetOrdinal("error_count")) > 0
                });
            }

            return results;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to query distinct proxy chats");
            return new List<ProxyChatSummary>();
        }
    }

    /// <summary>
    /// Returns the model of the chat's newest request by timestamp. Returns "" when the model is
    /// NULL, no row exists, or the query fails.
    /// </summary>
    private string GetLatestModelForChat(int chatId)
    {
        try
        {
            using var connection = new SqliteConnection($"Data Source={_dbPath};Cache=Shared;Mode=ReadWriteCreate");
            connection.Open();

            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT model FROM request_logs WHERE chat_id = @chat_id ORDER BY timestamp DESC LIMIT 1;";
            cmd.Parameters.AddWithValue("@chat_id", chatId);
            var result = cmd.ExecuteScalar();
            return result as string ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// One page of a chat's requests, oldest first. Unlike GetRequestLogs, the page size and offset
    /// here are bound as parameters.
    /// </summary>
    public List<ProxyRequestLog> GetChatMessages(int chatId, int page = 1, int pageSize = 50)
    {
        try
        {
            int offset = (page - 1) * pageSize;
            string sql = @"
                SELECT * FROM request_logs
                WHERE chat_id = @chat_id
                ORDER BY timestamp ASC
                LIMIT @page_size OFFSET @offset;
            ";

            var parameters = new List<(string name, object value)>
            {
                ("@chat_id", chatId),
                ("@page_size", pageSize),
                ("@offset", offset)
            };

            return ExecuteQuery(sql, parameters);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to query proxy chat messages for chat {ChatId}", chatId);
            return new List<ProxyRequestLog>();
        }
    }

    /// <summary>
    /// Deletes request logs older than 30 days and reasoning-cache rows older than 7 days in one
    /// locked pass. Errors are logged and swallowed, so the timer keeps running after a failure.
    /// </summary>
    public void CleanupOldLogs()
    {
        try
        {
            using (_writeLock.EnterScope())
            {
                if (!_initialized)
                    return;

                using var connection = new SqliteConnection($"Data Source={_dbPath};Cache=Shared;Mode=ReadWriteCreate");
                connection.Open();
                using var cmd = connection.CreateCommand();

                // Uses the same "o" text format as LogRequest, so the comparison with stored
                // timestamps is a string comparison.
                string cutoff = DateTime.UtcNow.AddDays(-30).ToString("o");
                cmd.CommandText = "DELETE FROM request_logs WHERE timestamp < @cutoff;";
                cmd.Parameters.AddWithValue("@cutoff", cutoff);
                int deletedLogs = cmd.ExecuteNonQuery();

                // Seconds since 1970 minus 7 days (604,800 seconds), matching the created_at
                // values written in StoreReasoningContent.
                double cacheCutoff = (DateTime.UtcNow - TimeSpan.FromDays(7) - new DateTime(1970, 1, 1)).TotalSeconds;
                // The command is reused with a new statement. Its earlier @cutoff parameter is
                // still attached but is not referenced here.
                cmd.CommandText = "DELETE FROM reasoning_cache WHERE created_at < @cache_cutoff;";
                cmd.Parameters.AddWithValue("@cache_cutoff", cacheCutoff);
                int deletedCache = cmd.ExecuteNonQuery();

                // Logs only when rows were actually deleted, so the daily run stays quiet when
                // nothing is due.
                if (deletedLogs > 0 || deletedCache > 0)
                {
                    _logger.LogInformation("Proxy cleanup: deleted {DeletedLogs} request logs, {DeletedCache} reasoning cache entries", deletedLogs, deletedCache);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to cleanup old proxy logs");
        }
    }

    /// <summary>
    /// Timer callback. Any exception is already caught inside CleanupOldLogs.
    /// </summary>
    private void OnCleanupTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        CleanupOldLogs();
    }

    /// <summary>
    /// Store reasoning content for a conversation key.
    /// </summary>
    public void StoreReasoningContent(string key, string reasoning, string messageJson)
    {
        try
        {
            // Inside the lock like the other writes. Calls made before Initialize are silently
            // ignored.
            using (_writeLock.EnterScope())
            {
                if (!_initialized)
                    return;

                using var connection = new SqliteConnection($"Data Source={_dbPath};Cache=Shared;Mode=ReadWriteCreate");
                connection.Open();

                using var cmd = connection.CreateCommand();
                cmd.CommandText = @"
                    INSERT OR REPLACE INTO reasoning_cache (key, reasoning, message_json, created_at)
                    VALUES (@key, @reasoning, @message_json, @created_at);
                ";
                cmd.Parameters.AddWithValue("@key", key);
                cmd.Parameters.AddWithValue("@reasoning", reasoning);
                cmd.Parameters.AddWithValue("@message_json", messageJson);
                // Seconds since 1970 as a double. CleanupOldLogs compares against the same scale.
                cmd.Parameters.AddWithValue("@created_at", (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds);
                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to store reasoning content for key {Key}", key);
        }
    }

    /// <summary>
    /// Look up stored reasoning content for a conversation key.
    /// Returns null if no reasoning was found for this conversation state.
    /// </summary>
    public string? LookupReasoningContent(string key)
    {
        try
        {
            // Takes the same lock as the writers, so a lookup waits for any insert, store or
            // cleanup in progress.
            using (_writeLock.EnterScope())
            {
                if (!_initialized)
                    return null;

                using var connection = new SqliteConnection($"Data Source={_dbPath};Cache=Shared;Mode=ReadWriteCreate");
                connection.Open();

                using var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT reasoning FROM reasoning_cache WHERE key = @key LIMIT 1;";
                cmd.Parameters.AddWithValue("@key", key);
                var result = cmd.ExecuteScalar();
                // ExecuteScalar yields null when no row matches, and the cast returns null for
                // that case as well.
                return result as string;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to lookup reasoning content for key {Key}", key);
            return null;
        }
    }

    /// <summary>
    /// Stops and releases only the cleanup timer. A background cleanup already started by
    /// Initialize is not waited on.
    /// </summary>
    public void Dispose()
    {
        _cleanupTimer?.Stop();
        _cleanupTimer?.Dispose();
    }
}
