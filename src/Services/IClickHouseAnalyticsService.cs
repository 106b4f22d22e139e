/*
 * Declares asynchronous operations to initialize a ClickHouse analytics database, push chats
 * singly or in batches per project name, and read overview, daily and hourly aggregates over date
 * ranges.
 */
using Code.Data;
using Code.Models.Analytics;
using GitignoreParserNet;

namespace Code.Services;

public interface IClickHouseAnalyticsService
{
    Task InitializeDatabaseAsync();
    Task PushChatAsync(string projectName, Chat chat);
    Task PushChatsBatchAsync(string projectName, IEnumerable<Chat> chats);
    Task<DateTime?> GetMaxUpdatedAtAsync(string projectName);
    Task<AnalyticsOverview> GetAnalyticsOverviewAsync(DateTime start, DateTime end);
    Task<List<DailyStats>> GetDailyStatsAsync(int days, DateTime? start = null, DateTime? end = null);
    Task<List<HourlyTokenData>> GetHourlyTokensAsync(DateTime start, DateTime end);
}
