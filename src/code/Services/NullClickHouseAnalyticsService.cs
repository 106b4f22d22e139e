using Code.Data;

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
}
