using System.Collections.Concurrent;
using Code.Data;
using Code.Data.NHibernate;
using Microsoft.Extensions.Logging;
using NHibernate.Linq;

namespace Code.Services;

/// <summary>
/// Keeps per-chat processing time in memory (register as a singleton).
/// The stored total (chats.TotalProcessingTimeMs) is persisted by ChatService.AddMessageToChat, which adds each
/// message's ProcessingTimeMs; this tracker only reads it (<see cref="LoadChatProcessingTimes"/>) and mirrors the
/// additions in memory (<see cref="AddMessageProcessingTime"/>) so the running total is current between loads.
/// A load always replaces the in-memory total with the stored one.
/// </summary>
public class TotalTimeTracker : ITotalTimeTracker
{
    private readonly ISessionProvider _sessionProvider;
    private readonly ILogger<TotalTimeTracker> _logger;

    /// <summary>
    /// Milliseconds per chat id. A chat counts as processing exactly while it has an entry in
    /// _processingStartedAt.
    /// </summary>
    private readonly ConcurrentDictionary<int, long> _totalMs = new();
    private readonly ConcurrentDictionary<int, DateTime> _processingStartedAt = new();

    public TotalTimeTracker(ISessionProvider sessionProvider, ILogger<TotalTimeTracker> logger)
    {
        _sessionProvider = sessionProvider;
        _logger = logger;
    }

    /// <summary>
    /// Arguments: chat id, total time, and whether the chat is processing.
    /// </summary>
    public event Action<int, TimeSpan, bool>? OnTotalTimeUpdated;

    public void StartProcessing(int chatId)
    {
        // The total is loaded before the timestamp is set, so the first event already carries the
        // stored total.
        EnsureLoaded(chatId);
        _processingStartedAt[chatId] = DateTime.UtcNow;
        _logger.LogDebug("Started tracking processing time for chat {ChatId}", chatId);
        RaiseUpdated(chatId);
    }

    public void StopProcessing(int chatId)
    {
        // The time itself is counted through the messages' ProcessingTimeMs, not from the start/stop interval.
        if (_processingStartedAt.TryRemove(chatId, out var startedAt))
        {
            _logger.LogDebug("Stopped tracking processing time for chat {ChatId} after {Elapsed}", chatId,
                DateTime.UtcNow - startedAt);
        }

        RaiseUpdated(chatId);
    }

    public void AddMessageProcessingTime(int chatId, long processingTimeMs)
    {
        // Zero and negative times are ignored.
        if (processingTimeMs <= 0)
        {
            return;
        }

        if (!_totalMs.ContainsKey(chatId))
        {
            // Not tracked yet: the stored total already contains this message (it is saved before it is announced).
            LoadChatProcessingTimes(chatId);
            return;
        }

        // This changes only the in-memory total. The next load replaces it with the stored value.
        _totalMs.AddOrUpdate(chatId, processingTimeMs, (_, current) => current + processingTimeMs);
        RaiseUpdated(chatId);
    }

    public void LoadChatProcessingTimes(int chatId)
    {
        var storedMs = ReadStoredTotalMs(chatId);
        if (storedMs == null)
        {
            // Database not readable: keep what is in memory (or start from zero).
            _totalMs.TryAdd(chatId, 0);
        }
        else
        {
            // This overwrites any additions made in memory. For example, 5000 in memory and 4200
            // stored gives 4200.
            _totalMs[chatId] = storedMs.Value;
        }

        RaiseUpdated(chatId);
    }

    public TimeSpan GetTotalTime(int chatId) =>
        TimeSpan.FromMilliseconds(_totalMs.TryGetValue(chatId, out var ms) ? ms : 0);

    public bool IsProcessing(int chatId) => _processingStartedAt.ContainsKey(chatId);

    private void EnsureLoaded(int chatId)
    {
        if (!_totalMs.ContainsKey(chatId))
        {
            var storedMs = ReadStoredTotalMs(chatId);
            // TryAdd keeps a value that another thread added first.
            _totalMs.TryAdd(chatId, storedMs ?? 0);
        }
    }

    /// <summary>The chat's stored total, 0 for an unknown chat, null if the database could not be read.</summary>
    private long? ReadStoredTotalMs(int chatId)
    {
        // Chat ids of 0 or less are never queried and start from 0.
        if (chatId <= 0)
        {
            return 0;
        }

        try
        {
            using var session = _sessionProvider.OpenSession();
            // The nullable cast lets FirstOrDefault give null for a missing chat. Both a missing
            // chat and a stored zero end as 0.
            var stored = session.Query<Chat>()
                .Where(c => c.Id == chatId)
                .Select(c => (long?)c.TotalProcessingTimeMs)
                .FirstOrDefault();
            return stored ?? 0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load processing time for chat {ChatId}", chatId);
            return null;
        }
    }

    private void RaiseUpdated(int chatId)
    {
        // The delegate is copied first, so an unsubscribe after the null check cannot leave the
        // loop with null.
        var handlers = OnTotalTimeUpdated;
        if (handlers == null)
        {
            return;
        }

        // Total and flag are read once, so every handler sees the same values.
        var total = GetTotalTime(chatId);
        var isProcessing = IsProcessing(chatId);
        // Handlers are called one by one, so a throwing handler is logged and does not stop the
        // others or reach the caller.
        foreach (var handler in handlers.GetInvocationList().Cast<Action<int, TimeSpan, bool>>())
        {
            try
            {
                handler(chatId, total, isProcessing);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "OnTotalTimeUpdated handler failed for chat {ChatId}", chatId);
            }
        }
    }
}
