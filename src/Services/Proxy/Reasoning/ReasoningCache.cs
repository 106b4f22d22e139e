using System.Text.Json;
using Code.Services.Proxy.Models;
using Microsoft.Data.Sqlite;

namespace Code.Services.Proxy.Reasoning;

/// <summary>
/// Reasoning content of assistant messages, kept in the proxy database (table reasoning_cache, created by
/// ProxyDatabase) so it can be put back into the history on later turns; entries older than the time to live are ignored.
/// </summary>
public class ReasoningCache
{
    private readonly string _connectionString;
    private readonly double _ttlSeconds;

    public ReasoningCache(string dbPath, double ttlSeconds)
    {
        // The connection is opened and disposed on each call. ReadWriteCreate creates the database
        // file if it is absent, but both queries expect reasoning_cache to exist.
        _connectionString = $"Data Source={dbPath};Cache=Shared;Mode=ReadWriteCreate";
        _ttlSeconds = ttlSeconds;
    }

    /// <summary>The reasoning stored for this assistant message after this conversation scope, or null.</summary>
    public string? LookupForMessage(ChatMessage message, string scope)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT reasoning FROM reasoning_cache WHERE key = @key AND created_at >= @oldest LIMIT 1;";
        cmd.Parameters.AddWithValue("@key", ReasoningCacheKeys.MessageKey(message, scope));
        // Times are Unix seconds as doubles. With a time to live of 3600, an entry stored at 1000
        // is found until Now() passes 4600; older rows stay in the table but are skipped.
        cmd.Parameters.AddWithValue("@oldest", Now() - _ttlSeconds);
        // Returns null when no fresh row matches, and also when the stored value is not text.
        return cmd.ExecuteScalar() as string;
    }

    public void StoreForMessage(ChatMessage message, string scope, string reasoning)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
        // Replaces any row that conflicts on a unique column, so storing a key again overwrites
        // the reasoning and restarts its time to live instead of failing.
        cmd.CommandText = @"INSERT OR REPLACE INTO reasoning_cache (key, reasoning, message_json, created_at)
                            VALUES (@key, @reasoning, @message_json, @created_at);";
        cmd.Parameters.AddWithValue("@key", ReasoningCacheKeys.MessageKey(message, scope));
        cmd.Parameters.AddWithValue("@reasoning", reasoning);
        cmd.Parameters.AddWithValue("@message_json", JsonSerializer.Serialize(message));
        cmd.Parameters.AddWithValue("@created_at", Now());
        cmd.ExecuteNonQuery();
    }

    private static double Now() => (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
}
