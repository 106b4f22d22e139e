using Code.Data;
using NHibernate.Linq;

namespace Code.Services.Agent;

/// <summary>
/// The results of past Claude Code sub-agent runs: the sub-agent chats (imported by SubagentImportService),
/// newest first. Reads through <see cref="AnalyticsAggregator.SessionProvider"/>.
/// </summary>
public class AgentService
{
    /// <summary>
    /// One shared instance. It holds no state, and each call opens its own session.
    /// </summary>
    public static AgentService Instance { get; } = new();

    public List<object> GetHistoricResults()
    {
        // Uses the aggregator's provider and throws until the start has set it.
        var sessionProvider = AnalyticsAggregator.SessionProvider
            ?? throw new InvalidOperationException("AnalyticsAggregator.SessionProvider is not set");
        using var session = sessionProvider.OpenStatelessSession();
        // A non-null AgentId marks a sub-agent chat. The list is empty when there are none. Rows
        // go out as anonymous objects, so JSON keeps these property names.
        return session.Query<Chat>()
            .Where(c => c.AgentId != null)
            .OrderByDescending(c => c.UpdatedAt)
            .Select(c => new { c.Id, c.ParentChatId, c.AgentId, c.AgentDescription, c.Title, c.CreatedAt, c.UpdatedAt, c.MessageCount,
                c.TotalInputTokens, c.TotalOutputTokens, c.TotalCacheReadTokens, c.TotalCacheWriteTokens, c.TotalCost, c.TotalProcessingTimeMs })
            .ToList()
            .Cast<object>()
            .ToList();
    }
}
