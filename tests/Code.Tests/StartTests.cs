using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace Code.Tests;

public class StartTests
{
    /// <summary>
    /// Names are compared ignoring case, so the check holds whichever case each provider gives the
    /// tables.
    /// </summary>
    private static readonly string[] MappedTables =
        ["chats", "chatmessages", "messagequeues", "kanbanboards", "kanbancolumns", "kanbancards", "permissions", "databasesettings", "commits"];

    [Fact]
    public void SqliteDatabaseIsCreatedWithEveryTableAndKeptOnTheNextStart()
    {
        string projectPath;
        var database = "";
        using (var host = new ProgramHost())
        {
            projectPath = host.ProjectPath;
            database = Path.Combine(projectPath, ".cyririo", "project.db");
            // With pooling off, disposing the connection closes the database file, so no handle
            // stays open when the second program starts on it.
            using var connection = new SqliteConnection($"Data Source={database};Pooling=false");
            connection.Open();
            var tables = Query(connection, "SELECT name FROM sqlite_master WHERE type = 'table'");
            Assert.All(MappedTables, t => Assert.Contains(t, tables, StringComparer.OrdinalIgnoreCase));
            // The row is written while the first program runs. The second start must neither
            // recreate the table nor wipe it.
            Execute(connection, "INSERT INTO databasesettings (id, key, value, valuetype, createdat, updatedat) VALUES (999999, 'kept', 'yes', 'string', '2026-01-01', '2026-01-01')");
        }

        // The same project folder makes the second program open the database the first one
        // created.
        using (new ProgramHost(projectPath: projectPath))
        {
            using var connection = new SqliteConnection($"Data Source={database};Pooling=false");
            connection.Open();
            Assert.Equal(["yes"], Query(connection, "SELECT value FROM databasesettings WHERE key = 'kept'"));
        }
    }

    [Fact]
    public void PostgresConnectionStringCreatesTheSameTables()
    {
        var server = Environment.GetEnvironmentVariable("MELREVEX_TEST_POSTGRES");
        // A missing server fails the test instead of skipping it.
        Assert.False(string.IsNullOrEmpty(server), "Set MELREVEX_TEST_POSTGRES to a PostgreSQL server (.ci/run does)");
        // A fresh name for every run keeps runs apart. It has only lowercase hex digits and
        // letters, so it needs no quoting in CREATE DATABASE.
        var database = "melrevex_" + Guid.NewGuid().ToString("N")[..12];
        using (var admin = new NpgsqlConnection(server))
        {
            admin.Open();
            new NpgsqlCommand($"CREATE DATABASE {database}", admin).ExecuteNonQuery();
        }

        var connectionString = $"{server};Database={database}";
        using (new ProgramHost(new() { ["CYRIRIO_CODE_DATABASE"] = connectionString }))
        {
            using var connection = new NpgsqlConnection(connectionString);
            connection.Open();
            using var command = new NpgsqlCommand("SELECT table_name FROM information_schema.tables WHERE table_schema = 'public'", connection);
            using var reader = command.ExecuteReader();
            var tables = new List<string>();
            while (reader.Read())
                tables.Add(reader.GetString(0));
            Assert.All(MappedTables, t => Assert.Contains(t, tables, StringComparer.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Gives the first column of every row as text.
    /// </summary>
    private static List<string> Query(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var result = new List<string>();
        while (reader.Read())
            result.Add(reader.GetString(0));
        return result;
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
