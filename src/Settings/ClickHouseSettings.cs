/*
 * Holds ClickHouse connection, database, batch size and retry count and delay settings, with
 * defaults.
 */
namespace Code.Settings;

public class ClickHouseSettings
{
    public string? ConnectionString { get; set; }
    public string Database { get; set; } = "analytics";
    public int BatchSize { get; set; } = 500;
    public int MaxRetryCount { get; set; } = 3;
    public int RetryDelayMilliseconds { get; set; } = 1000;
}
