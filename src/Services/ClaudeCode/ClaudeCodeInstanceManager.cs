/*
 * Keeps at most one ClaudeCodeChatInstance per chat id in a dictionary guarded by a single lock.
 * GetOrCreateInstance creates instances on demand and wires each instance's events into the time
 * tracker, the broadcast service and this manager's own events. Instances leave the dictionary
 * through StopInstanceAsync, RemoveInstance, the five-minute cleanup timer, Dispose, or
 * replacement in GetOrCreateInstance, and each path disposes the instance it drops.
 * OnClaudeCodeIdle is raised when a stop, removal or cleanup finds the dictionary empty. Smaller
 * helpers run slash commands, open files through the shell and read per-chat totals from the chat
 * record.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Code.Data;

namespace Code.Services.ClaudeCode;

public class ClaudeCodeInstanceManager : IDisposable
{
    /// <summary>
    /// Keyed by chat id; every read and write of this dictionary happens inside a lock on
    /// _instancesLock, including reads from the timer callback thread.
    /// </summary>
    private readonly Dictionary<int, ClaudeCodeChatInstance> _instances = new();
    private readonly SettingsService _settingsService;
    private readonly ChatService _chatService;
    private readonly WorkspaceService _workspaceService;
    private readonly ILogger<ClaudeCodeInstanceManager> _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ITotalTimeTracker _totalTimeTracker;
    private readonly EventBroadcastService _eventBroadcastService;
    private readonly Lock _instancesLock = new();
    /// <summary>
    /// Runs CleanupIdleInstances on a thread-pool thread every five minutes, starting five minutes
    /// after construction.
    /// </summary>
    private readonly System.Threading.Timer _cleanupTimer;
    /// <summary>
    /// Compared with the chat record's UpdatedAt, not with when the instance was created. A chat
    /// last updated 31 minutes ago is removed at the next sweep, while one updated 29 minutes ago
    /// survives that sweep.
    /// </summary>
    private readonly TimeSpan _instanceTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// These events forward the per-instance events for every chat to one set of subscribers.
    /// </summary>
    public event Action<ChatMessage>? OnMessageReceived;
    /// <summary>
    /// Carries the chat id, taken from the chatId captured when the instance was wired, next to the
    /// processing flag.
    /// </summary>
    public event Action<int, bool>? OnProcessingStateChanged;
    public event Action<string?>? OnSessionIdChanged;
    public event Action<PermissionRequestContent>? OnPermissionRequestReceived;
    /// <summary>
    /// Has no arguments and is always invoked inside the lock on _instancesLock, so its handlers
    /// run while the lock is held.
    /// </summary>
    public event Action? OnClaudeCodeIdle;

    public ClaudeCodeInstanceManager(
        SettingsService settingsService,
        ChatService chatService,
        WorkspaceService workspaceService,
        ILogger<ClaudeCodeInstanceManager> logger,
        IServiceScopeFactory scopeFactory,
        ITotalTimeTracker totalTimeTracker,
        EventBroadcastService eventBroadcastService)
    {
        _settingsService = settingsService;
        _chatService = chatService;
        _workspaceService = workspaceService;
        _logger = logger;
        _scopeFactory = scopeFactory;
        _totalTimeTracker = totalTimeTracker;
        _eventBroadcastService = eventBroadcastService;
        
        _cleanupTimer = new System.Threading.Timer(CleanupIdleInstances, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
    }

    public void Dispose()
    {
        // The timer is disposed before the lock is taken, so no new cleanup callbacks are
        // scheduled while instances are being torn down.
        _cleanupTimer?.Dispose();
        
        lock (_instancesLock)
        {
            _logger.LogInformation("Disposing ClaudeCodeInstanceManager. Stopping all {Count} active instances", _instances.Count);
            
            // Each instance is disposed in its own try, so one failure does not keep the rest from
            // being disposed. The dictionary is cleared only after the loop, because removing
            // entries while enumerating them would throw.
            foreach (var kvp in _instances)
            {
                try
                {
                    kvp.Value?.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex, "Error disposing Claude Code instance during manager shutdown");
                }
            }
            
            _instances.Clear();
            _logger.LogInformation("All Claude Code instances disposed");
        }
    }

    /// <summary>
    /// An existing instance is reused only while it is processing. An idle one is disposed and
    /// replaced, so each call for an idle chat yields a fresh instance with fresh event wiring. The
    /// whole check-and-create runs under the lock, so two callers for the same chat cannot both
    /// create an instance.
    /// </summary>
    public ClaudeCodeChatInstance GetOrCreateInstance(int chatId)
    {
        lock (_instancesLock)
        {
            if (_instances.TryGetValue(chatId, out var existingInstance))
            {
                if (existingInstance.IsProcessing)
                {
                    _logger.LogInformation("Reusing existing Claude Code instance for chat {ChatId} (still processing)", chatId);
                    return existingInstance;
                }
                
                _logger.LogInformation("Removing existing Claude Code instance for chat {ChatId} before creating new one", chatId);
                try
                {
                    existingInstance.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex, "Error disposing existing Claude Code instance for chat {ChatId}", chatId);
                }
                _instances.Remove(chatId);
            }

            _logger.LogInformation("Creating new Claude Code instance for chat {ChatId}", chatId);

            // The scope is disposed when this method returns, and any disposable services it
            // created are disposed with it.
            using var scope = _scopeFactory.CreateScope();

            var instanceLogger = scope.ServiceProvider.GetRequiredService<ILogger<ClaudeCodeChatInstance>>();
            var environmentService = scope.ServiceProvider.GetRequiredService<EnvironmentService>();
            // GetService is used instead of GetRequiredService, so a missing proxy port provider
            // gives null instead of throwing, and null is passed to the instance.
            var proxyPortProvider = scope.ServiceProvider.GetService<Proxy.IProxyPortProvider>();

            var instance = new ClaudeCodeChatInstance(
                chatId,
                _settingsService,
                _chatService,
                _workspaceService,
                instanceLogger,
                _scopeFactory,
                environmentService,
                proxyPortProvider);

            instance.OnMessageReceived += (message) =>
            {
                System.Diagnostics.Trace.WriteLine($"[DEBUG] ClaudeCodeInstanceManager: OnMessageReceived event fired for message {message.Id}, type {message.MessageType}, chatId {message.ChatId}");
                
                // Time is added only when it is positive, and it is keyed by the message's own
                // ChatId rather than the captured chatId.
                if (message.ProcessingTimeMs > 0)
                {
                    _totalTimeTracker.AddMessageProcessingTime(message.ChatId, message.ProcessingTimeMs);
                }

                OnMessageReceived?.Invoke(message);
            };
            instance.OnProcessingStateChanged += async (isProcessing) =>
            {
                System.Diagnostics.Trace.WriteLine($"[DEBUG] ClaudeCodeInstanceManager: OnProcessingStateChanged event fired: {isProcessing}");
                
                // The tracker is updated before the broadcast is awaited. The manager's own event
                // is raised after the broadcast whether or not it threw, since the catch only
                // logs.
                if (isProcessing)
                {
                    _totalTimeTracker.StartProcessing(chatId);
                }
                else
                {
                    _totalTimeTracker.StopProcessing(chatId);
                }

                try
                {
                    await _eventBroadcastService.BroadcastProcessingStateUpdateAsync(chatId, isProcessing);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to broadcast processing state change for chat {ChatId}", chatId);
                }
                OnProcessingStateChanged?.Invoke(chatId, isProcessing);
            };
            instance.OnSessionIdChanged += async (sessionId) =>
            {
                System.Diagnostics.Trace.WriteLine($"[DEBUG] ClaudeCodeInstanceManager: OnSessionIdChanged event fired: {sessionId}");
                
                // Same order as the processing-state handler: broadcast first with failures only
                // logged, then the manager event, which carries the session id but not the chat
                // id.
                try
                {
                    await _eventBroadcastService.BroadcastSessionUpdateAsync(sessionId);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to broadcast session update for chat {ChatId}", chatId);
                }
                OnSessionIdChanged?.Invoke(sessionId);
            };
            instance.OnPermissionRequestReceived += (permissionRequest) =>
            {
                System.Diagnostics.Trace.WriteLine($"[DEBUG] ClaudeCodeInstanceManager: OnPermissionRequestReceived event fired");
                OnPermissionRequestReceived?.Invoke(permissionRequest);
            };

            // The instance is stored only after all handlers are attached, still inside the lock,
            // so any caller that finds it in the dictionary gets it fully wired.
            _instances[chatId] = instance;
            _logger.LogInformation("Created new Claude Code instance for chat {ChatId}. Total active instances: {Count}", chatId, _instances.Count);
            return instance;
        }
    }

    /// <summary>
    /// Goes through GetOrCreateInstance, so a message to an idle chat is sent on a newly created
    /// instance, and one to a processing chat goes to the running instance. The send runs outside
    /// the lock, so a concurrent StopInstanceAsync can remove and dispose the instance while it is
    /// in use.
    /// </summary>
    public async Task<string> SendMessageAsync(int chatId, string message, string? sessionId = null, string? model = null, List<Models.ImageData>? images = null, Func<Task>? onMessageSavedToChat = null)
    {
        var instance = GetOrCreateInstance(chatId);
        
        var result = await instance.SendMessageAsync(message, false, false, sessionId, model, images, onMessageSavedToChat);
        return result;
    }

    /// <summary>
    /// The instance is removed under the lock, but the stop is awaited outside it, because await is
    /// not allowed inside a lock statement. Once removed, the instance cannot be found or reused by
    /// any other call while it stops.
    /// </summary>
    public async Task StopInstanceAsync(int chatId)
    {
        ClaudeCodeChatInstance? instanceToStop = null;

        lock (_instancesLock)
        {
            if (_instances.TryGetValue(chatId, out var instance))
            {
                instanceToStop = instance;
                _instances.Remove(chatId);
                _logger.LogInformation("Removed Claude Code instance for chat {ChatId} from tracking. Remaining instances: {Count}", chatId, _instances.Count);
            }
            else
            {
                _logger.LogWarning("Attempted to stop non-existent Claude Code instance for chat {ChatId}", chatId);
                return;
            }
        }

        if (instanceToStop != null)
        {
            _logger.LogInformation("Stopping Claude Code instance for chat {ChatId}", chatId);
            
            // The stop and the dispose each have their own try, so a failed stop still leads to
            // disposal.
            try
            {
                await instanceToStop.StopClaudeProcessAsync(addStopErrorMessage: true);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, "Error stopping Claude Code instance for chat {ChatId}", chatId);
            }

            try
            {
                instanceToStop.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, "Error disposing Claude Code instance for chat {ChatId}", chatId);
            }
        }

        // Reached only when an instance was actually removed, because the not-found branch returns
        // early.
        CheckAndFireIdleEvent();
    }

    /// <summary>
    /// Unlike StopInstanceAsync, this disposes the instance without calling StopClaudeProcessAsync
    /// and does it inside the lock. It runs the idle check even when no instance existed, so
    /// calling it on an empty manager raises OnClaudeCodeIdle.
    /// </summary>
    public void RemoveInstance(int chatId)
    {
        lock (_instancesLock)
        {
            if (_instances.TryGetValue(chatId, out var instance))
            {
                _logger.LogInformation("Removing Claude Code instance for chat {ChatId}", chatId);
                
                try
                {
                    instance.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex, "Error disposing Claude Code instance for chat {ChatId}", chatId);
                }

                _instances.Remove(chatId);
                _logger.LogInformation("Removed Claude Code instance for chat {ChatId}. Remaining instances: {Count}", chatId, _instances.Count);
            }
        }
        // The idle check takes the lock again on its own, so an instance created in between makes
        // it skip the event.
        CheckAndFireIdleEvent();
    }

    public bool HasInstance(int chatId)
    {
        lock (_instancesLock)
        {
            return _instances.ContainsKey(chatId);
        }
    }

    public bool IsProcessing(int chatId)
    {
        lock (_instancesLock)
        {
            if (_instances.TryGetValue(chatId, out var instance))
            {
                return instance.IsProcessing;
            }
            return false;
        }
    }

    /// <summary>
    /// Reads the instance's private _claudeProcess field through reflection. If the field is
    /// missing or holds no Process, the answer falls back to IsProcessing. The same fallback
    /// applies if reading the process state throws, as HasExited does when no process is associated
    /// with the Process object.
    /// </summary>
    public bool IsProcessActuallyRunning(int chatId)
    {
        lock (_instancesLock)
        {
            if (_instances.TryGetValue(chatId, out var instance))
            {
                try
                {
                    var claudeProcessField = typeof(ClaudeCodeChatInstance).GetField("_claudeProcess", 
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    var claudeProcess = claudeProcessField?.GetValue(instance) as System.Diagnostics.Process;
                    
                    if (claudeProcess != null)
                    {
                        // A live process counts as running even when IsProcessing is false, and an
                        // exited one counts as not running even when IsProcessing is true.
                        return !claudeProcess.HasExited;
                    }
                    
                    return instance.IsProcessing;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Could not check process status for chat {ChatId}", chatId);
                    return instance.IsProcessing;
                }
            }
            return false;
        }
    }

    public string? GetCurrentSessionId(int chatId)
    {
        lock (_instancesLock)
        {
            if (_instances.TryGetValue(chatId, out var instance))
            {
                return instance.CurrentSessionId;
            }
            return null;
        }
    }

    public int GetActiveInstanceCount()
    {
        lock (_instancesLock)
        {
            return _instances.Count;
        }
    }

    public IEnumerable<int> GetActiveChatIds()
    {
        lock (_instancesLock)
        {
            // Returns a copy taken under the lock, so callers can enumerate it without holding the
            // lock and do not see later changes.
            return _instances.Keys.ToList();
        }
    }

    /// <summary>
    /// An instance is a candidate only when it is neither processing nor running a process, and its
    /// chat record is either gone or older than _instanceTimeout by UpdatedAt. Candidates are
    /// collected first and removed in a second loop, because removing from the dictionary while
    /// iterating it would throw.
    /// </summary>
    private void CleanupIdleInstances(object? state)
    {
        lock (_instancesLock)
        {
            var now = DateTime.UtcNow;
            var instancesToRemove = new List<int>();
            var hadActiveInstances = _instances.Count > 0;

            foreach (var kvp in _instances)
            {
                var chatId = kvp.Key;
                var instance = kvp.Value;

                if (!instance.IsProcessing && !instance.IsProcessRunning())
                {
                    // This database lookup runs while the lock is held, so every other call on
                    // this manager waits until the sweep finishes.
                    var chat = _chatService.GetChatById(chatId);
                    if (chat != null)
                    {
                        var timeSinceUpdate = now - chat.UpdatedAt;
                        if (timeSinceUpdate > _instanceTimeout)
                        {
                            instancesToRemove.Add(chatId);
                            _logger.LogInformation("Chat {ChatId} has been idle for {Duration}, marking for cleanup", chatId, timeSinceUpdate);
                        }
                    }
                    else
                    {
                        instancesToRemove.Add(chatId);
                        _logger.LogInformation("Chat {ChatId} no longer exists in database, marking instance for cleanup", chatId);
                    }
                }
            }

            foreach (var chatId in instancesToRemove)
            {
                try
                {
                    _logger.LogInformation("Cleaning up idle Claude Code instance for chat {ChatId}", chatId);
                    var instance = _instances[chatId];
                    // Dispose runs before Remove, so if Dispose throws, the entry stays in the
                    // dictionary and is considered again at the next sweep.
                    instance.Dispose();
                    _instances.Remove(chatId);
                    _logger.LogInformation("Cleaned up idle Claude Code instance for chat {ChatId}. Remaining instances: {Count}", chatId, _instances.Count);
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex, "Error cleaning up Claude Code instance for chat {ChatId}", chatId);
                }
            }

            if (instancesToRemove.Count > 0)
            {
                _logger.LogInformation("Cleanup completed. Removed {Count} idle instances. {Remaining} instances remain active", 
                    instancesToRemove.Count, _instances.Count);
            }
            
            // hadActiveInstances is captured before removal, so the idle event fires only when
            // this sweep takes the count from some instances to none, not on every sweep of an
            // already empty manager.
            if (hadActiveInstances && _instances.Count == 0)
            {
                _logger.LogInformation("Claude Code became idle after cleanup");
                OnClaudeCodeIdle?.Invoke();
            }
        }
    }

    /// <summary>
    /// Unlike the sweep, this fires whenever the dictionary is empty, without checking whether it
    /// was already empty before.
    /// </summary>
    private void CheckAndFireIdleEvent()
    {
        lock (_instancesLock)
        {
            if (_instances.Count == 0)
            {
                _logger.LogInformation("Claude Code is idle - firing idle event");
                OnClaudeCodeIdle?.Invoke();
            }
        }
    }

    // Slash Commands
    public async Task<string> ExecuteSlashCommandAsync(string command)
    {
        // Matches whole strings exactly, so "/model Opus" or extra spaces fall to the default
        // branch. For "/model sonnet", Split(' ')[1] gives "sonnet", which is stored under the
        // selectedModel setting.
        switch (command)
        {
            case "/login":
                return await ExecuteLoginCommandAsync();

            case "/model opus":
            case "/model sonnet":
            case "/model default":
                var model = command.Split(' ')[1]; // opus, sonnet, default
                await _settingsService.SetSettingAsync("selectedModel", model);
                return $"Model set to {model}";
            default:
                return $"Unknown command: {command}";
        }
    }
    
    /// <summary>
    /// Runs on the thread pool, and every outcome, including errors, comes back as a message string
    /// rather than an exception. A rooted path is used as given. A relative one is joined to the
    /// workspace path, or to the current directory when the workspace service returns null. A null
    /// path reaches that branch, because IsPathRooted returns false for null, and its
    /// ArgumentNullException becomes an "Error opening file" message.
    /// </summary>
    public Task<string> OpenFileInEditorAsync(int chatId, string? filePath)
    {
        return Task.Run(() =>
        {
            try
            {
                string fullPath;
                if (Path.IsPathRooted(filePath))
                {
                    fullPath = filePath;
                }
                else
                {
                    var workspacePath = _workspaceService.GetWorkspacePath() ?? Directory.GetCurrentDirectory();
                    fullPath = Path.Combine(workspacePath, filePath ?? throw new ArgumentNullException(nameof(filePath)));
                }

                if (!File.Exists(fullPath)) return $"File not found: {filePath}";

                // Shell execution hands the path to the operating system, which opens it with
                // whatever handler is associated with its type.
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = fullPath,
                    UseShellExecute = true
                };
                    
                var process = System.Diagnostics.Process.Start(startInfo);
                // With shell execution, Process.Start can return null when no new process is
                // started, and that case is reported as a failure.
                if (process != null) return $"Opened file: {filePath}";
                
                return $"Failed to open file: {filePath}";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to open file in editor for chat {ChatId}", chatId);
                return $"Error opening file: {ex.Message}";
            }
        });
    }
    
    private Task<string> ExecuteLoginCommandAsync()
    {
        return Task.FromResult("Login command executed - please check your browser for authentication");
    }

    // Database-based totals methods
    public (double totalCost, long totalInputTokens, long totalOutputTokens, long totalCacheWriteTokens, long totalCacheReadTokens, long totalProcessingTimeMs) GetChatTotalsFromDatabase(int chatId)
    {
        var chat = _chatService.GetChatById(chatId);
        if (chat != null)
        {
            return (chat.TotalCost, chat.TotalInputTokens, chat.TotalOutputTokens, chat.TotalCacheWriteTokens, chat.TotalCacheReadTokens, chat.TotalProcessingTimeMs);
        }
        return (0.0, 0L, 0L, 0L, 0L, 0L);
    }
}
