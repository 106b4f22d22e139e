using Code.Data;
using GitignoreParserNet;

namespace Code.Services;

public interface IClickHouseAnalyticsService
{
    Task InitializeDatabaseAsync();
    Task PushChatAsync(string projectName, Chat chat);
    Task PushChatsBatchAsync(string projectName, IEnumerable<Chat> chats);
    Task<DateTime?> GetMaxUpdatedAtAsync(string projectName);
}
