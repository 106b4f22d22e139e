using Code.Services.ClaudeCode;
using Code.Services.Deploy;

namespace Code.Services.Build;

/// <summary>
/// Watches for completed user chats and triggers chat builds when the system becomes clean.
/// A clean state means no Claude Code instances are processing and no messages are queued.
/// </summary>
public class ChatBuildWatcher : IDisposable
{
    /// <summary>
    /// Poll period of the clean-state check. The timer repeats at this interval until one check
    /// finds the system clean.
    /// </summary>
    private const int CleanStateCheckIntervalMs = 3000; // Check every 3 seconds

    private readonly BuildService _buildService;
    private readonly ChatService _chatService;
    private readonly ClaudeCodeInstanceManager _claudeCodeInstanceManager;
    private readonly MessageQueueProcessingService _messageQueueProcessingService;
    private readonly ProjectSettingsService _projectSettingsService;
    private readonly DeployService _deployService;
    private readonly ILogger<ChatBuildWatcher> _logger;

    private System.Timers.Timer? _chatWatchTimer;
    /// <summary>
    /// Read and written both from the processing-state event and from timer callbacks on pool
    /// threads. It is also the only guard against starting a second timer.
    /// </summary>
    private volatile bool _chatWatchTimerActive;
    /// <summary>
    /// The last top-level chat whose transcript was saved. It is never cleared here, so a later
    /// trigger reuses it until another chat completes.
    /// </summary>
    private int? _completedChatId;

    public ChatBuildWatcher(
        BuildService buildService,
        ChatService chatService,
        ClaudeCodeInstanceManager claudeCodeInstanceManager,
        MessageQueueProcessingService messageQueueProcessingService,
        ProjectSettingsService projectSettingsService,
        DeployService deployService,
        ILogger<ChatBuildWatcher> logger)
    {
        _buildService = buildService;
        _chatService = chatService;
        _claudeCodeInstanceManager = claudeCodeInstanceManager;
        _messageQueueProcessingService = messageQueueProcessingService;
        _projectSettingsService = projectSettingsService;
        _deployService = deployService;
        _logger = logger;

        // Removed again in Dispose. Every handler runs on whatever thread the instance manager
        // raises the event from.
        _claudeCodeInstanceManager.OnProcessingStateChanged += OnProcessingStateChanged;
    }

    public void Dispose()
    {
        StopChatWatchTimer();
        _claudeCodeInstanceManager.OnProcessingStateChanged -= OnProcessingStateChanged;
    }

    /// <summary>
    /// Only a change to idle counts as completion. Exceptions are logged here so they never
    /// propagate back into the code raising the event.
    /// </summary>
    private void OnProcessingStateChanged(int chatId, bool isProcessing)
    {
        if (isProcessing)
        {
            return;
        }

        try
        {
            OnUserChatCompleted(chatId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in OnUserChatCompleted for chat {ChatId}", chatId);
        }
    }

    private void OnUserChatCompleted(int chatId)
    {
        var chat = _chatService.GetChatById(chatId);
        if (chat == null)
        {
            _logger.LogDebug("Chat {ChatId} not found, skipping chat build trigger", chatId);
            return;
        }

        // Subagent chats have a ParentChatId — skip them for build triggers
        if (chat.ParentChatId != null)
        {
            _logger.LogDebug("Chat {ChatId} is a subagent chat (ParentChatId={ParentId}), skipping", chatId, chat.ParentChatId);
            return;
        }

        _logger.LogInformation("User chat {ChatId} completed, starting chat watch timer", chatId);

        // Save the completed chat session as a markdown transcript for chat build injection
        try
        {
            _chatService.SaveChatAsMarkdown(chatId);
            // Set only after the save succeeds, so builds never get the id of a chat whose
            // transcript was not written. If the save fails, an earlier id stays in place.
            _completedChatId = chatId;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save chat {ChatId} as markdown for build transcript", chatId);
        }

        // Notify deploy managers that a Claude session completed
        try
        {
            // This has its own try block so that a failure here never stops the timer from
            // starting below.
            _deployService.NotifyDeploysOfChatCompletion();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error notifying deploys of chat completion for chat {ChatId}", chatId);
        }

        // The timer starts even when both steps above failed.
        StartChatWatchTimer();
    }

    private void StartChatWatchTimer()
    {
        // Don't start if already active
        if (_chatWatchTimerActive)
        {
            // A completion while the timer is running only updates _completedChatId. The running
            // timer goes on checking.
            _logger.LogDebug("Chat watch timer already active, skipping start");
            return;
        }

        _chatWatchTimerActive = true;
        _chatWatchTimer = new System.Timers.Timer(CleanStateCheckIntervalMs);
        _chatWatchTimer.Elapsed += OnChatWatchTimerElapsed;
        // Keeps firing every interval until StopChatWatchTimer stops and disposes it.
        _chatWatchTimer.AutoReset = true;
        _logger.LogInformation("Chat watch timer started (interval: {Interval}ms)", CleanStateCheckIntervalMs);
        _chatWatchTimer.Start();
    }


    private void StopChatWatchTimer()
    {
        if (!_chatWatchTimerActive)
        {
            return;
        }
        // The flag is cleared first so a later completion can start a fresh timer. A repeated call
        // returns at the guard, so Dispose after an automatic stop does nothing.
        _chatWatchTimerActive = false;
        _chatWatchTimer?.Stop();
        _chatWatchTimer?.Dispose();
        _chatWatchTimer = null;
        _logger.LogInformation("Chat watch timer stopped");
    }

    /// <summary>
    /// Called every 3 seconds to check if the system is clean and trigger chat builds.
    /// A clean state means: no messages queued AND no Claude Code instances processing.
    /// </summary>
    private async void OnChatWatchTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        // This is async void, so every exception has to be caught here. Otherwise it would be
        // rethrown on the thread pool.
        try
        {
            var isClean = await IsCleanStateAsync();
            if (!isClean)
            {
                return;
            }

            // System is clean — stop the timer and trigger chat builds
            _logger.LogInformation("Clean state confirmed, triggering chat watch builds");
            // Stopped before triggering. From here on, only a new chat completion starts another
            // watch.
            StopChatWatchTimer();
            TriggerChatWatchBuilds();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in chat watch timer elapsed callback");
        }
    }

    /// <summary>
    /// Returns true if the system is in a clean state:
    /// - No messages are queued
    /// - No Claude Code instances are actively processing
    /// - No builds with autofix settings have unresolved issues
    /// </summary>
    private async Task<bool> IsCleanStateAsync()
    {
        // Check message queue first (fast, local)
        var queuedCount = await _messageQueueProcessingService.GetTotalQueuedMessagesAsync();
        if (queuedCount > 0)
        {
            _logger.LogDebug("System not clean: {Count} messages in queue", queuedCount);
            return false;
        }

        // Check if any Claude Code processes are still running
        var activeChatIds = _claudeCodeInstanceManager.GetActiveChatIds().ToList();
        // A failed check for one chat is logged and treated as not running, so one bad entry does
        // not block the clean state.
        foreach (var chatId in activeChatIds)
        {
            try
            {
                // Being listed as active is not enough. Only a process that is really running
                // keeps the system busy.
                if (_claudeCodeInstanceManager.IsProcessActuallyRunning(chatId))
                {
                    _logger.LogDebug("System not clean: Claude Code process still running for chat {ChatId}", chatId);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error checking process for chat {ChatId}", chatId);
            }
        }

        // Check for unresolved autofix conditions: build managers with autofix settings
        // whose last build left issues unresolved. Don't start chat builds until they're fixed.
        if (HasUnresolvedAutofixIssues(out var reason))
        {
            _logger.LogDebug("System not clean: {Reason}", reason);
            return false;
        }

        return true;
    }

    private bool HasUnresolvedAutofixIssues(out string? reason)
    {
        var buildManagers = _buildService.GetBuildManagers();
        var configDir = BrandService.GetConfigFilePath(_projectSettingsService.GetProjectRoot(), "build");

        foreach (var kvp in buildManagers)
        {
            var buildManager = kvp.Value;
            var config = buildManager.GetBuildConfiguration();
            // A missing Autofix setting behaves as "always".
            var autofix = config.Autofix ?? "always";

            // Builds with "never" do not hold back chat builds, whatever their last result.
            if (autofix == "never")
            {
                continue;
            }

            // If the build is currently running, it'll be done soon — wait for it to finish
            if (buildManager.IsRunning || buildManager.IsWaitingForDelay)
            {
                // A build that is still running or waiting for its delay blocks, even if its last
                // issue files are empty.
                reason = $"build '{buildManager.Name}' is {GetBuildState(buildManager)}";
                return true;
            }

            // Check if unresolved issues exist on disk from the last build
            var errorCount = ParseIssueCount(Path.Combine(configDir, $"{buildManager.Name}.errors.txt"));
            var warningCount = ParseIssueCount(Path.Combine(configDir, $"{buildManager.Name}.warnings.txt"));

            // "errors" ignores warnings. For example, 0 errors and 5 warnings does not block.
            if (autofix == "errors" && errorCount > 0)
            {
                reason = $"build '{buildManager.Name}' has {errorCount} error(s) (autofix: errors)";
                return true;
            }

            // "warnings" and "always" block on any issue. For example, 0 errors and 1 warning
            // blocks. Other autofix values block nothing past the running check.
            if ((autofix == "warnings" || autofix == "always") && (errorCount > 0 || warningCount > 0))
            {
                reason = $"build '{buildManager.Name}' has {errorCount} error(s) and {warningCount} warning(s) (autofix: {autofix})";
                return true;
            }
        }

        reason = null;
        return false;
    }

    /// <summary>
    /// Text for log messages. Callers use it only after IsRunning or IsWaitingForDelay is true.
    /// </summary>
    private static string GetBuildState(BuildManager buildManager)
    {
        if (buildManager.IsRunning && buildManager.IsWaitingForDelay)
        {
            return "running and waiting";
        }

        return buildManager.IsRunning ? "running" : "waiting for delay";
    }

    /// <summary>
    /// Parses a .errors.txt or .warnings.txt file and returns the issue count.
    /// File format: "X errors\n..." or "0 errors"
    /// </summary>
    private static int ParseIssueCount(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                // A missing file means the last build left no issues.
                return 0;
            }

            var content = File.ReadAllText(filePath).Trim();
            if (string.IsNullOrEmpty(content))
            {
                return 0;
            }

            var firstLine = content.Split('\n')[0].Trim();
            var parts = firstLine.Split(' ');
            // "3 errors" gives 3. A bare "3" has only one part and gives 1, and "build failed"
            // also gives 1.
            if (parts.Length >= 2 && int.TryParse(parts[0], out var count))
            {
                return count;
            }

            // Content exists but unrecognized format — treat first line as an issue
            return content.Length > 0 ? 1 : 0;
        }
        catch
        {
            // Read errors count as no issues, so they never block the clean state.
            return 0;
        }
    }

    /// <summary>
    /// Triggers all build managers with watch:chat
    /// </summary>
    private void TriggerChatWatchBuilds()
    {
        var buildManagers = _buildService.GetBuildManagers();

        foreach (var kvp in buildManagers)
        {
            var buildManager = kvp.Value;
            var config = buildManager.GetBuildConfiguration();

            // Only builds watching chats are triggered, but every autofix build above can block.
            if (!buildManager.IsChatWatch())
            {
                continue;
            }

            // Builds already running or waiting are skipped, not queued, for this completion.
            if (buildManager.IsRunning || buildManager.IsWaitingForDelay)
            {
                _logger.LogDebug(
                    "Chat build '{Name}' is {State}, skipping", buildManager.Name, GetBuildState(buildManager));
                continue;
            }

            _logger.LogInformation("Triggering chat build '{Name}'", buildManager.Name);

            // Hand the finished chat to the build: its transcript for {chat}, and its id as the parent of a chat build
            if (_completedChatId is int completedChatId)
            {
                // Set before the delay starts, so the build sees this chat when it runs.
                _buildService.SetBuildChatTranscriptPath(buildManager.Name, _chatService.GetChatMarkdownPath(completedChatId));
                _buildService.SetBuildParentChatId(buildManager.Name, completedChatId);
            }

            // Wait for the configured delay to elapse before running
            buildManager.SetWaitingForDelay(true);
            // Delay is in seconds. For example, 5 gives 5000 ms, and 0 triggers as soon as the
            // continuation runs.
            var delayMs = config.Delay * 1000;
            // Not awaited. The loop moves on to the next build at once, and each build fires on
            // its own schedule.
            Task.Delay(delayMs).ContinueWith(_ =>
            {
                _buildService.TriggerBuildPublic(buildManager.Name);
            });
        }
    }
}
