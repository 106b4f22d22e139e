/*
 * Writes per-chat usage and cost totals to the ClickHouse table chat_analytics and reads aggregate
 * reports back from it. Each push appends a new row for a chat instead of changing an earlier one.
 * Every report query therefore wraps LatestChats, which keeps only the newest row per project and
 * chat inside a time window, so sums count each chat once. The client is built lazily and reused.
 * InitializeDatabaseAsync creates the database over a separate connection, and the push and query
 * methods call EnsureTableExistsAsync first, so the table is created on demand.
 */
using ClickHouse.Driver;
using ClickHouse.Driver.ADO;
using Code.Data;
using Code.Models.Analytics;
using Code.Settings;
using Microsoft.Extensions.Logging;

namespace Code.Services;

public class ClickHouseAnalyticsService : IClickHouseAnalyticsService
{
    private readonly ClickHouseSettings _settings;
    private readonly ILogger<ClickHouseAnalyticsService> _logger;
    /// <summary>
    /// Null until Client is first read; after that, the same instance serves every query and
    /// insert.
    /// </summary>
    private ClickHouseClient? _client;

    public ClickHouseAnalyticsService(ClickHouseSettings settings, ILogger<ClickHouseAnalyticsService> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Builds the client from the full connection string on first access and returns that same
    /// instance afterwards.
    /// </summary>
    private ClickHouseClient Client
    {
        get
        {
            _client ??= new ClickHouseClient(_settings.ConnectionString);
            return _client;
        }
    }

    // Get connection string without database for CREATE DATABASE operation
    private string GetDefaultDatabaseConnectionString()
    {
        var connString = _settings.ConnectionString;
        // Parse connection string and remove Database parameter
        var parts = connString.Split(';');
        // Drops each segment whose trimmed start is Database= in any case. For example,
        // "Host=h;Database=db;Port=1" becomes "Host=h;Port=1", so connecting does not depend on
        // the target database already existing.
        var filteredParts = parts.Where(p => !p.TrimStart().StartsWith("Database=", StringComparison.OrdinalIgnoreCase));
        return string.Join(";", filteredParts);
    }

    // Get the target database name from connection string
    private string GetDatabaseName()
    {
        var connString = _settings.ConnectionString;
        var parts = connString.Split(';');
        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (trimmed.StartsWith("Database=", StringComparison.OrdinalIgnoreCase))
            {
                // The first Database= segment wins. "Host=h; database=stats" yields "stats",
                // because the match ignores case and both spellings have the same length.
                return trimmed.Substring("Database=".Length);
            }
        }
        // Used only when the connection string names no database at all.
        return _settings.Database; // fallback
    }

    public async Task InitializeDatabaseAsync()
    {
        try
        {
            // First, connect to default database to create our target database
            var defaultDbConnectionString = GetDefaultDatabaseConnectionString();
            // A short-lived client disposed at the end of the method. The shared Client cannot be
            // used here because its connection string names the database this step creates.
            using var defaultClient = new ClickHouseClient(defaultDbConnectionString);

            // Get the actual database name from connection string
            var databaseName = GetDatabaseName();

            try
            {
                // IF NOT EXISTS makes this step a no-op on every start after the first.
                await defaultClient.ExecuteNonQueryAsync($"CREATE DATABASE IF NOT EXISTS {databaseName}");
                _logger.LogInformation("ClickHouse database '{Database}' initialized", databaseName);
            }
            catch (ClickHouseServerException ex) when (ex.ErrorCode == 81)
            {
                // UNKNOWN_DATABASE error - database doesn't exist and we don't have permission to create it
                _logger.LogError(ex, "Insufficient permissions to create ClickHouse database");
                throw;
            }

            // Now create tables in our target database
            await CreateChatAnalyticsTableAsync();
        }
        catch (Exception ex)
        {
            // Every failure, including the rethrown permission error, is logged here and rethrown,
            // so the caller still sees the original exception.
            _logger.LogError(ex, "Failed to initialize ClickHouse database");
            throw;
        }
    }

    private async Task CreateChatAnalyticsTableAsync()
    {
        // MergeTree keeps every inserted row, so repeated pushes of one chat stay as separate rows
        // and readers pick the newest with LIMIT 1 BY. event_date is computed by the server from
        // updated_at. Rows are partitioned by month and sorted by project, then time, which suits
        // the project and time-range filters used below.
        var sql = @"
            CREATE TABLE IF NOT EXISTS chat_analytics (
                event_date Date DEFAULT toDate(updated_at),
                updated_at DateTime,
                project_name LowCardinality(String),
                chat_id UInt64,
                title String DEFAULT '',
                environment LowCardinality(String) DEFAULT '',
                created_at DateTime DEFAULT now(),
                input_tokens UInt64 DEFAULT 0,
                output_tokens UInt64 DEFAULT 0,
                cache_write_tokens UInt64 DEFAULT 0,
                cache_read_tokens UInt64 DEFAULT 0,
                total_cost Float64 DEFAULT 0,
                input_cost Float64 DEFAULT 0,
                output_cost Float64 DEFAULT 0,
                cache_write_cost Float64 DEFAULT 0,
                cache_read_cost Float64 DEFAULT 0,
                processing_time_ms UInt64 DEFAULT 0,
                prompts UInt64 DEFAULT 0,
                message_count UInt32 DEFAULT 0,
                commits UInt32 DEFAULT 0,
                agentic_input_tokens UInt64 DEFAULT 0,
                agentic_output_tokens UInt64 DEFAULT 0,
                agentic_cache_write_tokens UInt64 DEFAULT 0,
                agentic_cache_read_tokens UInt64 DEFAULT 0,
                agentic_total_cost Float64 DEFAULT 0,
                agentic_total_input_cost Float64 DEFAULT 0,
                agentic_total_output_cost Float64 DEFAULT 0,
                agentic_total_cache_write_cost Float64 DEFAULT 0,
                agentic_total_cache_read_cost Float64 DEFAULT 0,
                agentic_processing_time_ms UInt64 DEFAULT 0,
                agentic_message_count UInt32 DEFAULT 0
            ) ENGINE = MergeTree()
            PARTITION BY toYYYYMM(updated_at)
            ORDER BY (project_name, updated_at, chat_id)
            SETTINGS index_granularity = 8192";

        // Runs on the shared Client, so the table is created in the database named in the
        // connection string. EnsureTableExistsAsync also calls this.
        await Client.ExecuteNonQueryAsync(sql);
        _logger.LogInformation("ClickHouse table 'chat_analytics' created successfully");
    }

    /// <summary>
    /// Maps a chat to column-name and value pairs whose keys match the table columns. Counters are
    /// cast to unsigned types to fit the UInt64 and UInt32 columns. event_date is left out so the
    /// server derives it. A null title becomes "" and a null environment becomes "default".
    /// </summary>
    private Dictionary<string, object?> ChatToRow(string projectName, Chat chat)
    {
        return new Dictionary<string, object?>
        {
            ["updated_at"] = chat.UpdatedAt,
            ["project_name"] = projectName,
            ["chat_id"] = (ulong)chat.Id,
            ["title"] = chat.Title ?? "",
            ["environment"] = chat.Environment ?? "default",
            ["created_at"] = chat.CreatedAt,
            ["input_tokens"] = (ulong)chat.TotalInputTokens,
            ["output_tokens"] = (ulong)chat.TotalOutputTokens,
            ["cache_write_tokens"] = (ulong)chat.TotalCacheWriteTokens,
            ["cache_read_tokens"] = (ulong)chat.TotalCacheReadTokens,
            ["total_cost"] = chat.TotalCost,
            ["input_cost"] = chat.TotalInputCost,
            ["output_cost"] = chat.TotalOutputCost,
            ["cache_write_cost"] = chat.TotalCacheWriteCost,
            ["cache_read_cost"] = chat.TotalCacheReadCost,
            ["processing_time_ms"] = (ulong)chat.TotalProcessingTimeMs,
            ["prompts"] = (ulong)chat.Prompts,
            ["message_count"] = (uint)chat.MessageCount,
            ["commits"] = (uint)chat.Commits,
            ["agentic_input_tokens"] = (ulong)chat.AgenticInputTokens,
            ["agentic_output_tokens"] = (ulong)chat.AgenticOutputTokens,
            ["agentic_cache_write_tokens"] = (ulong)chat.AgenticCacheWriteTokens,
            ["agentic_cache_read_tokens"] = (ulong)chat.AgenticCacheReadTokens,
            ["agentic_total_cost"] = chat.AgenticTotalCost,
            ["agentic_total_input_cost"] = chat.AgenticTotalInputCost,
            ["agentic_total_output_cost"] = chat.AgenticTotalOutputCost,
            ["agentic_total_cache_write_cost"] = chat.AgenticTotalCacheWriteCost,
            ["agentic_total_cache_read_cost"] = chat.AgenticTotalCacheReadCost,
            ["agentic_processing_time_ms"] = (ulong)chat.AgenticTotalProcessingTimeMs,
            ["agentic_message_count"] = (uint)chat.AgenticMessageCount
        };
    }

    public async Task PushChatAsync(string projectName, Chat chat)
    {
        try
        {
            // Checks for the table on every push, which costs one extra query per call.
            await EnsureTableExistsAsync();

            var row = ChatToRow(projectName, chat);

            // The whole insert is retried, including building the column list. The returned count
            // is not used.
            await ExecuteWithRetryAsync(async () =>
            {
                var columnNames = row.Keys.ToList();
                var values = new List<object[]>
                {
                    columnNames.Select(col => row[col]).ToArray()
                };

                // Column names and values come from the same key list, so each value lines up with
                // its column.
                await Client.InsertBinaryAsync("chat_analytics", columnNames, values);
                return 1;
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to push chat {ChatId} to ClickHouse", chat.Id);
            throw;
        }
    }

    public async Task PushChatsBatchAsync(string projectName, IEnumerable<Chat> chats)
    {
        var chatList = chats.ToList();
        // An empty sequence returns before any query is sent.
        if (!chatList.Any()) return;

        try
        {
            await EnsureTableExistsAsync();

            var rows = chatList.Select(chat => ChatToRow(projectName, chat)).ToList();

            var batchSize = _settings.BatchSize;
            // Rows go in slices of BatchSize, each retried on its own. For example, 250 chats with
            // a BatchSize of 100 give inserts of 100, 100 and 50 rows. If one slice exhausts its
            // retries, the loop stops, and slices already inserted stay in the table.
            for (int i = 0; i < rows.Count; i += batchSize)
            {
                var batch = rows.Skip(i).Take(batchSize).ToList();

                await ExecuteWithRetryAsync(async () =>
                {
                    // Get column names from first row
                    var columnNames = batch.First().Keys.ToList();

                    // Convert rows to object arrays in the same column order
                    var values = new List<object[]>();
                    foreach (var row in batch)
                    {
                        values.Add(columnNames.Select(col => row[col]).ToArray());
                    }

                    await Client.InsertBinaryAsync("chat_analytics", columnNames, values);
                    return batch.Count;
                });
            }

            _logger.LogInformation("Pushed {Count} chats to ClickHouse for project {Project}",
                chatList.Count, projectName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to push batch of {Count} chats to ClickHouse", chatList.Count);
            throw;
        }
    }

    public async Task<DateTime?> GetMaxUpdatedAtAsync(string projectName)
    {
        try
        {
            await EnsureTableExistsAsync();

            // Backslashes are doubled before quotes are escaped, so the backslash added in front
            // of a quote is not doubled again. For example, it's becomes it\'s, and a\b becomes
            // a\\b.
            var escapedProjectName = (projectName ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
            var sql = $"SELECT max(updated_at) FROM chat_analytics WHERE project_name = '{escapedProjectName}'";
            var result = await Client.ExecuteScalarAsync(sql);

            if (result == null)
                return null;

            var dateTime = (DateTime)result;
            // Marks the returned value as UTC without shifting its clock time.
            return DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
        }
        catch (Exception ex)
        {
            // Any failure, such as a cast error or a server error, is logged and reported as null,
            // the same result as no value.
            _logger.LogWarning(ex, "Failed to get max updated_at for project {Project}", projectName);
            return null;
        }
    }

    /// <summary>
    /// Formats to whole seconds and ignores DateTime.Kind, so the literal is read in the server's
    /// own time zone.
    /// </summary>
    private static string ToDateTimeLiteral(DateTime t) => $"toDateTime('{t:yyyy-MM-dd HH:mm:ss}')";

    // Latest row of each chat (pushes append a row per update), within [start, end)
    private static string LatestChats(DateTime start, DateTime end) =>
        $"SELECT * FROM chat_analytics WHERE updated_at >= {ToDateTimeLiteral(start)} AND updated_at < {ToDateTimeLiteral(end)} ORDER BY updated_at DESC LIMIT 1 BY project_name, chat_id";

    /// <summary>
    /// Totals come from the latest row of each chat in [start, end). A chat pushed three times in
    /// the window counts once, with its final figures. A chat whose newest row is after end is
    /// counted with its last row inside the window.
    /// </summary>
    public async Task<AnalyticsOverview> GetAnalyticsOverviewAsync(DateTime start, DateTime end)
    {
        await EnsureTableExistsAsync();
        var sql = $@"SELECT count(), sum(total_cost), sum(input_cost), sum(output_cost), sum(cache_write_cost), sum(cache_read_cost),
                sum(input_tokens), sum(output_tokens), sum(cache_read_tokens), sum(cache_write_tokens), sum(processing_time_ms),
                sum(prompts), sum(message_count), sum(commits)
            FROM ({LatestChats(start, end)})";
        using var reader = await Client.ExecuteReaderAsync(sql);
        var overview = new AnalyticsOverview();
        // An aggregate without GROUP BY returns one row even for an empty window, so the fields
        // are filled with zero sums. If no row comes back, the overview keeps its default values.
        if (await reader.ReadAsync())
        {
            // Convert turns the unsigned sums the server returns into the signed and double fields
            // of the model.
            overview.TotalChats = Convert.ToInt64(reader.GetValue(0));
            overview.TotalCost = Convert.ToDouble(reader.GetValue(1));
            overview.InputCost = Convert.ToDouble(reader.GetValue(2));
            overview.OutputCost = Convert.ToDouble(reader.GetValue(3));
            overview.CacheWriteCost = Convert.ToDouble(reader.GetValue(4));
            overview.CacheReadCost = Convert.ToDouble(reader.GetValue(5));
            overview.TotalInputTokens = Convert.ToInt64(reader.GetValue(6));
            overview.TotalOutputTokens = Convert.ToInt64(reader.GetValue(7));
            overview.TotalCacheReadTokens = Convert.ToInt64(reader.GetValue(8));
            overview.TotalCacheWriteTokens = Convert.ToInt64(reader.GetValue(9));
            overview.TotalProcessingTimeMs = Convert.ToInt64(reader.GetValue(10));
            overview.TotalPrompts = Convert.ToInt64(reader.GetValue(11));
            overview.TotalMessages = Convert.ToInt64(reader.GetValue(12));
            overview.TotalCommits = Convert.ToInt64(reader.GetValue(13));
        }
        return overview;
    }

    public async Task<List<DailyStats>> GetDailyStatsAsync(int days, DateTime? start = null, DateTime? end = null)
    {
        await EnsureTableExistsAsync();
        var rangeEnd = end ?? DateTime.UtcNow;
        // days is used only when start is null. For example, days = 7 gives a window that opens at
        // UTC midnight seven days before today and ends now unless end is given.
        var rangeStart = start ?? DateTime.UtcNow.Date.AddDays(-days);
        // Chats are grouped by the day of their newest row inside the window, so each chat lands
        // in exactly one day's count.
        var sql = $@"SELECT toDate(updated_at) AS day, count(), sum(message_count), sum(total_cost), sum(input_cost), sum(output_cost),
                sum(cache_write_cost), sum(cache_read_cost), sum(processing_time_ms)
            FROM ({LatestChats(rangeStart, rangeEnd)}) GROUP BY day ORDER BY day";
        using var reader = await Client.ExecuteReaderAsync(sql);
        var result = new List<DailyStats>();
        while (await reader.ReadAsync())
        {
            result.Add(new DailyStats
            {
                Date = Convert.ToDateTime(reader.GetValue(0)).ToString("yyyy-MM-dd"),
                ChatsCreated = Convert.ToInt64(reader.GetValue(1)),
                MessagesSent = Convert.ToInt64(reader.GetValue(2)),
                Cost = Convert.ToDouble(reader.GetValue(3)),
                InputCost = Convert.ToDouble(reader.GetValue(4)),
                OutputCost = Convert.ToDouble(reader.GetValue(5)),
                CacheWriteCost = Convert.ToDouble(reader.GetValue(6)),
                CacheReadCost = Convert.ToDouble(reader.GetValue(7)),
                ProcessingTimeMs = Convert.ToInt64(reader.GetValue(8))
            });
        }
        return result;
    }

    public async Task<List<HourlyTokenData>> GetHourlyTokensAsync(DateTime start, DateTime end)
    {
        await EnsureTableExistsAsync();
        // Buckets the newest row of each chat by the hour it was last updated. Each hour is marked
        // as UTC when read back.
        var sql = $@"SELECT toStartOfHour(updated_at) AS hour, sum(output_tokens), sum(input_tokens), sum(processing_time_ms), count()
            FROM ({LatestChats(start, end)}) GROUP BY hour ORDER BY hour";
        using var reader = await Client.ExecuteReaderAsync(sql);
        var result = new List<HourlyTokenData>();
        while (await reader.ReadAsync())
        {
            result.Add(new HourlyTokenData
            {
                Hour = DateTime.SpecifyKind(Convert.ToDateTime(reader.GetValue(0)), DateTimeKind.Utc),
                TotalTokens = Convert.ToInt64(reader.GetValue(1)),
                TotalOutputTokens = Convert.ToInt64(reader.GetValue(1)),
                TotalInputTokens = Convert.ToInt64(reader.GetValue(2)),
                TotalProcessingTimeMs = Convert.ToInt64(reader.GetValue(3)),
                MessageCount = Convert.ToInt64(reader.GetValue(4))
            });
        }
        return result;
    }

    private async Task EnsureTableExistsAsync()
    {
        // Check if table exists
        var tableExists = await Client.ExecuteScalarAsync("EXISTS TABLE chat_analytics");
        // Handles the EXISTS result whether it arrives as a string or as a number, and compares it
        // with 1 in either case.
        var exists = tableExists switch
        {
            string str => str == "1",
            _ => Convert.ToInt32(tableExists) == 1
        };

        // There is no lock here, so two first calls may both try to create the table. IF NOT
        // EXISTS makes the second attempt harmless.
        if (!exists)
        {
            await CreateChatAnalyticsTableAsync();
        }
    }

    /// <summary>
    /// Runs the operation up to MaxRetryCount times, waiting RetryDelayMilliseconds between
    /// attempts but not after the last one. With 3 and 500, that is at most three tries and 1000 ms
    /// of waiting. If MaxRetryCount is zero or less, the operation never runs.
    /// </summary>
    private async Task<T> ExecuteWithRetryAsync<T>(Func<Task<T>> operation)
    {
        Exception? lastException = null;

        for (int attempt = 0; attempt < _settings.MaxRetryCount; attempt++)
        {
            try
            {
                return await operation();
            }
            catch (Exception ex)
            {
                lastException = ex;
                _logger.LogWarning(ex, "ClickHouse operation failed (attempt {Attempt}/{MaxRetry})",
                    attempt + 1, _settings.MaxRetryCount);

                if (attempt < _settings.MaxRetryCount - 1)
                {
                    await Task.Delay(_settings.RetryDelayMilliseconds);
                }
            }
        }

        // Wraps the last failure as the inner exception. That inner exception is null only when no
        // attempt ran.
        throw new Exception($"ClickHouse operation failed after {_settings.MaxRetryCount} attempts", lastException);
    }
}
