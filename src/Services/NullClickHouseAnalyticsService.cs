/*
 * Implements the analytics service contract as a no-op. Every push and initialization call
 * completes at once and does nothing. Every query resolves to an empty value: a null timestamp, an
 * empty overview or an empty list. Code written against the interface can therefore await any
 * member and get a completed task without an analytics store behind it.
 */
using Code.Data;
using Code.Models.Analytics;

namespace Code.Services;

public class NullClickHouseAnalyticsService : IClickHouseAnalyticsService
{
    public Task InitializeDatabaseAsync()
    {
        return Task.CompletedTask;
    }

    public Task PushChatAsync(string projectName, Chat chat)
    {
        return Task.CompletedTask;
    }

    public Task PushChatsBatchAsync(string projectName, IEnumerable<Chat> chats)
    {
        return Task.CompletedTask;
    }

    public Task<DateTime?> GetMaxUpdatedAtAsync(string projectName)
    {
        return Task.FromResult((DateTime?)null);
    }

    public Task<AnalyticsOverview> GetAnalyticsOverviewAsync(DateTime start, DateTime end)
    {
        return Task.FromResult(new AnalyticsOverview());
    }

    public Task<List<DailyStats>> GetDailyStatsAsync(int days, DateTime? start = null, DateTime? end = null)
    {
        return Task.FromResult(new List<DailyStats>());
    }

    public Task<List<HourlyTokenData>> GetHourlyTokensAsync(DateTime start, DateTime end)
    {
        return Task.FromResult(new List<HourlyTokenData>());
    }
}
