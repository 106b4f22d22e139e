using System.Data.Common;
using System.Reflection;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Cfg.Loquacious;
using NHibernate.Mapping.ByCode;
using NHibernate.Tool.hbm2ddl;
using Microsoft.Extensions.Logging;
using Npgsql;
using Microsoft.Data.Sqlite;

namespace Code.Data.NHibernate;

/// <summary>
/// Static helpers that bring a PostgreSQL or SQLite database in line with the NHibernate mappings,
/// then add indexes and data fixes that SchemaUpdate does not make. Each public method picks the
/// provider from the connection string text.
/// </summary>
public static class SchemaUpdateHelper
{
    /// <summary>
    /// Creates NHibernate configuration for schema updates
    /// </summary>
    public static Configuration CreateConfiguration(string connectionString)
    {
        // Auto-detect database provider from connection string
        bool usePostgres = connectionString.StartsWith("Host=") ||
                          connectionString.StartsWith("Server=") ||
                          connectionString.Contains("postgresql");

        var configuration = new Configuration();
        
        configuration.DataBaseIntegration(db =>
        {
            db.ConnectionString = connectionString;

            if (usePostgres)
            {
                db.Dialect<global::NHibernate.Dialect.PostgreSQLDialect>();
                db.Driver<global::NHibernate.Driver.NpgsqlDriver>();
            }
            else
            {
                db.Dialect<global::NHibernate.Dialect.SQLiteDialect>();
                db.Driver<global::NHibernate.Driver.SQLite20Driver>();
            }

            db.LogSqlInConsole = false;
        });

        // Configure caching
        configuration.SetProperty("cache.provider_class", "NHibernate.Caches.CoreMemoryCache.CoreMemoryCacheProvider, NHibernate.Caches.CoreMemoryCache");
        configuration.SetProperty("cache.use_second_level_cache", "true");
        configuration.SetProperty("cache.use_query_cache", "true");
        // 3600 seconds, one hour.
        configuration.SetProperty("cache.default_expiration", "3600");

        // Required NHibernate properties
        configuration.SetProperty("current_session_context_class", "web");

        // "none" keeps the session factory from altering the schema, so UpdateSchemaAsync is where
        // changes are applied.
        configuration.SetProperty("hbm2ddl.auto", "none"); // Schema updates managed explicitly

        // Discover entity mappings
        var mapper = new ModelMapper();
        // Only public types of the assembly holding ChatMapping are scanned, so a mapping class
        // must be public to be picked up.
        mapper.AddMappings(typeof(global::Code.Data.NHibernate.ChatMapping).Assembly.GetExportedTypes());
        var mapping = mapper.CompileMappingForAllExplicitlyAddedEntities();
        
        // For SQLite, transform sequence generators to table generators
        // SQLite doesn't support sequences, so NHibernate's SchemaUpdate/SchemaExport can't create them
        // We replace sequence generators with table generators, which work on both SQLite and PostgreSQL
        if (!usePostgres)
        {
            // This must run before AddMapping because it edits the HbmMapping in place, and the
            // configuration reads the mapping when it is added.
            TransformSequenceToTableGenerator(mapping);
        }
        
        configuration.AddMapping(mapping);

        return configuration;
    }

    /// <summary>
    /// Transforms sequence generators to table generators for SQLite compatibility.
    /// 
    /// SQLite does not support native sequences, so every id generator whose class refers to
    /// "sequence" is replaced by "Code.Data.NHibernate.Int32TableGenerator" (our custom implementation),
    /// backed by a "&lt;sequence&gt;_table" table with a "next_val" column.
    /// </summary>
    private static void TransformSequenceToTableGenerator(global::NHibernate.Cfg.MappingSchema.HbmMapping mapping)
    {
        // A mapping with no root classes is left unchanged.
        if (mapping.RootClasses == null)
            return;

        foreach (var hbmClass in mapping.RootClasses)
        {
            if (hbmClass.Id?.generator != null)
            {
                var generator = hbmClass.Id.generator;
                var generatorClass = generator.@class;

                // Check if it's a sequence generator
                if (generatorClass == "sequence" || generatorClass.Contains("sequence"))
                {
                    // Extract sequence name from parameters
                    var sequenceParam = generator.param?.FirstOrDefault(p => p.name == "sequence");
                    // Only the first text fragment is used. A parameter with no text falls back
                    // just like a missing one.
                    var sequenceName = sequenceParam?.Text?.FirstOrDefault();
                    
                    // If no sequence name found, use table name as fallback
                    if (sequenceName == null)
                    {
                        // With no "sequence" parameter the name comes from the table. Table
                        // "chats" gives "chats_id_seq", so the generator table is
                        // "chats_id_seq_table", the form listed in
                        // EnsureGeneratorTablesInitializedAsync. A null table name yields
                        // "_id_seq".
                        sequenceName = hbmClass.table + "_id_seq";
                    }

                    // Transform to Int32TableGenerator (our custom implementation)
                    generator.@class = "Code.Data.NHibernate.Int32TableGenerator, " + 
                        (Assembly.GetEntryAssembly()?.GetName().Name ?? Services.BrandService.Current.CurrentBrand.ExeName);
                    // The class set just above is assembly-qualified with the entry assembly's
                    // name, or Services.BrandService.Current.CurrentBrand.ExeName when there is no
                    // entry assembly. So Int32TableGenerator resolves only if it lives in that
                    // assembly. The parameter list is replaced wholesale, dropping the sequence
                    // parameter and any others. "next_val" must match the column created in
                    // InitializeGeneratorTableIfMissingAsync.
                    generator.param = new global::NHibernate.Cfg.MappingSchema.HbmParam[]
                    {
                        new global::NHibernate.Cfg.MappingSchema.HbmParam { name = "table", Text = new[] { sequenceName + "_table" } },
                        new global::NHibernate.Cfg.MappingSchema.HbmParam { name = "column", Text = new[] { "next_val" } }
                    };
                }
            }
        }
    }

    /// <summary>
    /// Performs schema update by comparing current schema with mapped entities,
    /// then brings PostgreSQL sequences or SQLite generator tables in line with existing data.
    /// </summary>
    public static async Task<bool> UpdateSchemaAsync(Configuration configuration, ILogger logger, string connectionString, CancellationToken cancellationToken = default)
    {
        try
        {
            logger.LogInformation("Starting NHibernate schema update...");
            var schemaUpdate = new SchemaUpdate(configuration);

            // Execute async - wrap sync Execute in Task.Run to make it properly async
            // NHibernate's SchemaUpdate doesn't have true async support, so we wrap it
            await Task.Run(() => schemaUpdate.Execute(script =>
            {
                if (!string.IsNullOrWhiteSpace(script))
                    logger.LogInformation("Schema Update SQL: {Sql}", script);
            }, true), cancellationToken);
            // SchemaUpdate records failures in Exceptions instead of throwing. Without this check
            // a failed DDL statement would still count as success. Throwing here also skips the
            // sequence and generator-table step.
            if (schemaUpdate.Exceptions.Count > 0)
                throw new AggregateException(schemaUpdate.Exceptions);

            // Ensure PostgreSQL sequences exist with correct START values
            var isPostgres = connectionString.StartsWith("Host=") || connectionString.StartsWith("Server=") || connectionString.Contains("postgresql");
            if (isPostgres)
            {
                await EnsureSequencesExistAsync(connectionString, logger, cancellationToken);
            }
            else
            {
                // For SQLite, ensure generator tables have initial sequence values
                // SQLite doesn't support sequences, so we manually init generator tables
                await EnsureGeneratorTablesInitializedAsync(connectionString, logger, cancellationToken);
            }
            
            logger.LogInformation("NHibernate schema update completed successfully");
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "NHibernate schema update failed");
            // Failures are logged and reported as false, never thrown, so the caller has to check
            // the result.
            return false;
        }
    }

    /// <summary>
    /// Ensures PostgreSQL sequences exist with correct START values based on existing data.
    /// </summary>
    private static async Task EnsureSequencesExistAsync(string connectionString, ILogger logger, CancellationToken cancellationToken)
    {
        // Each name is spliced into SQL text as an identifier, since identifiers cannot be bound
        // as parameters, so entries must be plain lowercase names. A mapped entity missing from
        // this list gets no sequence synchronization.
        var sequenceMappings = new[]
        {
            // Chat-Tag storage - all tables with Hibernate auto-generated sequences
            ("chats", "chats_id_seq"),
            ("chatmessages", "chatmessages_id_seq"),
            ("messagequeues", "messagequeues_id_seq"),
            ("kanbanboards", "kanbanboards_id_seq"),
            ("kanbancolumns", "kanbancolumns_id_seq"),
            ("kanbancards", "kanbancards_id_seq"),
            ("permissions", "permissions_id_seq"),
            ("databasesettings", "databasesettings_id_seq"),
            ("commits", "commits_id_seq"),
        };

        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        foreach (var (tableName, sequenceName) in sequenceMappings)
        {
            await EnsureSequenceInSyncAsync(connection, logger, tableName, sequenceName, cancellationToken);
        }
    }

    /// <summary>
    /// Ensures a PostgreSQL sequence exists and is correctly synchronized with the table's max ID.
    /// Creates the sequence if missing, resets it if it's behind the table's max ID.
    /// </summary>
    private static async Task EnsureSequenceInSyncAsync(
        NpgsqlConnection connection,
        ILogger logger,
        string tableName,
        string sequenceName,
        CancellationToken cancellationToken)
    {
        // Get MAX(id) from table
        int maxId = await GetMaxIdForTableAsync(connection, tableName, cancellationToken);
        // An empty or missing table gives maxId 0, so numbering starts at 1. MAX(id) 41 gives 42.
        int nextValue = maxId + 1;

        // Check if sequence exists
        await using var checkCommand = new NpgsqlCommand(
            $"SELECT EXISTS (SELECT FROM pg_sequences WHERE schemaname = 'public' AND sequencename = @sequenceName)",
            connection);
        checkCommand.Parameters.AddWithValue("sequenceName", sequenceName);
        var sequenceExists = Convert.ToBoolean(await checkCommand.ExecuteScalarAsync(cancellationToken));

        // Only the CREATE below is guarded. A failing SELECT or ALTER in the other branch ends
        // EnsureSequencesExistAsync and skips the remaining sequences. UpdateSchemaAsync then
        // returns false.
        if (!sequenceExists)
        {
            // Create new sequence with START at nextValue
            try
            {
                await using var createCommand = new NpgsqlCommand(
                    $"CREATE SEQUENCE {sequenceName} START {nextValue}",
                    connection);
                await createCommand.ExecuteNonQueryAsync(cancellationToken);
                logger.LogInformation(
                    "Created sequence {SequenceName} for table {TableName} starting at {StartValue}",
                    sequenceName, tableName, nextValue);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex,
                    "Failed to create sequence {SequenceName} for table {TableName}",
                    sequenceName, tableName);
            }
        }
        else
        {
            // Sequence exists - check if it's behind the table's max ID
            await using var getCurrentCommand = new NpgsqlCommand(
                $"SELECT last_value FROM {sequenceName}",
                connection);
            // last_value is the last number handed out, or the START value if nextval has never
            // been called. Comparing it with nextValue works either way. With MAX(id) 41, a
            // last_value of 41 is restarted to 42. A last_value of 42 is left alone, because the
            // next id will be 42 or 43, never a duplicate.
            var currentValue = await getCurrentCommand.ExecuteScalarAsync(cancellationToken);

            if (currentValue is not null && currentValue is not DBNull)
            {
                long currentSequenceValue = Convert.ToInt64(currentValue);

                // If sequence is behind, reset it
                if (currentSequenceValue < nextValue)
                {
                    await using var resetCommand = new NpgsqlCommand(
                        $"ALTER SEQUENCE {sequenceName} RESTART WITH {nextValue}",
                        connection);
                    await resetCommand.ExecuteNonQueryAsync(cancellationToken);
                    logger.LogInformation(
                        "Reset sequence {SequenceName} from {OldValue} to {NewValue} (table max ID: {MaxId})",
                        sequenceName, currentSequenceValue, nextValue, maxId);
                }
            }
        }
    }

    /// <summary>
    /// Gets the maximum ID value from a table. Returns 0 if table is empty.
    /// </summary>
    private static async Task<int> GetMaxIdForTableAsync(
        NpgsqlConnection connection,
        string tableName,
        CancellationToken cancellationToken)
    {
        // Any failure, including a table without an id column, yields 0 rather than an exception.
        // The caller then creates the sequence at 1, or leaves an existing one untouched.
        try
        {
            // First check if table exists
            await using var checkCommand = new NpgsqlCommand(
                @"SELECT EXISTS (SELECT FROM pg_tables WHERE schemaname = 'public' AND tablename = @tableName)",
                connection);
            checkCommand.Parameters.AddWithValue("tableName", tableName);
            var tableExists = Convert.ToBoolean(await checkCommand.ExecuteScalarAsync(cancellationToken));

            if (!tableExists)
            {
                return 0;
            }

            // Table exists, get max ID
            await using var command = new NpgsqlCommand(
                $"SELECT COALESCE(MAX(id), 0) FROM {tableName}",
                connection);
            var result = await command.ExecuteScalarAsync(cancellationToken);
            
            if (result != null && result != DBNull.Value)
            {
                return Convert.ToInt32(result);
            }
        }
        catch
        {
            // If anything fails, return 0
        }

        return 0;
    }

    /// <summary>
    /// Ensures SQLite generator tables are initialized with correct NEXT_VAL based on existing data.
    /// This manually implements what PostgreSQL sequences do: reads current max ID and sets NEXT_VAL to max+1.
    /// </summary>
    private static async Task EnsureGeneratorTablesInitializedAsync(string connectionString, ILogger logger, CancellationToken cancellationToken)
    {
        // Each name must equal the sequence name plus "_table" that
        // TransformSequenceToTableGenerator gives the entity. When the mapping names no sequence,
        // that is "<table>_id_seq_table". A table missing from this list is never seeded.
        var generatorTables = new[]
        {
            // Chat-Tag storage - all tables using our table generator pattern
            ("chats", "chats_id_seq_table"),
            ("chatmessages", "chatmessages_id_seq_table"),
            ("messagequeues", "messagequeues_id_seq_table"),
            ("kanbanboards", "kanbanboards_id_seq_table"),
            ("kanbancolumns", "kanbancolumns_id_seq_table"),
            ("kanbancards", "kanbancards_id_seq_table"),
            ("permissions", "permissions_id_seq_table"),
            ("databasesettings", "databasesettings_id_seq_table"),
            ("commits", "commits_id_seq_table"),
        };

        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        foreach (var (tableName, generatorTableName) in generatorTables)
        {
            await InitializeGeneratorTableIfMissingAsync(connection, logger, tableName, generatorTableName, cancellationToken);
        }
    }

    /// <summary>
    /// Ensures a SQLite generator table exists with correct initial value based on table's max ID.
    /// Creates and initializes the table if missing, advances it if it's behind the table's max ID.
    /// </summary>
    private static async Task InitializeGeneratorTableIfMissingAsync(
        SqliteConnection connection,
        ILogger logger,
        string tableName,
        string generatorTableName,
        CancellationToken cancellationToken)
    {
        // Check if generator table exists
        await using var checkCommand = new SqliteCommand(
            $"SELECT EXISTS (SELECT 1 FROM sqlite_master WHERE type='table' AND name=@tableName)",
            connection);
        checkCommand.Parameters.AddWithValue("@tableName", generatorTableName);
        var tableExists = Convert.ToBoolean(await checkCommand.ExecuteScalarAsync(cancellationToken));

        // Get MAX(id) from table
        int maxId = await GetMaxIdForTableSqliteAsync(connection, tableName, cancellationToken);
        int nextValue = maxId + 1;

        if (!tableExists)
        {
            // Create new generator table with initial value
            await using var createCommand = new SqliteCommand(
                $"CREATE TABLE {generatorTableName} (next_val INTEGER PRIMARY KEY)",
                connection);
            await createCommand.ExecuteNonQueryAsync(cancellationToken);

            await using var insertCommand = new SqliteCommand(
                $"INSERT INTO {generatorTableName} (next_val) VALUES (@nextVal)",
                connection);
            insertCommand.Parameters.AddWithValue("@nextVal", nextValue);
            await insertCommand.ExecuteNonQueryAsync(cancellationToken);

            logger.LogInformation(
                "Created generator table {GeneratorTableName} for table {TableName} starting at {NextValue}",
                generatorTableName, tableName, nextValue);
        }
        else
        {
            // Generator table exists - check if it's behind the table's max ID
            await using var getCurrentCommand = new SqliteCommand(
                $"SELECT next_val FROM {generatorTableName}",
                connection);
            // ExecuteScalar reads only the first row. A generator table that exists but has no
            // rows returns null and is left empty.
            var currentValue = await getCurrentCommand.ExecuteScalarAsync(cancellationToken);

            if (currentValue is not null && currentValue is not DBNull)
            {
                int currentGeneratorValue = Convert.ToInt32(currentValue);

                // If generator is behind, update it
                if (currentGeneratorValue < nextValue)
                {
                    await using var updateCommand = new SqliteCommand(
                        $"UPDATE {generatorTableName} SET next_val = @nextVal",
                        connection);
                    updateCommand.Parameters.AddWithValue("@nextVal", nextValue);
                    await updateCommand.ExecuteNonQueryAsync(cancellationToken);

                    logger.LogInformation(
                        "Updated generator table {GeneratorTableName} from {OldValue} to {NextValue} (table max ID: {MaxId})",
                        generatorTableName, currentGeneratorValue, nextValue, maxId);
                }
            }
        }
    }

    /// <summary>
    /// Gets the maximum ID value from a SQLite table. Returns 0 if table is empty.
    /// </summary>
    private static async Task<int> GetMaxIdForTableSqliteAsync(
        SqliteConnection connection,
        string tableName,
        CancellationToken cancellationToken)
    {
        try
        {
            // First check if table exists
            await using var checkCommand = new SqliteCommand(
                @"SELECT EXISTS (SELECT 1 FROM sqlite_master WHERE type='table' AND name=@tableName)",
                connection);
            checkCommand.Parameters.AddWithValue("@tableName", tableName);
            var tableExists = Convert.ToBoolean(await checkCommand.ExecuteScalarAsync(cancellationToken));

            if (!tableExists)
            {
                return 0;
            }

            // Table exists, get max ID
            await using var command = new SqliteCommand(
                $"SELECT COALESCE(MAX(id), 0) FROM \"{tableName}\"",
                connection);
            var result = await command.ExecuteScalarAsync(cancellationToken);
            
            if (result != null && result != DBNull.Value)
            {
                return Convert.ToInt32(result);
            }
        }
        catch
        {
            // If anything fails, return 0
        }

        return 0;
    }

    /// <summary>
    /// Creates custom database indexes that NHibernate's SchemaUpdate doesn't handle.
    /// These indexes are designed to improve query performance for common query patterns.
    /// </summary>
    public static async Task CreateCustomIndexesAsync(string connectionString, ILogger logger, CancellationToken cancellationToken = default)
    {
        var isPostgres = connectionString.StartsWith("Host=") || connectionString.StartsWith("Server=") || connectionString.Contains("postgresql");
        
        try
        {
            logger.LogInformation("Creating custom database indexes...");
            
        // Per-index failures are handled inside. The catch below takes connection failures and
        // cancellation, logs them and never rethrows.
        if (isPostgres)
        {
            await CreatePostgresIndexesAsync(connectionString, logger, cancellationToken);
        }
        else
        {
            await CreateSqliteIndexesAsync(connectionString, logger, cancellationToken);
        }
            
            logger.LogInformation("Custom indexes created successfully");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to create custom indexes");
            // Don't throw - we want the application to continue even if index creation fails
        }
    }

    /// <summary>
    /// Creates indexes for PostgreSQL database.
    /// </summary>
    private static async Task CreatePostgresIndexesAsync(string connectionString, ILogger logger, CancellationToken cancellationToken)
    {
        var indexes = new[]
        {
            // ChatMessages index - optimize for message retrieval by chat with pagination
            "CREATE INDEX IF NOT EXISTS IX_ChatMessages_ChatId_CreatedAt ON chatmessages (ChatId, CreatedAt);",

            // MessageQueues index - optimize for message queue processing by chat with order
            "CREATE INDEX IF NOT EXISTS IX_MessageQueues_ChatId_ProcessingOrder ON messagequeues (ChatId, ProcessingOrder);",

            // KanbanColumns index - optimize for kanban columns by board with position
            "CREATE INDEX IF NOT EXISTS IX_KanbanColumns_BoardId_Position ON kanbancolumns (BoardId, Position);",

            // KanbanCards index - optimize for kanban cards by column and position
            "CREATE INDEX IF NOT EXISTS IX_KanbanCards_ColumnId_Position ON kanbancards (ColumnId, Position);",

            // Permissions unique index - prevent duplicate permissions
            "CREATE UNIQUE INDEX IF NOT EXISTS UIX_Permissions_ToolName_Command ON permissions (ToolName, Command);",

            // Commits unique index - ensure commit hashes are unique per repository
            "CREATE UNIQUE INDEX IF NOT EXISTS UIX_Commits_Hash_Repo ON commits (hash, repo);",
        };

        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        // A unique index fails when existing rows already hold duplicates. That failure is logged
        // as a warning and the remaining indexes are still created.
        foreach (var indexSql in indexes)
        {
            try
            {
                logger.LogDebug("Executing: {Sql}", indexSql);
                await using var command = new NpgsqlCommand(indexSql, connection);
                await command.ExecuteNonQueryAsync(cancellationToken);
                logger.LogDebug("Successfully created/verified index");
            }
            catch (PostgresException ex) when (ex.SqlState == "42P07") // Duplicate table
            {
                // IF NOT EXISTS usually turns a name clash into a notice; this branch catches the
                // error if it is still raised.
                logger.LogDebug("Index already exists: {IndexSql}", indexSql);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to create index: {IndexSql}", indexSql);
            }
        }
    }

    /// <summary>
    /// Creates indexes for SQLite database.
    /// </summary>
    private static async Task CreateSqliteIndexesAsync(string connectionString, ILogger logger, CancellationToken cancellationToken)
    {
        var indexes = new[]
        {
            // ChatMessages index - optimize for message retrieval by chat with pagination
            "CREATE INDEX IF NOT EXISTS IX_ChatMessages_ChatId_CreatedAt ON chatmessages (ChatId, CreatedAt);",

            // MessageQueues index - optimize for message queue processing by chat with order
            "CREATE INDEX IF NOT EXISTS IX_MessageQueues_ChatId_ProcessingOrder ON messagequeues (ChatId, ProcessingOrder);",

            // KanbanColumns index - optimize for kanban columns by board with position
            "CREATE INDEX IF NOT EXISTS IX_KanbanColumns_BoardId_Position ON kanbancolumns (BoardId, Position);",

            // KanbanCards index - optimize for kanban cards by column and position
            "CREATE INDEX IF NOT EXISTS IX_KanbanCards_ColumnId_Position ON kanbancards (ColumnId, Position);",

            // Permissions unique index - prevent duplicate permissions
            "CREATE UNIQUE INDEX IF NOT EXISTS UIX_Permissions_ToolName_Command ON permissions (ToolName, Command);",

            // Commits unique index - ensure commit hashes are unique per repository
            "CREATE UNIQUE INDEX IF NOT EXISTS UIX_Commits_Hash_Repo ON commits (hash, repo);",
        };

        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        foreach (var indexSql in indexes)
        {
            try
            {
                logger.LogDebug("Executing: {Sql}", indexSql);
                await using var command = new SqliteCommand(indexSql, connection);
                await command.ExecuteNonQueryAsync(cancellationToken);
                logger.LogDebug("Successfully created/verified index");
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 1) // Index already exists
            {
                // Code 1 is SQLite's generic error code, so this branch also takes other SQL
                // errors, such as a missing table or column, logging them at debug level.
                logger.LogDebug("Index already exists: {IndexSql}", indexSql);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to create index: {IndexSql}", indexSql);
            }
        }
    }

    /// <summary>
    /// Runs data migrations to convert column types that NHibernate's SchemaUpdate doesn't properly handle.
    /// This fixes issues like int32 columns that should be int64.
    /// </summary>
    public static async Task RunDataMigrationsAsync(string connectionString, ILogger logger, CancellationToken cancellationToken = default)
    {
        // This test is wider than the one in CreateConfiguration, because "Host=" or "Port="
        // anywhere also selects PostgreSQL. A string such as "Port=5432;Host=db" takes the
        // PostgreSQL path here but the SQLite path in the other methods.
        var isPostgres = connectionString.StartsWith("Host=") ||
                        connectionString.StartsWith("Server=") ||
                        connectionString.Contains("Host=") ||
                        connectionString.Contains("Port=") ||
                        connectionString.Contains("postgresql");

        try
        {
            logger.LogInformation("Running data migrations for {Database}...", isPostgres ? "PostgreSQL" : "SQLite");

            if (isPostgres)
            {
                await MigrateChatColumnsToBigintAsync(connectionString, logger, cancellationToken);
                await FixNullMessageCountPostgresAsync(connectionString, logger, cancellationToken);
            }
            else
            {
                await FixNullMessageCountSqliteAsync(connectionString, logger, cancellationToken);
            }

            logger.LogInformation("Data migrations completed successfully");
        }
        catch (Exception ex)
        {
            // Errors are only logged, and nothing tells the caller that a migration failed.
            logger.LogError(ex, "Failed to run data migrations");
        }
    }

    /// <summary>
    /// Ensures chats.Prompts and token columns are bigint (Int64) in PostgreSQL.
    /// NHibernate's SchemaUpdate can't alter int32 to int64, so we do it manually.
    /// </summary>
    private static async Task MigrateChatColumnsToBigintAsync(string connectionString, ILogger logger, CancellationToken cancellationToken)
    {
        var columns = new[] { "totalinputtokens", "totaloutputtokens", "totalcachewritetokens", "totalcachereadtokens", "totalprocessingtimems", "prompts" };

        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        foreach (var column in columns)
        {
            try
            {
                // information_schema stores folded names, hence the lowercase column list. The
                // query is not limited to one schema, so the first "chats" table found in any
                // schema is the one checked.
                await using var checkCommand = new NpgsqlCommand(
                    $"SELECT data_type FROM information_schema.columns WHERE table_name = 'chats' AND column_name = @col",
                    connection);
                checkCommand.Parameters.AddWithValue("col", column);
                var dataTypeObj = await checkCommand.ExecuteScalarAsync(cancellationToken);

                if (dataTypeObj is null || dataTypeObj is DBNull)
                {
                    logger.LogDebug("Column {Column} not found in chats table, skipping", column);
                    continue;
                }

                var dataType = dataTypeObj.ToString()!.Trim();
                // Any type other than bigint is converted. A conversion PostgreSQL refuses is
                // logged as a warning and the next column is tried.
                if (!dataType.Equals("bigint", StringComparison.OrdinalIgnoreCase))
                {
                    // integer converts implicitly to bigint, so no USING clause is needed. Columns
                    // already bigint are skipped, so a rerun changes nothing.
                    var alterSql = $"ALTER TABLE chats ALTER COLUMN {column} TYPE bigint";
                    await using var alterCommand = new NpgsqlCommand(alterSql, connection);
                    await alterCommand.ExecuteNonQueryAsync(cancellationToken);
                    logger.LogInformation("Migrated chats.{Column} from {OldType} to bigint", column, dataType);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to migrate chats.{Column} to bigint", column);
            }
        }
    }

    /// <summary>
    /// Backfills MessageCount for chats that have 0 or null MessageCount but actually have messages.
    /// </summary>
    private static async Task FixNullMessageCountPostgresAsync(string connectionString, ILogger logger, CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        // Check how many chats need fixing
        await using var checkCommand = new NpgsqlCommand(
            "SELECT COUNT(*) FROM chats WHERE MessageCount IS NULL OR MessageCount = 0",
            connection);
        var countResult = await checkCommand.ExecuteScalarAsync(cancellationToken);

        var count = Convert.ToInt32(countResult);
        // The count includes chats with no messages, which neither UPDATE touches. The logged
        // "found" number can therefore exceed "updated", and those chats are counted again on
        // every run.
        if (count == 0)
        {
            logger.LogInformation("No chats with null or zero MessageCount found");
            return;
        }

        logger.LogInformation("Found {Count} chats with null or zero MessageCount, updating...", count);

        // Update within a transaction to ensure persistence
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            // The join leaves out chats with no messages, so their MessageCount stays null or 0.
            var updateSql = @"
                UPDATE chats
                SET MessageCount = msg_counts.actual_count
                FROM (
                    SELECT ChatId, COUNT(*) as actual_count
                    FROM chatmessages
                    GROUP BY ChatId
                ) msg_counts
                WHERE chats.Id = msg_counts.ChatId
                AND (chats.MessageCount IS NULL OR chats.MessageCount = 0)";

            await using var updateCommand = new NpgsqlCommand(updateSql, connection, transaction);
            var updated = await updateCommand.ExecuteNonQueryAsync(cancellationToken);

            await transaction.CommitAsync(cancellationToken);
            logger.LogInformation("Updated {Count} chats with correct message counts (committed)", updated);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Backfills MessageCount for chats that have 0 or null MessageCount but actually have messages.
    /// </summary>
    private static async Task FixNullMessageCountSqliteAsync(string connectionString, ILogger logger, CancellationToken cancellationToken)
    {
        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        // Check how many chats need fixing
        await using var checkCommand = new SqliteCommand(
            "SELECT COUNT(*) FROM chats WHERE MessageCount IS NULL OR MessageCount = 0",
            connection);
        var countResult = await checkCommand.ExecuteScalarAsync(cancellationToken);

        var count = Convert.ToInt32(countResult);
        if (count == 0)
        {
            logger.LogInformation("No chats with null or zero MessageCount found");
            return;
        }

        logger.LogInformation("Found {Count} chats with null or zero MessageCount, updating...", count);

        // Update in a transaction to ensure persistence
        await using var transaction = connection.BeginTransaction();
        try
        {
            // EXISTS keeps chats without messages out. Without it the subquery would write 0 into
            // them and inflate the updated count.
            var updateSql = @"
                UPDATE chats
                SET MessageCount = (
                    SELECT COUNT(*)
                    FROM chatmessages
                    WHERE chatmessages.ChatId = chats.Id
                )
                WHERE (chats.MessageCount IS NULL OR chats.MessageCount = 0)
                AND EXISTS (
                    SELECT 1 FROM chatmessages WHERE chatmessages.ChatId = chats.Id
                )";

            // Microsoft.Data.Sqlite requires a command to carry the connection's active
            // transaction; otherwise execution throws.
            await using var updateCommand = new SqliteCommand(updateSql, connection, transaction);
            var updated = await updateCommand.ExecuteNonQueryAsync(cancellationToken);

            await transaction.CommitAsync(cancellationToken);
            logger.LogInformation("Updated {Count} chats with correct message counts (committed)", updated);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }
}
