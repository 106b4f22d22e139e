/*
 * Renames a PostgreSQL schema's capitalised tables, columns, indexes and id sequences to the
 * lowercase names listed in this class, and creates any listed lowercase id sequence that is still
 * absent. MigratePostgresTablesAsync is the public entry point and opens its own connection. If
 * any listed capitalised table exists, it migrates every mapping inside one transaction: a
 * clashing lowercase table is dropped, then the columns, the table and finally the index names are
 * renamed. A second transaction then renames or drops old sequences and creates missing ones. Each
 * drop and rename runs between a savepoint and its release or rollback, so one failed step is
 * logged and the rest continue; any exception that escapes is logged and the method returns false
 * instead of throwing.
 */
using Npgsql;
using Microsoft.Extensions.Logging;
using System.Data;

namespace Code.Data.NHibernate;

/// <summary>
/// Helper class to migrate old EF Core table names to NHibernate-style naming.
/// Old tables: Chats, ChatMessages, MessageQueues, KanbanBoards, etc. (with uppercase)
/// New tables: chats, chatmessages, messagequeues, kanbanboards, etc. (lowercase)
/// </summary>
public static class PostgresTableMigrationHelper
{
    /// <summary>
    /// Each entry pairs a capitalised table with its lowercase name, and its two column arrays are
    /// matched by position, so OldColumns[i] is renamed to NewColumns[i]. In every entry both
    /// arrays have the same length, and each new name is the old one lowercased. Entries are
    /// migrated in the order listed, all inside one transaction. The names are spliced into SQL
    /// text, so they must stay plain identifiers.
    /// </summary>
    private static readonly (string OldTable, string NewTable, string[] OldColumns, string[] NewColumns)[] TableMappings = new[]
    {
        ("Chats", "chats", 
            new[] { "Id", "SessionId", "Title", "CreatedAt", "UpdatedAt", "TotalCost", "TotalInputTokens", "TotalOutputTokens", "TotalCacheWriteTokens", "TotalCacheReadTokens", "TotalProcessingTimeMs", "Prompts", "MessageCount", "SystemPrompt", "Environment" },
            new[] { "id", "sessionid", "title", "createdat", "updatedat", "totalcost", "totalinputtokens", "totaloutputtokens", "totalcachewritetokens", "totalcachereadtokens", "totalprocessingtimems", "prompts", "messagecount", "systemprompt", "environment" }),
        ("ChatMessages", "chatmessages", 
            new[] { "Id", "ChatId", "SessionId", "Role", "MessageType", "ContentJson", "ToolCalls", "Raw", "CreatedAt", "Cost", "InputTokens", "OutputTokens", "CacheWriteTokens", "CacheReadTokens", "ProcessingTimeMs" },
            new[] { "id", "chatid", "sessionid", "role", "messagetype", "contentjson", "toolcalls", "raw", "createdat", "cost", "inputtokens", "outputtokens", "cachewritetokens", "cachereadtokens", "processingtimems" }),
        ("MessageQueues", "messagequeues", 
            new[] { "Id", "ChatId", "Role", "MessageType", "ContentJson", "ToolCalls", "Raw", "CreatedAt", "ProcessedAt", "ProcessingOrder", "Model", "ErrorMessage", "IsPaused" },
            new[] { "id", "chatid", "role", "messagetype", "contentjson", "toolcalls", "raw", "createdat", "processedat", "processingorder", "model", "errormessage", "ispaused" }),
        ("KanbanBoards", "kanbanboards", 
            new[] { "Id", "Name", "Description", "Position", "CreatedAt", "UpdatedAt" },
            new[] { "id", "name", "description", "position", "createdat", "updatedat" }),
        ("KanbanColumns", "kanbancolumns", 
            new[] { "Id", "Name", "Description", "BoardId", "Position", "CreatedAt", "UpdatedAt" },
            new[] { "id", "name", "description", "boardid", "position", "createdat", "updatedat" }),
        ("KanbanCards", "kanbancards", 
            new[] { "Id", "Description", "ColumnId", "Position", "Color", "Tags", "ChatId", "CreatedAt", "UpdatedAt" },
            new[] { "id", "description", "columnid", "position", "color", "tags", "chatid", "createdat", "updatedat" }),
        ("Permissions", "permissions", 
            new[] { "Id", "ToolName", "Command", "Allowed", "CreatedAt", "UpdatedAt" },
            new[] { "id", "toolname", "command", "allowed", "createdat", "updatedat" }),
        ("DatabaseSettings", "databasesettings", 
            new[] { "Id", "Key", "Value", "ValueType", "CreatedAt", "UpdatedAt" },
            new[] { "id", "key", "value", "valuetype", "createdat", "updatedat" }),
    };

    // Mapping for sequences: old EF Core sequence names -> new NHibernate sequence names
    // EF Core used PascalCase with table name: "Chats_Id_seq"
    // NHibernate expects lowercase: "chats_id_seq" (matching generator="native" which uses table_Id_seq)
    private static readonly (string OldSequence, string NewSequence)[] SequenceMappings = new[]
    {
        ("Chats_Id_seq", "chats_id_seq"),
        ("ChatMessages_Id_seq", "chatmessages_id_seq"),
        ("MessageQueues_Id_seq", "messagequeues_id_seq"),
        ("KanbanBoards_Id_seq", "kanbanboards_id_seq"),
        ("KanbanColumns_Id_seq", "kanbancolumns_id_seq"),
        ("KanbanCards_Id_seq", "kanbancards_id_seq"),
        ("Permissions_Id_seq", "permissions_id_seq"),
        ("DatabaseSettings_Id_seq", "databasesettings_id_seq"),
    };

    /// <summary>
    /// Check if connection is PostgreSQL
    /// </summary>
    private static bool IsPostgresConnection(string connectionString)
    {
        // The test is textual and case-sensitive. A string beginning with "Host=" or "Server=", or
        // containing "postgresql" in lowercase anywhere, counts as PostgreSQL. Anything else, such
        // as "Data Source=app.db", makes the caller skip all work and return false.
        return connectionString.StartsWith("Host=") || 
               connectionString.StartsWith("Server=") ||
               connectionString.Contains("postgresql");
    }

    /// <summary>
    /// Check if table exists in public schema with EXACT case (not lowercase)
    /// </summary>
    private static async Task<bool> TableExistsWithExactCaseAsync(NpgsqlConnection connection, string tableName, CancellationToken cancellationToken)
    {
        // Matching relname in pg_class compares the stored name exactly, so "Chats" and "chats"
        // are different tables here. relkind 'r' limits the check to ordinary tables in the public
        // schema, ignoring views, indexes and sequences of the same name.
        var command = new NpgsqlCommand(
            @"SELECT EXISTS (SELECT FROM pg_class WHERE relname = @tableName AND relkind = 'r' AND relnamespace = (SELECT oid FROM pg_namespace WHERE nspname = 'public'))",
            connection);
        try
        {
            // The name is passed as a parameter rather than as SQL text, so its case is kept
            // exactly as given.
            command.Parameters.AddWithValue("tableName", tableName);
            var result = await command.ExecuteScalarAsync(cancellationToken);
            // SELECT EXISTS always yields a single boolean row, so the scalar here is true or
            // false.
            return Convert.ToBoolean(result);
        }
        finally
        {
            // The command is disposed even when the query throws; the exception itself still
            // reaches the caller.
            await command.DisposeAsync();
        }
    }

    /// <summary>
    /// List all existing old EF Core tables
    /// </summary>
    private static async Task<List<string>> FindExistingOldTablesAsync(NpgsqlConnection connection, ILogger? logger, CancellationToken cancellationToken)
    {
        // Holds only those capitalised names from TableMappings that are present, in mapping
        // order. An empty list tells the caller no table migration is needed.
        var existingTables = new List<string>();
        
        // This block only logs every ordinary table in the public schema. A failure here is logged
        // as a warning and does not stop the per-table checks that follow.
        try
        {
            // Query pg_class with relname - bypassing all PostgreSQL case handling
            await using var allTablesCommand = new NpgsqlCommand(
                @"SELECT relname FROM pg_class WHERE relkind = 'r' AND relnamespace = (SELECT oid FROM pg_namespace WHERE nspname = 'public') ORDER BY relname",
                connection);
            {
                // Declared inside the inner braces so the reader is disposed before the next
                // command runs, because an Npgsql connection allows only one open reader at a
                // time.
                await using var reader = await allTablesCommand.ExecuteReaderAsync(cancellationToken);
                var allTables = new List<string>();
                while (await reader.ReadAsync(cancellationToken))
                {
                    allTables.Add(reader.GetString(0));
                }
                logger?.LogInformation("Existing tables in database (from pg_class): {Tables}", string.Join(", ", allTables));
            }
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Failed to list existing tables");
        }
        
        // We're looking for tables that need to be renamed TO lowercase
        foreach (var mapping in TableMappings)
        {
            // Check if the OLD table (with uppercase) exists - this is what needs migration
            var oldExists = await TableExistsWithExactCaseAsync(connection, mapping.OldTable, cancellationToken);
            // Only an exact-case match counts, so a database that already holds only the lowercase
            // tables yields an empty list.
            if (oldExists)
            {
                logger?.LogInformation("Found old EF Core table: {TableName}", mapping.OldTable);
                existingTables.Add(mapping.OldTable);
            }
        }
        
        return existingTables;
    }

    /// <summary>
    /// Drop the new lowercase table if it exists (self-healing for partial migrations)
    /// </summary>
    private static async Task DropNewTableIfOldExistsAsync(
        NpgsqlConnection connection, 
        ILogger? logger, 
        string oldTable, 
        string newTable,
        CancellationToken cancellationToken)
    {
        // Both names are checked with exact case. The caller has already seen the old table, but
        // the check is repeated so this method decides on its own.
        var oldExists = await TableExistsWithExactCaseAsync(connection, oldTable, cancellationToken);
        var newExists = await TableExistsWithExactCaseAsync(connection, newTable, cancellationToken);
        
        // When both exist, the lowercase table is dropped so that the later ALTER TABLE ... RENAME
        // is not blocked by a name already in use. When only the lowercase table exists it is
        // kept, and when neither exists nothing happens.
        if (oldExists && newExists)
        {
            // Both exist - drop the LOWERCASE one (this is the bug from previous migrations)
            // The EXISTING lowercase table is the problem, drop it so we can rename the uppercase one
            try
            {
                // Inside the surrounding transaction, a failed statement would leave the whole
                // transaction aborted. The savepoint lets a failed drop be undone on its own, so
                // the remaining tables can still be migrated.
                await ExecuteSavepointCommandAsync(connection, "SAVEPOINT drop_table", cancellationToken);
                // newTable is unquoted, so PostgreSQL folds it to lowercase. CASCADE also removes
                // objects that depend on that table, such as foreign keys pointing to it.
                var dropCommand = new NpgsqlCommand($"DROP TABLE {newTable} CASCADE", connection);
                try
                {
                    await dropCommand.ExecuteNonQueryAsync(cancellationToken);
                    logger?.LogInformation("Dropped lowercase table: {TableName} (will replace with {OldTable})", newTable, oldTable);
                    // Releasing keeps the drop within the enclosing transaction; it only becomes
                    // permanent when the caller commits.
                    await ExecuteSavepointCommandAsync(connection, "RELEASE SAVEPOINT drop_table", cancellationToken);
                }
                finally
                {
                    await dropCommand.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                // Rolling back to the savepoint discards only the failed drop and leaves the
                // transaction usable. The failure is logged as a warning rather than rethrown.
                await ExecuteSavepointCommandAsync(connection, "ROLLBACK TO SAVEPOINT drop_table", cancellationToken);
                logger?.LogWarning(ex, "Failed to drop table {TableName}", newTable);
            }
        }
        else if (newExists)
        {
            // New table exists but old doesn't - keep the new table
            logger?.LogInformation("Lowercase table {TableName} exists but no uppercase replacement found - keeping it", newTable);
        }
    }

    /// <summary>
    /// Rename columns in a table
    /// </summary>
    private static async Task RenameColumnsAsync(
        NpgsqlConnection connection,
        ILogger? logger,
        string tableName,
        string[] oldColumns,
        string[] newColumns,
        CancellationToken cancellationToken)
    {
        // First, list all existing columns in the table to debug
        var columnsCommand = new NpgsqlCommand(
            @"SELECT a.attname FROM pg_attribute a
              JOIN pg_class c ON a.attrelid = c.oid
              JOIN pg_namespace n ON c.relnamespace = n.oid
              WHERE c.relname = @tableName AND n.nspname = 'public' AND a.attnum > 0 AND NOT a.attisdropped",
            connection);
        // The try/finally disposes the catalogue command however the renames below end.
        try
        {
            // tableName is the old capitalised name here, because MigrateTableAsync calls this
            // method before the table itself is renamed.
            columnsCommand.Parameters.AddWithValue("tableName", tableName);
            // Collects the table's live column names with their exact case. attnum > 0 leaves out
            // system columns, and attisdropped leaves out dropped ones.
            var existingColumnsList = new HashSet<string>();
            
            // The reader is closed in the finally below before any ALTER runs on the same
            // connection.
            var reader = await columnsCommand.ExecuteReaderAsync(cancellationToken);
            try
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    existingColumnsList.Add(reader.GetString(0));
                }
            }
            finally
            {
                await reader.DisposeAsync();
            }
            
            logger?.LogDebug("Found columns in {TableName}: {Columns}", tableName, string.Join(", ", existingColumnsList));
            
            // Pairs are walked by index, and the loop stops at the shorter array, so a trailing
            // name without a partner is ignored. For example, in the Chats arrays index 5 holds
            // "TotalCost" and totalcost, so that pair renames "TotalCost" to totalcost.
            for (int i = 0; i < oldColumns.Length && i < newColumns.Length; i++)
            {
                var oldColumn = oldColumns[i];
                var newColumn = newColumns[i];
                
                // A column whose exact old name is absent is skipped, for example one already
                // lowercased by an earlier run, so a repeated run passes over it.
                if (!existingColumnsList.Contains(oldColumn))
                {
                    logger?.LogDebug("Column {Table}.{OldColumn} not found, skipping", tableName, oldColumn);
                    continue;
                }
                
                try
                {
                    // Each column gets its own savepoint under a reused name. It is released on
                    // success or rolled back on failure before the next column, so one failed
                    // rename does not abort the enclosing transaction.
                    await ExecuteSavepointCommandAsync(connection, "SAVEPOINT rename_column", cancellationToken);
                    // The table and old column names are quoted to keep their capitals. The new
                    // column name is left unquoted, so it is stored folded to lowercase.
                    var sql = $"ALTER TABLE \"{tableName}\" RENAME COLUMN \"{oldColumn}\" TO {newColumn}";
                    var command = new NpgsqlCommand(sql, connection);
                    try
                    {
                        await command.ExecuteNonQueryAsync(cancellationToken);
                        logger?.LogInformation("Renamed column: {Table}.{OldColumn} -> {NewColumn}", tableName, oldColumn, newColumn);
                        await ExecuteSavepointCommandAsync(connection, "RELEASE SAVEPOINT rename_column", cancellationToken);
                    }
                    finally
                    {
                        await command.DisposeAsync();
                    }
                }
                catch (PostgresException ex) when (ex.SqlState == "42703") // undefined_column
                {
                    // SQLSTATE 42703 (undefined_column) means the column was missing when the
                    // ALTER ran. It is logged only at debug level, while any other failure below
                    // is logged as a warning.
                    await ExecuteSavepointCommandAsync(connection, "ROLLBACK TO SAVEPOINT rename_column", cancellationToken);
                    logger?.LogDebug("Column {Table}.{OldColumn} does not exist, skipping", tableName, oldColumn);
                }
                catch (Exception ex)
                {
                    await ExecuteSavepointCommandAsync(connection, "ROLLBACK TO SAVEPOINT rename_column", cancellationToken);
                    logger?.LogWarning(ex, "Failed to rename column {Table}.{OldColumn}", tableName, oldColumn);
                }
            }
        }
        finally
        {
            await columnsCommand.DisposeAsync();
        }
    }

    /// <summary>
    /// Runs a fixed, parameterless statement on the shared connection. Every SAVEPOINT, RELEASE
    /// SAVEPOINT and ROLLBACK TO SAVEPOINT in this class goes through here, and its exceptions are
    /// not caught, so they propagate to the caller.
    /// </summary>
    private static async Task ExecuteSavepointCommandAsync(NpgsqlConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Rename indexes to lowercase after table rename
    /// </summary>
    private static async Task RenameIndexesAsync(
        NpgsqlConnection connection,
        ILogger? logger,
        string tableName,
        CancellationToken cancellationToken)
    {
        // Find all indexes for the table (they might have uppercase names)
        var indexCommand = new NpgsqlCommand(
            @"SELECT indexname, indexdef FROM pg_indexes WHERE tablename = @tableName AND schemaname = 'public'",
            connection);
        try
        {
            // Called with the new lowercase table name, since the table has already been renamed
            // by then; pg_indexes matches that name exactly.
            indexCommand.Parameters.AddWithValue("tableName", tableName);
            
            // Only the index name is read; the indexdef column selected alongside it is not used.
            // All names are buffered first so the reader is closed before any ALTER INDEX runs.
            var indexes = new List<string>();
            var reader = await indexCommand.ExecuteReaderAsync(cancellationToken);
            try
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    indexes.Add(reader.GetString(0));
                }
            }
            finally
            {
                await reader.DisposeAsync();
            }
            
            // An index is renamed only when lowercasing changes its name and the name does not
            // contain "_pkey". Names already in lowercase are left untouched.
            foreach (var indexName in indexes)
            {
                // Check if index name contains uppercase characters
                if (indexName != indexName.ToLowerInvariant() && !indexName.Contains("_pkey"))
                {
                    // For example, a name such as "IX_ChatMessages_ChatId" becomes
                    // ix_chatmessages_chatid.
                    var newName = indexName.ToLowerInvariant();
                    try
                    {
                        // Same savepoint pattern as the column renames: each index is renamed or
                        // rolled back on its own, so a failure leaves the transaction usable.
                        await ExecuteSavepointCommandAsync(connection, "SAVEPOINT rename_index", cancellationToken);
                        // The old name is quoted to match its capitals; the new one is unquoted
                        // and already lowercase.
                        var renameCommand = new NpgsqlCommand(
                            $"ALTER INDEX \"{indexName}\" RENAME TO {newName}",
                            connection);
                        try
                        {
                            await renameCommand.ExecuteNonQueryAsync(cancellationToken);
                            logger?.LogInformation("Renamed index: {OldIndex} -> {NewIndex}", indexName, newName);
                            await ExecuteSavepointCommandAsync(connection, "RELEASE SAVEPOINT rename_index", cancellationToken);
                        }
                        finally
                        {
                            await renameCommand.DisposeAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        await ExecuteSavepointCommandAsync(connection, "ROLLBACK TO SAVEPOINT rename_index", cancellationToken);
                        logger?.LogWarning(ex, "Failed to rename index {IndexName}", indexName);
                    }
                }
            }
        }
        finally
        {
            await indexCommand.DisposeAsync();
        }
    }

    /// <summary>
    /// Create missing sequences that NHibernate expects
    /// This ensures sequences exist before tables references them
    /// </summary>
    private static async Task CreateMissingSequencesAsync(
        NpgsqlConnection connection,
        ILogger? logger,
        CancellationToken cancellationToken)
    {
        // List of sequences that NHibernate expects (lowercase with table_Id_seq naming)
        var expectedSequences = new[]
        {
            ("chats", "chats_id_seq"),
            ("chatmessages", "chatmessages_id_seq"),
            ("messagequeues", "messagequeues_id_seq"),
            ("kanbanboards", "kanbanboards_id_seq"),
            ("kanbancolumns", "kanbancolumns_id_seq"),
            ("kanbancards", "kanbancards_id_seq"),
            ("permissions", "permissions_id_seq"),
            ("databasesettings", "databasesettings_id_seq"),
        };

        // Each pair is handled independently. A failure to create one sequence is logged inside
        // the call, and the loop moves on to the next.
        foreach (var (tableName, sequenceName) in expectedSequences)
        {
            await CreateSequenceIfMissingAsync(connection, logger, tableName, sequenceName, cancellationToken);
        }
    }

    /// <summary>
    /// Creates sequenceName only when pg_sequences lists no sequence of that exact name in the
    /// public schema. The new sequence starts just past the table's current highest id, so its
    /// first values do not repeat ids already stored.
    /// </summary>
    private static async Task CreateSequenceIfMissingAsync(
        NpgsqlConnection connection,
        ILogger? logger,
        string tableName,
        string sequenceName,
        CancellationToken cancellationToken)
    {
        // Check if sequence already exists
        var checkCommand = new NpgsqlCommand(
            @"SELECT EXISTS (SELECT FROM pg_sequences WHERE schemaname = 'public' AND sequencename = @sequenceName)",
            connection);
        try
        {
            checkCommand.Parameters.AddWithValue("sequenceName", sequenceName);
            var exists = Convert.ToBoolean(await checkCommand.ExecuteScalarAsync(cancellationToken));
            if (exists)
            {
                logger?.LogDebug("Sequence {SequenceName} already exists", sequenceName);
                return;
            }

            // Create the sequence with a start value based on existing data
            try
            {
                // Get max ID from the table to set sequence start value
                var maxId = await GetMaxIdForTableAsync(connection, tableName, cancellationToken);
                // Example: if the table's highest id is 41, the sequence is created with START 42;
                // an empty or missing table gives 0, so START 1.
                var startValue = maxId + 1;

                // The sequence name is spliced in unquoted, so it is created under its lowercase
                // form.
                var createCommand = new NpgsqlCommand(
                    $@"CREATE SEQUENCE {sequenceName} START {startValue}",
                    connection);
                try
                {
                    await createCommand.ExecuteNonQueryAsync(cancellationToken);
                    logger?.LogInformation("Created sequence {SequenceName} for table {TableName} starting at {StartValue}", sequenceName, tableName, startValue);
                }
                finally
                {
                    await createCommand.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                // A failure while creating the sequence is logged as a warning rather than thrown.
                // Errors from the existence query above are not caught here.
                logger?.LogWarning(ex, "Failed to create sequence {SequenceName} for table {TableName}", sequenceName, tableName);
            }
        }
        finally
        {
            await checkCommand.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns the highest id in tableName, or 0. It returns 0 when pg_tables lists no such table
    /// in public, when the table is empty (COALESCE turns the null MAX into 0), and when any
    /// exception occurs, since the bare catch swallows every error, including a value
    /// Convert.ToInt32 cannot hold.
    /// </summary>
    private static async Task<int> GetMaxIdForTableAsync(NpgsqlConnection connection, string tableName, CancellationToken cancellationToken)
    {
        try
        {
            // Check if table exists first
            var checkCommand = new NpgsqlCommand(
                @"SELECT EXISTS (SELECT FROM pg_tables WHERE schemaname = 'public' AND tablename = @tableName)",
                connection);
            try
            {
                checkCommand.Parameters.AddWithValue("tableName", tableName);
                var exists = Convert.ToBoolean(await checkCommand.ExecuteScalarAsync(cancellationToken));
                if (!exists)
                    return 0;

                // Get max ID
                var command = new NpgsqlCommand($"SELECT COALESCE(MAX(id), 0) FROM {tableName}", connection);
                try
                {
                    var result = await command.ExecuteScalarAsync(cancellationToken);
                    // The null and DBNull checks are a second guard; with COALESCE in the query
                    // the scalar is a number even for an empty table.
                    return result != null && result != DBNull.Value ? Convert.ToInt32(result) : 0;
                }
                finally
                {
                    await command.DisposeAsync();
                }
            }
            finally
            {
                await checkCommand.DisposeAsync();
            }
        }
        catch
        {
            // Table might not exist or other error
        }
        // Reached only through the catch, since every path that completes the try returns inside
        // it.
        return 0;
    }

    /// <summary>
    /// Rename sequences to new NHibernate naming convention
    /// </summary>
    private static async Task RenameSequencesAsync(
        NpgsqlConnection connection,
        ILogger? logger,
        CancellationToken cancellationToken)
    {
        // List ALL sequences in the database to debug
        var listSeqCommand = new NpgsqlCommand(
            @"SELECT sequencename FROM pg_sequences WHERE schemaname = 'public' ORDER BY sequencename",
            connection);
        try
        {
            // The snapshot is taken once, before any changes, and is not updated by the drops and
            // renames below. The creation step at the end queries pg_sequences again.
            var allSequences = new HashSet<string>();
            var reader = await listSeqCommand.ExecuteReaderAsync(cancellationToken);
            try
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    allSequences.Add(reader.GetString(0));
                }
            }
            finally
            {
                await reader.DisposeAsync();
            }
            
            logger?.LogInformation("Found existing sequences: {Sequences}", string.Join(", ", allSequences));

            // Each mapping falls into one of three cases. If the old name is absent, nothing
            // happens; if both names exist, the old sequence is dropped; if only the old one
            // exists, it is renamed. For example, with "Chats_Id_seq" present and "chats_id_seq"
            // absent, the sequence is renamed, and the later creation step then finds chats_id_seq
            // and leaves it alone.
            foreach (var mapping in SequenceMappings)
            {
                var oldSeq = mapping.OldSequence;
                var newSeq = mapping.NewSequence;

                // Check if old sequence exists
                if (!allSequences.Contains(oldSeq))
                {
                    logger?.LogDebug("Sequence {OldSequence} not found, skipping", oldSeq);
                    continue;
                }

                // Check if new sequence already exists
                if (allSequences.Contains(newSeq))
                {
                    // Old sequence exists but new one already exists - drop the old (it's a leftover)
                    logger?.LogInformation(
                        "New sequence {NewSequence} already exists, dropping old sequence {OldSequence}", 
                        newSeq, oldSeq);
                    
                    try
                    {
                        await ExecuteSavepointCommandAsync(connection, "SAVEPOINT drop_sequence", cancellationToken);
                        // The old name is quoted for exact case, and IF EXISTS keeps the drop from
                        // failing if it is already gone. CASCADE also removes objects that depend
                        // on the sequence, such as a column default that uses it.
                        var dropCommand = new NpgsqlCommand(
                            $@"DROP SEQUENCE IF EXISTS ""{oldSeq}"" CASCADE",
                            connection);
                        try
                        {
                            await dropCommand.ExecuteNonQueryAsync(cancellationToken);
                            logger?.LogInformation("Dropped old sequence: {OldSequence}", oldSeq);
                            await ExecuteSavepointCommandAsync(connection, "RELEASE SAVEPOINT drop_sequence", cancellationToken);
                        }
                        finally
                        {
                            await dropCommand.DisposeAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        await ExecuteSavepointCommandAsync(connection, "ROLLBACK TO SAVEPOINT drop_sequence", cancellationToken);
                        logger?.LogWarning(ex, "Failed to drop old sequence {OldSequence}", oldSeq);
                    }
                    // Skips the rename branch, since the lowercase sequence is already in place.
                    continue;
                }

                // Rename: ALTER SEQUENCE old RENAME TO new
                try
                {
                    await ExecuteSavepointCommandAsync(connection, "SAVEPOINT rename_sequence", cancellationToken);
                    // Renaming keeps the sequence's current value, so ids continue from where the
                    // capitalised sequence stopped.
                    var renameCommand = new NpgsqlCommand(
                        $@"ALTER SEQUENCE ""{oldSeq}"" RENAME TO {newSeq}",
                        connection);
                    try
                    {
                        await renameCommand.ExecuteNonQueryAsync(cancellationToken);
                        logger?.LogInformation("Renamed sequence: {OldSequence} -> {NewSequence}", oldSeq, newSeq);
                        await ExecuteSavepointCommandAsync(connection, "RELEASE SAVEPOINT rename_sequence", cancellationToken);
                    }
                    finally
                    {
                        await renameCommand.DisposeAsync();
                    }
                }
                catch (PostgresException ex) when (ex.SqlState == "42P01") // undefined_table
                {
                    // SQLSTATE 42P01 (undefined_table) is how PostgreSQL reports a missing
                    // relation, including a sequence. It is logged at debug level, while any other
                    // error becomes a warning.
                    await ExecuteSavepointCommandAsync(connection, "ROLLBACK TO SAVEPOINT rename_sequence", cancellationToken);
                    logger?.LogDebug("Sequence {OldSequence} does not exist, skipping", oldSeq);
                }
                catch (Exception ex)
                {
                    await ExecuteSavepointCommandAsync(connection, "ROLLBACK TO SAVEPOINT rename_sequence", cancellationToken);
                    logger?.LogWarning(ex, "Failed to rename sequence {OldSequence}", oldSeq);
                }
            }

            // Create missing sequences that NHibernate expects
            await CreateMissingSequencesAsync(connection, logger, cancellationToken);
        }
        finally
        {
            await listSeqCommand.DisposeAsync();
        }
    }

    /// <summary>
    /// Perform manual table migration from EF Core naming to NHibernate naming
    /// </summary>
    private static async Task MigrateTableAsync(
        NpgsqlConnection connection, 
        ILogger? logger,
        string oldTable,
        string newTable,
        string[] oldColumns,
        string[] newColumns,
        CancellationToken cancellationToken)
    {
        // Check if old table exists
        var oldExists = await TableExistsWithExactCaseAsync(connection, oldTable, cancellationToken);
        
        // An absent capitalised table means there is nothing to migrate; this is also how a second
        // run passes over tables it already renamed.
        if (!oldExists)
        {
            logger?.LogDebug("Old table {OldTable} does not exist, skipping", oldTable);
            return;
        }

        // Drop new table if it exists (for partial migrations)
        await DropNewTableIfOldExistsAsync(connection, logger, oldTable, newTable, cancellationToken);

        // Rename columns BEFORE renaming table (while still referencing old table name)
        await RenameColumnsAsync(connection, logger, oldTable, oldColumns, newColumns, cancellationToken);

        // Rename table
        try
        {
            // The savepoint confines a failed table rename, so the transaction stays usable for
            // the next mapping.
            await ExecuteSavepointCommandAsync(connection, "SAVEPOINT rename_table", cancellationToken);
            // Quoting keeps the old capitalised name; newTable is unquoted and stored in
            // lowercase.
            var sql = $"ALTER TABLE \"{oldTable}\" RENAME TO {newTable}";
            var command = new NpgsqlCommand(sql, connection);
            try
            {
                await command.ExecuteNonQueryAsync(cancellationToken);
                logger?.LogInformation("Renamed table: {OldTable} -> {NewTable}", oldTable, newTable);
                await ExecuteSavepointCommandAsync(connection, "RELEASE SAVEPOINT rename_table", cancellationToken);
            }
            finally
            {
                await command.DisposeAsync();
            }
        }
        catch (PostgresException ex) when (ex.SqlState == "42P01") // undefined_table
        {
            // After a 42P01 rollback, the method still goes on to the index step for the new name.
            await ExecuteSavepointCommandAsync(connection, "ROLLBACK TO SAVEPOINT rename_table", cancellationToken);
            logger?.LogDebug("Table {OldTable} does not exist, skipping", oldTable);
        }
        catch (Exception ex)
        {
            await ExecuteSavepointCommandAsync(connection, "ROLLBACK TO SAVEPOINT rename_table", cancellationToken);
            logger?.LogWarning(ex, "Failed to rename table {OldTable} to {NewTable}", oldTable, newTable);
            // Any other failure returns before the index step, leaving this table under its old
            // name while the caller moves on to the next mapping.
            return;
        }

        // Rename indexes to lowercase
        await RenameIndexesAsync(connection, logger, newTable, cancellationToken);
    }

    /// <summary>
    /// Perform manual table migration from EF Core naming to NHibernate naming
    /// </summary>
    /// <returns>True if table migration was performed</returns>
    public static async Task<bool> MigratePostgresTablesAsync(
        string connectionString,
        ILogger? logger,
        CancellationToken cancellationToken = default)
    {
        // Only applies to PostgreSQL
        if (!IsPostgresConnection(connectionString))
        {
            logger?.LogDebug("Not a PostgreSQL connection, skipping table migration");
            return false;
        }

        logger?.LogInformation("Checking for PostgreSQL table migration...");

        try
        {
            // The connection lives for the whole method, and both transactions and every helper
            // call share it.
            await using var connection = new Npgsql.NpgsqlConnection(connectionString);
            await connection.OpenAsync(cancellationToken);
            
            // First, check if any old tables exist
            var existingOldTables = await FindExistingOldTablesAsync(connection, logger, cancellationToken);
            // The return value reflects whether capitalised tables were found, not whether each
            // rename succeeded, since step failures inside the helpers are logged and swallowed.
            var needsMigration = existingOldTables.Count > 0;

            if (needsMigration)
            {
                logger?.LogWarning("Found {Count} old EF Core tables: {Tables}. Starting migration to NHibernate naming...",
                    existingOldTables.Count, string.Join(", ", existingOldTables));

                // Manual table and column rename
                await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
                // All table mappings run in one transaction. An exception that escapes a helper,
                // such as a failed savepoint statement, rolls back every table rename made so far
                // and is rethrown to the outer catch.
                try
                {
                    foreach (var mapping in TableMappings)
                    {
                        await MigrateTableAsync(
                            connection, 
                            logger, 
                            mapping.OldTable, 
                            mapping.NewTable,
                            mapping.OldColumns,
                            mapping.NewColumns,
                            cancellationToken);
                    }

                    // The commit happens once, after all mappings; failed steps were already
                    // undone individually at their savepoints.
                    await transaction.CommitAsync(cancellationToken);
                    logger?.LogInformation("PostgreSQL table migration completed successfully");
                }
                catch (Exception)
                {
                    await transaction.RollbackAsync(cancellationToken);
                    throw;
                }
            }
            else
            {
                logger?.LogInformation("No old EF Core tables found, table migration not needed");
            }

            // ALWAYS rename sequences after table migration (regardless of whether tables were renamed)
            await using var seqTransaction = await connection.BeginTransactionAsync(cancellationToken);
            // The sequence work runs in its own transaction even when no table was migrated, so a
            // database with only old sequence names, or missing sequences, is still handled. Table
            // renames committed above stay committed if this part fails.
            try
            {
                await RenameSequencesAsync(connection, logger, cancellationToken);
                await seqTransaction.CommitAsync(cancellationToken);
            }
            catch (Exception)
            {
                await seqTransaction.RollbackAsync(cancellationToken);
                throw;
            }

            // This is true only when capitalised tables were found and both transactions
            // committed.
            return needsMigration;
        }
        catch (Exception ex)
        {
            // Any exception, from opening the connection to either transaction, ends here and
            // yields false. If the sequence step was the one that failed, the table renames
            // committed earlier remain in place despite the false result.
            logger?.LogError(ex, "PostgreSQL table migration failed");
            // Don't throw - let HBM2DDL try to handle it
            return false;
        }
    }
}
