using System.Diagnostics;
using System.Management;
using System.Text;
using System.Text.Json;
using Code.Data;
using Code.Data.NHibernate;
using Code.Models;
using Code.Services.Proxy;
using Microsoft.Extensions.DependencyInjection;
using YamlDotNet.Serialization.NamingConventions;

namespace Code.Services.ClaudeCode;

/// <summary>
/// Holds per-chat state across calls: the live process, a cancellation source that the JSON
/// handlers check, the error buffer, the request timer, the pending callback, and flags for
/// turn-level token merging and the English rewrite. One instance stays tied to one ChatId for its
/// whole lifetime.
/// </summary>
public class ClaudeCodeChatInstance : IDisposable
{
    private readonly ChatService _chatService;
    private readonly ILogger<ClaudeCodeChatInstance> _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SettingsService _settingsService;
    private readonly WorkspaceService _workspaceService;
    private readonly EnvironmentService _environmentService;
    /// <summary>
    /// Optional; when it is null, ANTHROPIC_BASE_URL is never pointed at the local proxy and the
    /// child keeps whatever value the environment gives it.
    /// </summary>
    private readonly IProxyPortProvider? _proxyPortProvider;
    /// <summary>
    /// Replaced on every SendMessageAsync and set to null by StopClaudeProcessAsync. The handlers
    /// read this field each time rather than a captured token, so they always check whichever
    /// source is current.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// The current CLI process. StartClaudeProcessAsync sets it inside its worker and
    /// SendMessageAsync stores the same object again; OnProcessExited and StopClaudeProcessAsync
    /// clear it. OnProcessExited compares the exiting process against this field to ignore exits of
    /// processes that were already replaced.
    /// </summary>
    private Process? _claudeProcess;

    /// <summary>
    /// Stores the services and at once reads the chat's saved SessionId, so CurrentSessionId is
    /// known before any message is sent and the first request can resume that session.
    /// </summary>
    public ClaudeCodeChatInstance(
        int chatId,
        SettingsService settingsService,
        ChatService chatService,
        WorkspaceService workspaceService,
        ILogger<ClaudeCodeChatInstance> logger,
        IServiceScopeFactory scopeFactory,
        EnvironmentService environmentService,
        IProxyPortProvider? proxyPortProvider = null)
    {
        ChatId = chatId;
        _settingsService = settingsService;
        _chatService = chatService;
        _workspaceService = workspaceService;
        _logger = logger;
        _scopeFactory = scopeFactory;
        _environmentService = environmentService;
        _proxyPortProvider = proxyPortProvider;
        LoadExistingSessionId();
    }

    /// <summary>
    /// Set true at the start of SendMessageAsync and false on a missing environment, a failed
    /// start, a stop and the exit of the current process; every change also raises
    /// OnProcessingStateChanged with the new value.
    /// </summary>
    public bool IsProcessing { get; private set; }

    /// <summary>
    /// Loaded from the chat at construction and overwritten by session_id from system init events
    /// and successful result events. Most messages produced from CLI output carry it as their
    /// SessionId.
    /// </summary>
    public string? CurrentSessionId { get; private set; }

    public int ChatId { get; }

    /// <summary>
    /// Collects stderr lines and send failures for the current request, joined with newlines. It is
    /// cleared at the start of each SendMessageAsync; a non-empty buffer when the process exits
    /// marks the run as failed and becomes one error message.
    /// </summary>
    private readonly StringBuilder _errorBuffer = new();
    /// <summary>
    /// Taken around the buffer Clear in SendMessageAsync.
    /// </summary>
    private readonly Lock _errorBufferLock = new();
    /// <summary>
    /// Runs only from OnProcessExited, and only when the exit code is 0 and the error buffer is
    /// empty; a stop, a cancellation, a failed start or a failed exit clears it without running it.
    /// </summary>
    private Func<Task>? _onMessageSavedToChatCallback; // Callback to execute when message is saved to chat successfully
    /// <summary>
    /// Restarted after each tool use, tool result and assistant output, so ProcessingTimeMs
    /// measures the gap since the previous timed event, not since the request began. A successful
    /// result event sets it to null, after which such gaps are recorded as 0.
    /// </summary>
    private DateTime? _requestStartTime; // Track when request started for processing time calculation
    /// <summary>
    /// Set when Chinese text is found and a rewrite request is sent; the next non-empty assistant
    /// text is then accepted without checking and clears it again.
    /// </summary>
    private bool _pendingEnglishRewrite; // Tracks if we're waiting for re-translation after Chinese detection
    /// <summary>
    /// Reset to true by each new request and by each user (tool result) event. The first assistant
    /// event after a reset keeps its token counts; later assistant events in the same turn record
    /// zero.
    /// </summary>
    private bool _isFirstAssistantOutputInTurn = true; // Track first assistant output to merge token usage from subsequent ones

    /// <summary>
    /// Reports whether a process is referenced and has not yet exited. HasExited can throw on a
    /// disposed or never-started Process, and that case is reported as not running.
    /// </summary>
    public bool IsProcessRunning()
    {
        try
        {
            return _claudeProcess != null && !_claudeProcess.HasExited;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Releases the process handle and the token source without terminating the process;
    /// StopClaudeProcessAsync is what kills it.
    /// </summary>
    public void Dispose()
    {
        _claudeProcess?.Dispose();
        _claudeProcess = null;
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
    }

    /// <summary>
    /// Raised for every ChatMessage produced here: user input, tool use, tool result, output,
    /// session info, translating notices and errors. A tools-only first assistant event raises its
    /// toolUse message twice, once when it is created and again after token counts are attached.
    /// </summary>
    public event Action<ChatMessage>? OnMessageReceived;

    /// <summary>
    /// Carries the new IsProcessing value.
    /// </summary>
    public event Action<bool>? OnProcessingStateChanged;

    /// <summary>
    /// Raised after system init and successful result events have updated CurrentSessionId, with
    /// the new ID.
    /// </summary>
    public event Action<string>? OnSessionIdChanged; // Event for Claude Code init session ID changes

    /// <summary>
    /// Raised for permission events with subtype request; these are only forwarded to subscribers
    /// and are never saved as chat messages.
    /// </summary>
    public event Action<PermissionRequestContent>? OnPermissionRequestReceived;

    /// <summary>
    /// Raised with CurrentSessionId when a successful result has stop_reason tool_deferred and also
    /// carries a deferred_tool_use property.
    /// </summary>
    public event Action<string>? OnDeferredToolReceived; // Event for tool deferred detection (sessionId)

    /// <summary>
    /// Kills the current process tree. On Windows it then kills each direct child found through WMI
    /// and sweeps recent orphaned claude processes. The child search uses the PID saved before the
    /// kill, because once killed the process reference is the only link to its tree; without a live
    /// process the child search is skipped and only the orphan sweep runs.
    /// </summary>
    private async Task KillAllClaudeProcessesAsync()
    {
        _logger.LogInformation("Starting Claude process cleanup for chat {ChatId}...", ChatId);

        // Stays null when no live process exists, which skips the child-process search below.
        int? mainProcessId = null;

        // First, try to kill the main process if it exists
        if (_claudeProcess != null && !_claudeProcess.HasExited)
        {
            try
            {
                // The PID is read before Kill so it is still available for the WMI child query
                // after the process is gone.
                mainProcessId = _claudeProcess.Id;
                _logger.LogInformation($"Killing main Claude process for chat {ChatId} (PID: {mainProcessId})");
                // Kill(true) terminates the whole process tree; any error is logged and the
                // cleanup continues with the Windows steps.
                _claudeProcess.Kill(true);

                // Give process time to terminate gracefully
                await Task.Delay(200);
            }
            catch (Exception ex)
            {
                _logger.LogException( ex, "Error killing main Claude process for chat {ChatId}", ChatId);
            }
        }
        else if (_claudeProcess != null && _claudeProcess.HasExited)
        {
            _logger.LogInformation(
                "Main Claude process for chat {ChatId} has already exited (PID: {ProcessId}, Exit code: {ExitCode})",
                ChatId, _claudeProcess.Id, _claudeProcess.ExitCode);
        }
        else
        {
            _logger.LogWarning("No Claude process reference available for chat {ChatId}", ChatId);
        }

        // On Windows, also kill child processes and any orphaned Claude processes
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            // First, kill child processes of the main Claude process
            if (mainProcessId.HasValue)
            {
                try
                {
                    _logger.LogInformation("Searching for child processes of Claude process for chat {ChatId} (PID: {ParentId})...",
                        ChatId,
                        mainProcessId.Value);

                    // GetChildProcesses returns an empty list when the WMI query fails, so this
                    // loop then does nothing.
                    var childProcesses = GetChildProcesses(mainProcessId.Value);

                    foreach (var process in childProcesses)
                    {
                        try
                        {
                            if (!process.HasExited)
                            {
                                _logger.LogInformation(
                                    $"Killing child process for chat {ChatId}: {process.ProcessName} (PID: {process.Id})");

                                // Use taskkill for reliable process termination
                                var killProcess = new ProcessStartInfo
                                {
                                    FileName = "taskkill",
                                    Arguments = $"/F /PID {process.Id}",
                                    UseShellExecute = false,
                                    CreateNoWindow = true,
                                    RedirectStandardOutput = true,
                                    RedirectStandardError = true
                                };
                                killProcess.ForceEnglishOutput();

                                // taskkill with /F force-terminates by PID. Its redirected output
                                // is never read; the code only waits for the command to exit and
                                // then pauses 100 ms before the next child.
                                var killProcessResult = Process.Start(killProcess);
                                if (killProcessResult != null)
                                {
                                    await killProcessResult.WaitForExitAsync();
                                }

                                await Task.Delay(100);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogException( ex, "Error killing child process {ProcessId} for chat {ChatId}",
                                process.Id, ChatId);
                        }
                        finally
                        {
                            try
                            {
                                // Every Process returned by GetChildProcesses is disposed here,
                                // whether or not it was killed or had already exited.
                                process.Dispose();
                            }
                            catch
                            {
                                // Ignore disposal errors
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogException( ex, "Error cleaning up child processes for chat {ChatId}", ChatId);
                }
            }

            // Then, also kill any orphaned Claude processes (fallback safety net)
            await CleanupOrphanedClaudeProcessesAsync();
        }

        _logger.LogInformation("Claude process cleanup completed for chat {ChatId}", ChatId);
    }

    /// <summary>
    /// Windows-only sweep. A process named claude or claude.cmd is killed only if it is still
    /// running, started less than five minutes ago, runs in this process's Windows session, has no
    /// live parent and does not look like a dev server. Example: a claude process started two
    /// minutes ago in the same session, whose parent has exited and whose command line matches no
    /// dev-server pattern, is killed. A failed check is logged at debug level and skips that
    /// process.
    /// </summary>
    private async Task CleanupOrphanedClaudeProcessesAsync()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            return;
        }

        try
        {
            _logger.LogDebug("Checking for orphaned Claude processes for chat {ChatId}", ChatId);

            // Find all processes that might be Claude-related
            var candidateProcesses = Process.GetProcessesByName("claude")
                .Concat(Process.GetProcessesByName("claude.cmd"));

            foreach (var process in candidateProcesses)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        // StartTime is local time; converting it to UTC keeps the subtraction
                        // consistent with UtcNow. StartTime can throw for a process that cannot be
                        // accessed, and the catch below then skips it.
                        var processAge = DateTime.UtcNow - process.StartTime.ToUniversalTime();
                        // Check if this process might be related to our chat (created in the last 5 minutes)
                        if (processAge < TimeSpan.FromMinutes(5))
                        {
                            // GetProcessSessionId falls back to this process's own session on any
                            // failure, so an unreadable session counts as a match.
                            var sessionId = GetProcessSessionId(process.Id);
                            var currentSessionId = Process.GetCurrentProcess().SessionId;

                            // IsParentProcessRunning returns false when the parent cannot be found
                            // or read, so such a process is treated as orphaned.
                            if (sessionId == currentSessionId && !IsParentProcessRunning(process.Id))
                            {
                                // Skip known development processes to avoid killing them
                                if (!IsKnownDevelopmentProcess(process))
                                {
                                    _logger.LogInformation(
                                        "Killing potential orphaned Claude process for chat {ChatId}: {ProcessName} (PID: {ProcessId})",
                                        ChatId,
                                        process.ProcessName,
                                        process.Id);

                                    // Use taskkill for reliable process termination instead of kill(true)
                                    var killProcess = new ProcessStartInfo
                                    {
                                        FileName = "taskkill",
                                        Arguments = $"/F /PID {process.Id}",
                                        UseShellExecute = false,
                                        CreateNoWindow = true,
                                        RedirectStandardOutput = true,
                                        RedirectStandardError = true
                                    };

                                    // Locale variables are set one by one here, while the
                                    // child-kill loop uses ForceEnglishOutput on its start info
                                    // instead.
                                    killProcess.Environment["LANG"] = "en_US.UTF-8";
                                    killProcess.Environment["LC_ALL"] = "en_US.UTF-8";
                                    killProcess.Environment["LC_MESSAGES"] = "en_US.UTF-8";
                                    killProcess.Environment["LC_CTYPE"] = "en_US.UTF-8";

                                    var killProcessResult = Process.Start(killProcess);
                                    if (killProcessResult != null)
                                    {
                                        await killProcessResult.WaitForExitAsync();
                                    }

                                    // Small delay between kills
                                    await Task.Delay(100);
                                }
                                else
                                {
                                    _logger.LogDebug(
                                        "Skipping known development process: {ProcessName} (PID: {ProcessId}) for chat {ChatId}",
                                        process.ProcessName,
                                        process.Id,
                                        ChatId);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Error checking orphaned process {ProcessId} for chat {ChatId}", process.Id,
                        ChatId);
                }
                finally
                {
                    try
                    {
                        process.Dispose();
                    }
                    catch
                    {
                        // Ignore disposal errors
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error during orphaned process cleanup for chat {ChatId}", ChatId);
        }
    }

    /// <summary>
    /// Queries Win32_Process for the Windows session of a PID and returns the first row. When WMI
    /// fails or returns no row, it returns the current process's session, which makes the caller's
    /// session check pass.
    /// </summary>
    private int GetProcessSessionId(int processId)
    {
        try
        {
            // Use WMI to get the process session information
            using var searcher = new ManagementObjectSearcher(
                $"SELECT SessionId FROM Win32_Process WHERE ProcessId = {processId}");

            foreach (ManagementObject obj in searcher.Get())
            {
                return Convert.ToInt32(obj["SessionId"]);
            }
        }
        catch
        {
            // If we can't determine session ID, assume it's potentially related
            return Process.GetCurrentProcess().SessionId;
        }

        return Process.GetCurrentProcess().SessionId;
    }

    /// <summary>
    /// Reads ParentProcessId from WMI and opens that process. Any failure, including GetProcessById
    /// throwing for a parent that no longer exists, and an empty query result both return false,
    /// which the caller reads as orphaned.
    /// </summary>
    private bool IsParentProcessRunning(int processId)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                $"SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {processId}");

            foreach (ManagementObject obj in searcher.Get())
            {
                var parentId = Convert.ToInt32(obj["ParentProcessId"]);
                using var parent = Process.GetProcessById(parentId);
                return !parent.HasExited;
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Returns live Process objects for each WMI row whose ParentProcessId matches; the caller owns
    /// and must dispose them. A row whose process has already exited makes GetProcessById throw and
    /// is skipped with a debug log; a failed query returns whatever was collected before it failed.
    /// </summary>
    private List<Process> GetChildProcesses(int parentProcessId)
    {
        var childProcesses = new List<Process>();

        try
        {
            // Use WMI to find all processes with the specified parent process ID
            using var searcher = new ManagementObjectSearcher(
                $"SELECT * FROM Win32_Process WHERE ParentProcessId = {parentProcessId}");

            foreach (ManagementObject obj in searcher.Get())
            {
                try
                {
                    var processId = Convert.ToInt32(obj["ProcessId"]);
                    var process = Process.GetProcessById(processId);
                    childProcesses.Add(process);

                    _logger.LogDebug("Found child process: {ProcessName} (PID: {ProcessId})",
                        process.ProcessName, processId);
                }
                catch (Exception ex)
                {
                    // Process might have exited or be inaccessible
                    _logger.LogDebug(ex, "Could not get child process {ProcessId}", obj["ProcessId"]);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogException( ex, "Error getting child processes for parent {ParentProcessId}", parentProcessId);
        }

        return childProcesses;
    }

    /// <summary>
    /// Runs one full request and returns only after the process exits or startup fails, with a
    /// short status string. The order is: cancel the old token, mark processing, reset the timer
    /// and turn flag, resolve the resume ID, clear errors, record the user message, kill any live
    /// process, check the environment, start the process, then write the prompt. Output is handled
    /// by the event handlers while this call awaits the exit.
    /// </summary>
    public async Task<string?> SendMessageAsync(string message, bool planMode = false, bool thinkingMode = false,
        string? sessionId = null, string? model = null, List<ImageData>? images = null,
        Func<Task>? onMessageSavedToChat = null)
    {
        // Cancel any existing process
        if (_cancellationTokenSource != null)
        {
            // The old source is cancelled without awaiting and disposed; because handlers read the
            // field, after the next line they check the new, uncancelled source.
            _ = _cancellationTokenSource.CancelAsync();
            _cancellationTokenSource.Dispose();
        }

        _cancellationTokenSource = new CancellationTokenSource();

        IsProcessing = true;
        OnProcessingStateChanged?.Invoke(true);

        // Track request start time for processing time calculation
        _requestStartTime = DateTime.UtcNow;
        _isFirstAssistantOutputInTurn = true; // Reset for new request

        _logger.LogInformation("Request sent to Claude Code for chat {ChatId} at: {Timestamp}", ChatId, _requestStartTime.Value);

        // Look up the external session ID from the database using the passed sessionId
        string? externalSessionId = null;
        // An explicit sessionId takes priority over CurrentSessionId. Either one is used only if a
        // chat row already stores exactly that SessionId; otherwise no --resume is passed and the
        // CLI starts a new session.
        if (!string.IsNullOrEmpty(sessionId))
        {
            externalSessionId = GetSessionIdFromDatabase(sessionId);
        }
        else if (!string.IsNullOrEmpty(CurrentSessionId))
        {
            externalSessionId = GetSessionIdFromDatabase(CurrentSessionId);
        }

        // Cleared before the new process starts, so stderr from an earlier run cannot mark this
        // run as failed.
        lock (_errorBufferLock)
        {
            _errorBuffer.Clear();
        }

        // Falls back to this application's current directory when no workspace path is configured.
        var workingDirectory = _workspaceService.GetWorkspacePath() ?? Directory.GetCurrentDirectory();

        // Get settings first so we can pass them to PrepareMessageWithModes
        var settings = _settingsService.GetAllSettings();

        // actualMessage, with image names and the optional English instruction appended, is what
        // the CLI receives; the saved user message below keeps the original text.
        var actualMessage = PrepareMessageWithModes(message, false, false, settings, images);

        // Add user message to chat (skip for session resume with empty message)
        // Always record user message when starting a new conversation (message != empty)
        // OR when no specific session ID is provided (legacy code behavior)
        if (!string.IsNullOrEmpty(message) || sessionId == null)
        {
            var userContent = new UserInputMessageContent
            {
                Text = message
            };

            // Serialize actual content for user message (no thinking part since it's user message)
            var userMessageData = new
            {
                type = "user",
                message = new
                {
                    content = new[]
                    {
                        new { type = "text", text = message }
                    }
                }
            };
            // The synthetic user JSON has a message property but no usage field, so the extraction
            // always yields four zeros here.
            var userRawJson = JsonSerializer.Serialize(userMessageData);
            var (userInputTokens, userOutputTokens, userCacheWriteTokens, userCacheReadTokens) = ExtractTokenUsageFromRawJson(userRawJson);

            var userMessageObj = new ChatMessage
            {
                ChatId = ChatId,
                Role = "user",
                MessageType = "userInput",
                Content = userContent,
                SessionId = sessionId,
                Raw = userRawJson,
                CreatedAt = DateTime.UtcNow,
                ProcessingTimeMs = 0, // Will be updated when processing completes
                InputTokens = userInputTokens,
                OutputTokens = userOutputTokens,
                CacheWriteTokens = userCacheWriteTokens,
                CacheReadTokens = userCacheReadTokens
            };
            // Logs at most the first 50 characters; a null message is logged as an empty string.
            _logger.LogInformation("Adding user message to chat {ChatId}: {Message}",
                ChatId, (message ?? "")[..Math.Min(50, (message ?? "").Length)]);
            // A ChatId of 0 or below means no stored chat: the user message is neither saved nor
            // raised, and no callback is stored.
            if (ChatId > 0)
            {
                _chatService.AddMessageToChat(userMessageObj, ChatId);
                _logger.LogInformation("User message added to chat {ChatId}", ChatId);

                // Trigger UI update for the new user message
                OnMessageReceived?.Invoke(userMessageObj);
                _logger.LogInformation("UI update triggered for user message in chat {ChatId}", ChatId);

                // Store callback to be executed after successful processing
                if (onMessageSavedToChat != null)
                {
                    _logger.LogInformation(
                        "Storing onMessageSavedToChat callback for chat {ChatId} to execute after successful processing",
                        ChatId);
                    // Stored but not run here: OnProcessExited runs it only after a clean exit,
                    // and every failure path below clears it.
                    _onMessageSavedToChatCallback = onMessageSavedToChat;
                }
            }
        }
        else
        {
            // Reached only when the message is empty and a sessionId was given, which is a plain
            // resume with nothing new to record.
            _logger.LogInformation("Resuming session {SessionId} for chat {ChatId} without adding user message",
                sessionId, ChatId);
        }

        // Ensure any existing process is fully killed before starting new one
        if (_claudeProcess != null && !_claudeProcess.HasExited)
        {
            _logger.LogInformation("Killing existing Claude process for chat {ChatId} before starting new one", ChatId);
            // Kills the previous process tree, and on Windows its children and recent orphans,
            // before a new process is started for this request.
            await KillAllClaudeProcessesAsync();
        }

        // Environment is mandatory. Reject the message with a clear
        // error rather than spawning claude with no env vars.
        var chatEnv = _chatService.GetChatById(ChatId)?.Environment;
        // The chat's own environment wins, and the global selectedEnvironment setting is the
        // fallback; PassAuthEnvironmentVariables resolves the environment in the same order when
        // the process starts.
        if (string.IsNullOrEmpty(chatEnv))
        {
            chatEnv = (await _settingsService.GetSettingAsync("selectedEnvironment"))?.ToString();
        }
        // Rejects the request when no environments are defined at all or none was selected. The
        // user message has already been saved at this point, so the error message follows it, and
        // no process is started.
        if (!_environmentService.HasEnvironments() || string.IsNullOrEmpty(chatEnv))
        {
            IsProcessing = false;
            OnProcessingStateChanged?.Invoke(false);

            var noEnvMessage = Extensions.Translate("No environment selected. Please select an environment before sending a message.");
            var errorRaw = JsonSerializer.Serialize(new { type = "error", message = noEnvMessage });
            var (ne_input, ne_output, ne_cacheWrite, ne_cacheRead) = ExtractTokenUsageFromRawJson(errorRaw);
            var noEnvErrMsg = new ChatMessage
            {
                ChatId = ChatId,
                Role = "assistant",
                MessageType = "error",
                Content = new ErrorContent { Message = noEnvMessage },
                SessionId = sessionId,
                Raw = errorRaw,
                CreatedAt = DateTime.UtcNow,
                InputTokens = ne_input,
                OutputTokens = ne_output,
                CacheWriteTokens = ne_cacheWrite,
                CacheReadTokens = ne_cacheRead,
            };
            try
            {
                if (ChatId > 0) _chatService.AddMessageToChat(noEnvErrMsg, ChatId);
            }
            catch (Exception ex)
            {
                _logger.LogException( ex, "Failed to save no-environment error message to chat {ChatId}", ChatId);
            }
            OnMessageReceived?.Invoke(noEnvErrMsg);
            return "No environment selected";
        }

        var args = BuildCommandArgs(externalSessionId, model, settings);

        try
        {
            // StartClaudeProcessAsync also assigns _claudeProcess inside its worker; this
            // assignment stores the same object.
            _claudeProcess = await StartClaudeProcessAsync(args, workingDirectory);
        }
        catch (Exception ex)
        {
            IsProcessing = false;
            OnProcessingStateChanged?.Invoke(false);

            // The text shown to the user includes the full exception in a fenced code block,
            // followed by any stderr already buffered; the raw JSON keeps only the message and
            // stack trace.
            var processError = $"Failed to start Claude process\n\nError: {ex.Message}\n\nFull details:\n```\n{ex}\n```";
            var errorRaw = JsonSerializer.Serialize(new { type = "error", message = ex.Message, stackTrace = ex.StackTrace });
            var (err_input, err_output, err_cacheWrite, err_cacheRead) = ExtractTokenUsageFromRawJson(errorRaw);
            var errorMsg = new ChatMessage
            {
                ChatId = ChatId,
                Role = "assistant",
                MessageType = "error",
                Content = new ErrorContent { Message = processError + _errorBuffer?.ToString() },
                SessionId = sessionId,
                Raw = errorRaw,
                CreatedAt = DateTime.UtcNow,
                InputTokens = err_input,
                OutputTokens = err_output,
                CacheWriteTokens = err_cacheWrite,
                CacheReadTokens = err_cacheRead
            };

            try
            {
                if (ChatId > 0)
                {
                    _chatService.AddMessageToChat(errorMsg, ChatId);
                }
            }
            catch (Exception chatEx)
            {
                _logger.LogException( chatEx, "Failed to save error message to chat {ChatId}",
                    ChatId);
            }

            OnMessageReceived?.Invoke(errorMsg);

            // If message processing fails to start, clear the callback to prevent revive
            if (_onMessageSavedToChatCallback != null)
            {
                _logger.LogWarning(
                    "Process failed to start for chat {ChatId}, clearing onMessageSavedToChat callback", ChatId);
                _onMessageSavedToChatCallback = null;
            }

            return "Failed to start Claude process: " + ex.Message;
        }

        try
        {
            // SendToClaudeAsync closes stdin after writing, which ends the input stream for the
            // CLI in -p mode; stdout and stderr keep arriving through the event handlers while the
            // next line awaits the exit.
            await SendToClaudeAsync(actualMessage);
            // When a stop or an exit has already cleared the process, the null-coalesce awaits a
            // completed task instead.
            await (_claudeProcess?.WaitForExitAsync() ?? Task.CompletedTask);

            // Process exited naturally (all output already handled by the output handlers)
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Message sending was cancelled for chat {ChatId}", ChatId);

            // If message was cancelled, clear the callback to prevent revive
            if (_onMessageSavedToChatCallback != null)
            {
                _logger.LogWarning(
                    "Message sending cancelled for chat {ChatId}, clearing onMessageSavedToChat callback", ChatId);
                _onMessageSavedToChatCallback = null;
            }

            return "Message cancelled";
        }

        return "Message sent";
    }

    /// <summary>
    /// Returns its input unchanged, so message preparation starts from the raw text.
    /// </summary>
    private string ReplaceMarkdownCommands(string message)
    {
        _logger.LogDebug("ReplaceMarkdownCommands called - skipping substitution");
        return message;
    }

    /// <summary>
    /// Builds the stdin text: the message, then a block with one [Image: name] line per image, then
    /// the English-only instruction when enforceEnglishResponses is on. Example: message "fix it"
    /// with one image a.png and the setting on gives "fix it\n\n[Image: a.png]\n\n\n\nPlease reason
    /// and respond in English only". Only image names are written; no image data reaches the
    /// process.
    /// </summary>
    private string PrepareMessageWithModes(string message, bool planMode, bool thinkingMode,
        Dictionary<string, object> settings, List<ImageData>? images = null)
    {
        var processedMessage = ReplaceMarkdownCommands(message);

        // Add images to the message
        if (images != null && images.Count > 0)
        {
            processedMessage += "\n\n";
            foreach (var image in images)
            {
                processedMessage += $"[Image: {image.Name}]\n";
            }
            processedMessage += "\n";
        }

        // Add language restriction for responses (only if setting is enabled)
        var enforceEnglishResponses = _settingsService.GetBoolSetting("enforceEnglishResponses", settings, false);
        // The setting defaults to false when it is missing from the settings snapshot.
        if (enforceEnglishResponses)
        {
            processedMessage += "\n\nPlease reason and respond in English only";
        }

        return processedMessage;
    }

    /// <summary>
    /// Builds the CLI arguments: print mode, streaming JSON output, verbose output and the
    /// permission-skipping flag, then --model unless the model is empty or "default", then --resume
    /// with the resolved session. Example: model "x" and session "abc" give -p --output-format
    /// stream-json --verbose --dangerously-skip-permissions --model x --resume abc.
    /// </summary>
    private string[] BuildCommandArgs(string? sessionId, string? model, Dictionary<string, object> settings)
    {
        var args = new List<string>
        {
            "-p",
            "--output-format", "stream-json",
            "--verbose",
            "--dangerously-skip-permissions"
        };

        // Add model flag only if model is set and not default
        if (!string.IsNullOrEmpty(model) && model != "default")
        {
            args.Add("--model");
            args.Add(model);
        }

        // Add session resumption if provided
        if (!string.IsNullOrEmpty(sessionId))
        {
            args.Add("--resume");
            args.Add(sessionId);
        }

        return args.ToArray();
    }

    /// <summary>
    /// Chooses the CLI executable. The CLAUDE_PATH value from BrandService.GetEnv wins if it names
    /// an existing file. Otherwise Windows uses %USERPROFILE%\.local\bin\claude.exe when present
    /// and else claude.cmd, and other systems use claude. The bare names are looked up on the
    /// search path at start, so a missing install surfaces as a start failure in SendMessageAsync.
    /// </summary>
    private static string GetClaudeExecutablePath()
    {
        // Env override wins.
        var envOverride = BrandService.GetEnv("CLAUDE_PATH");
        if (!string.IsNullOrEmpty(envOverride) && File.Exists(envOverride))
        {
            return envOverride;
        }

        var isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        if (isWindows)
        {
            // Canonical Claude Code install: %USERPROFILE%\.local\bin\claude.exe.
            var userProfile = Environment.GetEnvironmentVariable("USERPROFILE");
            if (!string.IsNullOrEmpty(userProfile))
            {
                var canonical = Path.Combine(userProfile, ".local", "bin", "claude.exe");
                if (File.Exists(canonical))
                {
                    return canonical;
                }
            }

            // Fallback to npm global (some installs may use it).
            return "claude.cmd";
        }
        else
        {
            // On Unix-like systems, claude is likely in PATH
            return "claude";
        }
    }

    /// <summary>
    /// Starts the process on a pool thread with all three streams redirected and UTF-8 decoding.
    /// Arguments go through ArgumentList, so each one is passed individually without manual
    /// quoting. Handlers are attached before Start and the asynchronous reads begin right after it;
    /// EnableRaisingEvents is needed for Exited to fire. Exceptions are logged and rethrown to
    /// SendMessageAsync.
    /// </summary>
    public Task<Process> StartClaudeProcessAsync(string[] args, string workingDirectory)
    {
        return Task.Run(() =>
        {
            try
            {
                // Get the appropriate Claude executable path
                var claudeExecutable = GetClaudeExecutablePath();
                _logger.LogDebug("Using Claude CLI path: {ClaudePath}", claudeExecutable);

                var startInfo = new ProcessStartInfo
                {
                    FileName = claudeExecutable,
                    WorkingDirectory = workingDirectory,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true, // Always redirect
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };
                foreach (var arg in args)
                {
                    startInfo.ArgumentList.Add(arg);
                }

                // The environment has to be filled before Start, because changes to
                // ProcessStartInfo after the process has started have no effect.
                PassAuthEnvironmentVariables(startInfo);

                var process = new Process
                {
                    StartInfo = startInfo,
                    EnableRaisingEvents = true
                };

                // Each stdout line goes to OnOutputDataReceived and each stderr line to
                // OnErrorDataReceived; both run on the reader threads, not on the caller's thread.
                process.OutputDataReceived += (_, e) => OnOutputDataReceived(e.Data);
                // Always handle error data
                process.ErrorDataReceived += (_, e) => OnErrorDataReceived(e.Data);
                process.Exited += OnProcessExited;

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                _claudeProcess = process;
                return process;
            }
            catch (Exception ex)
            {
                _logger.LogException( ex, "Failed to start Claude process for chat {ChatId}", ChatId);
                throw;
            }
        });
    }

    /// <summary>
    /// Stops the current request. It cancels, disposes and nulls the token source, kills the
    /// processes, optionally records a manual-stop error and a markdown snapshot, then clears the
    /// process reference, the processing state and the pending callback. addStopErrorMessage is
    /// false when the stop is part of the normal flow, such as AskUserQuestion or the English
    /// rewrite.
    /// </summary>
    public async Task StopClaudeProcessAsync(bool addStopErrorMessage = true)
    {
        _logger.LogInformation(
            "StopClaudeProcessAsync called for chat {ChatId}. Process exists: {ProcessExists}, HasExited: {HasExited}, Processing: {IsProcessing}",
            ChatId, _claudeProcess != null, _claudeProcess?.HasExited ?? true, IsProcessing);

        // Cancel any pending operations first
        if (_cancellationTokenSource != null)
        {
            _logger.LogInformation("Cancelling pending operations for chat {ChatId}...", ChatId);
            _ = _cancellationTokenSource.CancelAsync();
            _cancellationTokenSource.Dispose();
            _cancellationTokenSource = null;
        }

        // Kill all Claude processes - main process and any orphaned ones
        await KillAllClaudeProcessesAsync();

        // Add error message about manual stop (skip for intentional stops like AskUserQuestion)
        // Skip adding error message for AskUserQuestion as it's not actually an error state
        if (addStopErrorMessage)
        {
            var stopMessage = Extensions.Translate("Claude Code was manually stopped");
            var errorRaw = JsonSerializer.Serialize(new { type = "error", message = stopMessage });
            var (stop_input, stop_output, stop_cacheWrite, stop_cacheRead) = ExtractTokenUsageFromRawJson(errorRaw);
            var errorMsg = new ChatMessage
            {
                ChatId = ChatId,
                Role = "assistant",
                MessageType = "error",
                Content = new ErrorContent
                {
                    Message = stopMessage
                },
                SessionId = CurrentSessionId,
                Raw = errorRaw,
                CreatedAt = DateTime.UtcNow,
                InputTokens = stop_input,
                OutputTokens = stop_output,
                CacheWriteTokens = stop_cacheWrite,
                CacheReadTokens = stop_cacheRead,
            };

            // Save error message to chat
            try
            {
                if (ChatId > 0)
                {
                    _chatService.AddMessageToChat(errorMsg, ChatId);
                    _logger.LogInformation("Error message saved to chat {ChatId}", ChatId);

                    // Save chat as markdown after manual stop
                    try
                    {
                        // A markdown copy is saved only for chats with a positive ChatId and only
                        // when the stop message is added; its failure is logged on its own, so the
                        // stop message still reaches the UI.
                        _chatService.SaveChatAsMarkdown(ChatId);
                        _logger.LogInformation("Chat {ChatId} saved as markdown after manual stop", ChatId);
                    }
                    catch (Exception markdownEx)
                    {
                        _logger.LogError(markdownEx, "Failed to save chat {ChatId} as markdown after manual stop",
                            ChatId);
                    }
                }
            }
            catch (Exception chatEx)
            {
                _logger.LogException( chatEx, "Failed to save manual stop error message to chat {ChatId}",
                    ChatId);
            }

            OnMessageReceived?.Invoke(errorMsg);
        }

        // Give processes time to fully terminate before clearing reference
        await Task.Delay(100);

        // Cleared after the delay; OnProcessExited may already have disposed the process and set
        // this field to null.
        _claudeProcess = null;
        IsProcessing = false;
        OnProcessingStateChanged?.Invoke(false);

        // Clear the callback since processing was manually stopped
        if (_onMessageSavedToChatCallback != null)
        {
            _logger.LogWarning("Processing manually stopped for chat {ChatId}, clearing onMessageSavedToChat callback",
                ChatId);
            _onMessageSavedToChatCallback = null;
        }

        _logger.LogInformation(
            "StopClaudeProcessAsync completed for chat {ChatId}. Final state - Processing: {IsProcessing}, Process exists: {ProcessExists}",
            ChatId, IsProcessing, _claudeProcess != null);
    }

    /// <summary>
    /// Builds the child environment in order of precedence. UTF-8 locale values come first, then
    /// every variable resolved for the chat's environment, which can override them, then this
    /// process's own variables only for keys not already present. Last, ANTHROPIC_BASE_URL is set
    /// to the local proxy unless the proxy type is direct or no port is known.
    /// </summary>
    private void PassAuthEnvironmentVariables(ProcessStartInfo startInfo)
    {
        // Override with UTF-8 locale for proper character encoding
        startInfo.Environment["PYTHONIOENCODING"] = "utf-8";
        startInfo.Environment["LANG"] = "en_US.UTF-8";
        startInfo.Environment["LC_ALL"] = "en_US.UTF-8";

        // Get selected environment from chat or settings
        var chat = _chatService.GetChatById(ChatId);
        var currentEnvironment = chat?.Environment;
        if (string.IsNullOrEmpty(currentEnvironment))
        {
            // Blocks on the async setting read because this method is synchronous; it runs on the
            // pool thread of StartClaudeProcessAsync.
            currentEnvironment = _settingsService.GetSettingAsync("selectedEnvironment").GetAwaiter().GetResult()
                ?.ToString();
        }

        // Only null becomes "default"; an empty string from the setting stays empty and skips the
        // resolution below.
        if (currentEnvironment == null)
        {
            currentEnvironment = "default";
        }

        // Stays "anthropic" unless the environment defines a proxy type, so the proxy URL is
        // applied by default whenever a port is known.
        string? detectedProxyType = "anthropic"; // Default proxy type

        if (!string.IsNullOrEmpty(currentEnvironment))
        {
            try
            {
                // Resolve variables for the current environment
                var resolvedVars = _environmentService.ResolveVariables(currentEnvironment);

                // Set environment variables
                foreach (var kv in resolvedVars)
                {
                    // Resolved values overwrite both the locale values above and anything
                    // inherited from this process.
                    startInfo.Environment[kv.Key] = kv.Value;
                    _logger.LogDebug(
                        "Set environment variable {Key} from environment {EnvironmentName} for chat {ChatId}",
                        kv.Key, currentEnvironment, ChatId);
                }

                // Detect proxy type
                var expectedProxyTypeKey = BrandService.Current.CurrentBrand.GetEnvVarName("PROXY_TYPE");
                // The brand-specific PROXY_TYPE key is checked first, then two fixed alternative
                // key names. The value is lower-cased, so "Direct" and "direct" both bypass the
                // proxy.
                if (!resolvedVars.TryGetValue(expectedProxyTypeKey, out var proxyTypeValue))
                {
                    // Try legacy prefixes for backward compatibility
                    if (!resolvedVars.TryGetValue("MELREVEX_PROXY_TYPE", out proxyTypeValue))
                    {
                        resolvedVars.TryGetValue("MELTERA_CODE_PROXY_TYPE", out proxyTypeValue);
                    }
                }

                // Final fallback - no proxy type means we'll use default behavior
                if (!string.IsNullOrEmpty(proxyTypeValue))
                {
                    detectedProxyType = proxyTypeValue.ToLowerInvariant();
                }
            }
            catch (Exception ex)
            {
                // A failed resolution leaves the proxy type at its default, and the process is
                // still started.
                _logger.LogWarning(ex, "Failed to load environment {EnvironmentName} for chat {ChatId}",
                    currentEnvironment, ChatId);
            }
        }

        // Also pass through common authentication environment variables if set
        var allEnvVars = Environment.GetEnvironmentVariables();
        // TryAdd leaves any key already present untouched, so the environment and locale values
        // set above win over this process's variables.
        foreach (System.Collections.DictionaryEntry entry in allEnvVars)
        {
            var key = entry.Key as string;
            var value = entry.Value as string;

            if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
            {
                // Don't override our app-specific settings
                startInfo.Environment.TryAdd(key, value);
            }
        }

        // Only override ANTHROPIC_BASE_URL when the proxy port is known and the proxy type is not "direct".
        // The proxy path is /{environment}/{chat_id}.
        if (_proxyPortProvider != null)
        {
            if (_proxyPortProvider.Port.HasValue && detectedProxyType != "direct")
            {
                var proxyUrl = $"http://127.0.0.1:{_proxyPortProvider.Port.Value}/{currentEnvironment}/{ChatId}";
                startInfo.Environment["ANTHROPIC_BASE_URL"] = proxyUrl;
                _logger.LogInformation(
                    "Set ANTHROPIC_BASE_URL to proxy URL for chat {ChatId}: {ProxyUrl} (proxy type: {ProxyType})",
                    ChatId, proxyUrl, detectedProxyType);
            }
        }

        if (detectedProxyType == "direct")
        {
            _logger.LogInformation(
                "Proxy bypassed for chat {ChatId} (proxy type: direct)",
                ChatId);
        }
    }

    /// <summary>
    /// Logs the message and appends it to the error buffer, newline-separated. Null, empty and
    /// whitespace-only messages are ignored, which filters out blank stderr lines. Anything
    /// appended makes OnProcessExited treat the run as failed and post the buffer as an error
    /// message.
    /// </summary>
    private void LogError(string message, Exception exception = null)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return; // Skip empty error messages
        }

        _logger.LogError(exception, message);

        // Store error for later inclusion when Claude exits
        if (_errorBuffer.Length > 0)
        {
            _errorBuffer.Append("\n");
        }

        _errorBuffer.Append(message);
    }

    /// <summary>
    /// Writes the prompt and a newline as UTF-8 straight to the stdin base stream, bypassing the
    /// default StandardInput encoding. It flushes the writer before disposing StandardInput, so the
    /// bytes are pushed through before the pipe closes. Failures go to the error buffer and do not
    /// throw.
    /// </summary>
    private async Task SendToClaudeAsync(string message)
    {
        if (_claudeProcess != null && !_claudeProcess.HasExited)
        {
            try
            {
                // Send message as plain text to Claude Code process
                // Ensure UTF-8 encoding for proper text handling
                var utf8Writer = new StreamWriter(_claudeProcess.StandardInput.BaseStream, Encoding.UTF8);
                await utf8Writer.WriteLineAsync(message);
                await utf8Writer.FlushAsync();
                await _claudeProcess.StandardInput.DisposeAsync();
            }
            catch (Exception ex)
            {
                LogError("Failed to send message to Claude process", ex);
            }
        }
        else
        {
            LogError("Claude process is not available for sending message");
        }
    }

    /// <summary>
    /// Runs once per stdout line; a null marks end of stream and empty lines are ignored. Each line
    /// must be a single JSON object. A line that is not valid JSON goes to the error buffer and so
    /// fails the run.
    /// </summary>
    private void OnOutputDataReceived(string? data)
    {
        if (string.IsNullOrEmpty(data))
        {
            return;
        }

        try
        {
            var jsonData = JsonSerializer.Deserialize<JsonElement>(data);
            // The returned task is not awaited; ProcessJsonDataAsync catches its own exceptions,
            // so nothing escapes onto the reader thread.
            _ = ProcessJsonDataAsync(jsonData);
        }
        catch (JsonException jsonEx)
        {
            LogError("Failed to parse JSON from Claude output", jsonEx);
        }
    }

    /// <summary>
    /// Every non-blank stderr line is stored as an error, so any stderr output keeps the run from
    /// counting as completed.
    /// </summary>
    private void OnErrorDataReceived(string? data)
    {
        // Always capture stderr data
        LogError(data?.Trim());
    }

    /// <summary>
    /// Runs on the exit of any process started here; an exit from a process that is no longer
    /// _claudeProcess is ignored. For the current process it clears the processing state, confirms
    /// the exit, counts success as exit code 0 with an empty error buffer, and disposes the
    /// process. It then runs or discards the stored callback, posts buffered errors as one message
    /// and saves a markdown copy. Example: exit code 0 with one stderr line is a failure, so the
    /// callback is dropped and that line is posted.
    /// </summary>
    private void OnProcessExited(object? sender, EventArgs e)
    {
        // Check if the exiting process is the current one
        var exitingProcess = sender as Process;
        if (exitingProcess != _claudeProcess)
        {
            // This is an old process exiting, ignore it
            _logger.LogDebug("OnProcessExited called for old process {OldPid}, new process already started",
                exitingProcess?.Id);
            return;
        }

        IsProcessing = false;
        OnProcessingStateChanged?.Invoke(false);


        var didComplete = false;
        // Ensure proper cleanup of the Process object
        if (exitingProcess != null)
        {
            try
            {
                // Exited has already fired, so the 1000 ms wait normally returns at once; the
                // parameterless WaitForExit then also waits for the redirected output handlers to
                // finish.
                if (exitingProcess.WaitForExit(1000))
                {
                    // Process already exited, just ensure we capture the exit code properly
                    try
                    {
                        exitingProcess.WaitForExit(); // This ensures the exit code is available
                    }
                    catch
                    {
                        // Ignore wait errors
                    }
                }
                else
                {
                    // Process is still running, try to kill it
                    _logger.LogInformation("Process for chat {ChatId} did not exit within timeout, killing it", ChatId);
                    try
                    {
                        exitingProcess.Kill(true);
                        Task.Delay(200).Wait(); // Give it time to die
                    }
                    catch (Exception killEx)
                    {
                        _logger.LogException( killEx,
                            "Failed to kill non-exiting process for chat {ChatId}", ChatId);
                    }
                }

                // Now try to get the exit code if process has exited
                if (exitingProcess.HasExited)
                {
                    // Read after the output has drained, so stderr from the last lines still
                    // counts against success.
                    didComplete = exitingProcess.ExitCode == 0 && _errorBuffer.Length == 0;
                }
            }
            catch (InvalidOperationException ex)
            {
                // Process has been disposed or is invalid
                _logger.LogException( ex, "Failed to get exit code for chat {ChatId} process", ChatId);
            }
            catch (Exception ex)
            {
                // Other unexpected errors
                _logger.LogException( ex, "Unexpected error while checking process exit status for chat {ChatId}",
                    ChatId);
            }
            finally
            {
                // Disposes and clears the reference even when the status checks threw, so later
                // calls such as IsProcessRunning see no process.
                exitingProcess.Dispose();
                _claudeProcess = null;
            }
        }

        if (didComplete && _onMessageSavedToChatCallback != null)
        {
            // Execute callback if message was successfully processed
            _logger.LogInformation(
                "Executing onMessageSavedToChat callback for chat {ChatId} after successful processing",
                ChatId);
            // Runs on the thread pool, detached from the Exited thread; the field is cleared in
            // finally once the callback has been awaited.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _onMessageSavedToChatCallback();
                    _logger.LogInformation(
                        "onMessageSavedToChat callback completed successfully for chat {ChatId}", ChatId);
                }
                catch (Exception ex)
                {
                    _logger.LogException( ex,
                        "Failed to execute onMessageSavedToChat callback for chat {ChatId}", ChatId);
                }
                finally
                {
                    // Always clear MessageSavedToChatCallback after processing, regardless of success/failure
                    // This ensures completion signals are never stored in cache after the initial execution
                    _onMessageSavedToChatCallback = null;
                }
            });
        }
        else if (_onMessageSavedToChatCallback != null)
        {
            // Processing failed or was interrupted - don't execute callback to prevent revive
            _logger.LogWarning(
                "Processing failed for chat {ChatId}, not executing onMessageSavedToChat callback",
                ChatId);
            _onMessageSavedToChatCallback = null; // Clear callback without executing
        }

        // If there's an error buffer content, send it as an error message
        if (_errorBuffer.Length > 0)
        {
            // The raw JSON and the content carry the same buffer text. The buffer is not cleared
            // here; the next SendMessageAsync clears it.
            var raw = JsonSerializer.Serialize(new { type = "error", message = _errorBuffer.ToString() });
            var (err_input, err_output, err_cacheWrite, err_cacheRead) = ExtractTokenUsageFromRawJson(raw);
            var errorMsg = new ChatMessage
            {
                ChatId = ChatId,
                Role = "assistant",
                MessageType = "error",
                Content = new ErrorContent
                {
                    Message = _errorBuffer.ToString()
                },
                SessionId = CurrentSessionId,
                Raw = raw,
                CreatedAt = DateTime.UtcNow,
                InputTokens = err_input,
                OutputTokens = err_output,
                CacheWriteTokens = err_cacheWrite,
                CacheReadTokens = err_cacheRead
            };

            try
            {
                if (ChatId > 0)
                {
                    _chatService.AddMessageToChat(errorMsg, ChatId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogException( ex, "Failed to save error message to chat {ChatId}",
                    ChatId);
            }

            OnMessageReceived?.Invoke(errorMsg);
        }

        // Save the chat as markdown when process exits
        if (ChatId > 0)
        {
            try
            {
                // Saved on every exit of the current process, successful or not, for chats with a
                // positive ChatId.
                _chatService.SaveChatAsMarkdown(ChatId);
                _logger.LogInformation("Chat {ChatId} saved as markdown on process exit", ChatId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save chat {ChatId} as markdown on process exit", ChatId);
            }
        }
    }

    /// <summary>
    /// Sends one stdout JSON event to a handler by its type: system, assistant, user, result or
    /// permission. Objects without a type, a null or empty type, and unknown types are only logged.
    /// The check at the top drops the event while the current source is cancelled. Exceptions from
    /// any handler, including GetProperty on a missing required field or GetString on a non-string
    /// type, are logged here.
    /// </summary>
    private async Task ProcessJsonDataAsync(JsonElement jsonData)
    {
        // Skip processing if message processing was cancelled
        if (_cancellationTokenSource?.Token.IsCancellationRequested == true)
        {
            _logger.LogInformation("Message processing cancelled for chat {ChatId} - ignoring incoming data",
                ChatId);
            return;
        }

        try
        {
            var rawJson = jsonData.GetRawText();
            if (!jsonData.TryGetProperty("type", out var typeElement))
            {
                _logger.LogWarning("JSON message missing 'type' property for chat {ChatId}: {RawJson}",
                    ChatId, rawJson);
                return;
            }

            var type = typeElement.GetString();
            if (string.IsNullOrEmpty(type))
            {
                _logger.LogWarning("JSON message has null or empty 'type' property for chat {ChatId}: {RawJson}",
                    ChatId, rawJson);
                return;
            }

            switch (type)
            {
                case "system":
                    ProcessSystemMessage(jsonData, rawJson);
                    break;
                case "assistant":
                    // Only the assistant handler is awaited, because it can stop the process or
                    // launch a rewrite request.
                    await ProcessAssistantMessageAsync(jsonData, rawJson);
                    break;
                case "user":
                    ProcessUserMessage(jsonData, rawJson);
                    break;
                case "result":
                    ProcessResultMessage(jsonData, rawJson);
                    break;
                case "permission":
                    ProcessPermissionMessage(jsonData, rawJson);
                    break;
                default:
                    _logger.LogWarning("Unknown message type for chat {ChatId}: {Type}, RawJson: {RawJson}",
                        ChatId, type, rawJson);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled error in ProcessJsonDataAsync for chat {ChatId}", ChatId);
        }
    }

    /// <summary>
    /// Handles only subtype init; other system events are dropped. A non-empty session_id becomes
    /// CurrentSessionId, is written to the chat row through both UpdateCurrentChatSessionId and
    /// ChatService.UpdateChatSessionId, and is announced. A sessionInfo message listing the tool
    /// names is then saved and raised. Without a session_id, that message still goes out with the
    /// previous CurrentSessionId, or an empty string in its content.
    /// </summary>
    private void ProcessSystemMessage(JsonElement jsonData, string rawJson)
    {
        if (jsonData.TryGetProperty("subtype", out var subtypeElement) &&
            subtypeElement.GetString() == "init")
        {
            if (jsonData.TryGetProperty("session_id", out var sessionElement))
            {
                var sessionId = sessionElement.GetString();
                if (!string.IsNullOrEmpty(sessionId))
                {
                    CurrentSessionId = sessionId;
                    UpdateCurrentChatSessionId(sessionId);
                    OnSessionIdChanged?.Invoke(CurrentSessionId);
                    _logger.LogInformation("Updated session ID for chat {ChatId} from Claude Code init: {SessionId}",
                        ChatId, CurrentSessionId);

                    // Persist the session ID to the chat
                    if (ChatId > 0)
                    {
                        var chat = _chatService.GetChatById(ChatId);
                        if (chat != null)
                        {
                            _chatService.UpdateChatSessionId(chat.Id, sessionId);
                            _logger.LogInformation("Updated chat session ID for chat {ChatId} to {SessionId}",
                                chat.Id, sessionId);
                        }
                    }
                }
            }

            var messageContent = new SessionInfoContent
            {
                SessionId = CurrentSessionId ?? string.Empty,
                Tools = GetToolsFromJson(jsonData)
            };

            // Yields zeros when the event has neither message.usage nor a top-level usage field.
            var (sys_input, sys_output, sys_cacheWrite, sys_cacheRead) = ExtractTokenUsageFromRawJson(rawJson);
            var msg = new ChatMessage
            {
                ChatId = ChatId,
                Role = "assistant",
                MessageType = "sessionInfo",
                Content = messageContent,
                SessionId = CurrentSessionId, // Include the updated session ID
                Raw = rawJson,
                CreatedAt = DateTime.UtcNow,
                InputTokens = sys_input,
                OutputTokens = sys_output,
                CacheWriteTokens = sys_cacheWrite,
                CacheReadTokens = sys_cacheRead,
            };

            try
            {
                if (ChatId > 0)
                {
                    _chatService.AddMessageToChat(msg, ChatId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogException( ex, "Failed to save session info message to chat {ChatId}",
                    ChatId);
            }

            OnMessageReceived?.Invoke(msg);
        }
    }

    /// <summary>
    /// Turns one assistant event into chat messages. Each tool_use item becomes its own toolUse
    /// message, saved and raised at once, while text and thinking items fill one output message;
    /// with several text items only the last is kept. Token counts go only on the first assistant
    /// event after _isFirstAssistantOutputInTurn was reset. AskUserQuestion stops the process and
    /// returns, and the English check can replace the output with a rewrite request.
    /// </summary>
    private async Task ProcessAssistantMessageAsync(JsonElement jsonData, string rawJson)
    {
        // Skip processing if message processing was cancelled
        if (_cancellationTokenSource?.Token.IsCancellationRequested == true)
        {
            _logger.LogInformation("Assistant message processing cancelled for chat {ChatId} - ignoring incoming data",
                ChatId);
            return;
        }

        if (!jsonData.TryGetProperty("message", out var messageElement))
        {
            return;
        }

        var content = new AssistantMessageContent();
        if (messageElement.TryGetProperty("usage", out var usageElement))
        {
            var usageJson = usageElement.GetRawText();
            // Usage is also parsed into the content, but it is cleared further down for any event
            // that is not the first in its turn.
            content.Usage = JsonSerializer.Deserialize<UsageInfoContent>(usageJson);
        }

        // Check if this message contains text or thinking output
        var isIntermediateMessage = false;
        // Pre-scan: any text or thinking item marks the event as carrying output, which decides
        // below whether the token counts go on the output message or on the tool use message.
        if (messageElement.TryGetProperty("content", out var contentElement))
        {
            foreach (var contentItem in contentElement.EnumerateArray())
            {
                if (contentItem.TryGetProperty("type", out var typeElement))
                {
                    var type = typeElement.GetString();
                    if (type == "text" || type == "thinking")
                    {
                        isIntermediateMessage = true;
                        break;
                    }
                }
            }
        }

        // Extract token usage information for all messages
        int inputTokens = 0, outputTokens = 0, cacheWriteTokens = 0, cacheReadTokens = 0;
        
        // Track first assistant message output within a turn (after tool usage)
        // Subsequent messages in the same turn will have their token counts added to this one
        bool isFirstAssistantOutputInTurn = _isFirstAssistantOutputInTurn;
        // Cleared before anything can return, so even an event that exits early uses up the
        // first-in-turn slot.
        _isFirstAssistantOutputInTurn = false;

        // Example: if the first assistant event in a turn reports 1200 input and 80 output tokens,
        // those numbers are recorded; a second assistant event in the same turn records 0 for all
        // four counts.
        if (isFirstAssistantOutputInTurn)
        {
            // Only extract and set token counts for the first assistant output in the turn
            var (tokenInput, tokenOutput, cacheWrite, cacheRead) = ExtractTokenUsageFromRawJson(rawJson);
            inputTokens = tokenInput;
            outputTokens = tokenOutput;
            cacheWriteTokens = cacheWrite;
            cacheReadTokens = cacheRead;
        }
        // For non-first messages, keep token counts as 0

        ChatMessage? toolUseMessage = null;

        if (messageElement.TryGetProperty("content", out var contentElement2))
        {
            foreach (var contentItem in contentElement2.EnumerateArray())
            {
                if (!contentItem.TryGetProperty("type", out var typeElement))
                {
                    continue;
                }

                var type = typeElement.GetString();
                switch (type)
                {
                    case "text":
                        // GetProperty throws when text is missing; ProcessJsonDataAsync catches
                        // that, and the rest of the event is dropped, though any toolUse messages
                        // already saved stay.
                        content.Content = contentItem.GetProperty("text").GetString() ?? string.Empty;
                        break;

                    case "thinking":
                        content.Thinking = contentItem.GetProperty("thinking").GetString();
                        break;

                    case "tool_use":
                        // Create the tool use content
                        var toolInput = contentItem.GetProperty("input").GetRawText();
                        // ParseToolInput always returns a dictionary, wrapping input that is not
                        // an object under the key input.
                        var input = ParseToolInput(toolInput);

                        // Create a separate tool use content for the separate message
                        var toolUse = new ToolUseContent
                        {
                            Name = contentItem.GetProperty("name").GetString() ?? string.Empty,
                            Input = input,
                            ToolUseId = contentItem.GetProperty("id").GetString() ?? string.Empty
                        };

                        // Also add to the assistant message for reference
                        content.ToolUses.Add(toolUse);

                        // Calculate processing time (time elapsed since request start)
                        long toolUseProcessingTimeMs = 0;
                        // Measures the time since the previous timed event and restarts the timer;
                        // once a result event has cleared the timer, the value stays 0.
                        if (_requestStartTime.HasValue)
                        {
                            toolUseProcessingTimeMs = (long)(DateTime.UtcNow - _requestStartTime.Value).TotalMilliseconds;
                            _requestStartTime = DateTime.UtcNow; // Update timer to measure time since tool use
                        }

                        // Always create a separate message for tool use
                        toolUseMessage = new ChatMessage
                        {
                            ChatId = ChatId,
                            Role = "assistant",
                            MessageType = "toolUse",
                            Content = toolUse,
                            SessionId = CurrentSessionId,
                            Raw = rawJson,
                            CreatedAt = DateTime.UtcNow,
                            ProcessingTimeMs = (int)toolUseProcessingTimeMs, // Elapsed time since request start
                            InputTokens = 0, // Tool use messages don't contain token usage
                            OutputTokens = 0,
                            CacheWriteTokens = 0,
                            CacheReadTokens = 0
                        };
                        try
                        {
                            if (ChatId > 0)
                            {
                                _chatService.AddMessageToChat(toolUseMessage, ChatId);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogException( ex, "Failed to save tool use message to chat {ChatId}",
                                ChatId);
                        }

                        // Raised at once so the UI shows the tool use as it happens; a tools-only
                        // first event raises it again below with token counts.
                        OnMessageReceived?.Invoke(toolUseMessage);

                        // For AskUserQuestion the process is stopped without an error message and
                        // the method returns, so any remaining items and text in this event are
                        // not saved.
                        if (toolUse.Name == "AskUserQuestion")
                        {
                            _logger.LogInformation(
                                "AskUserQuestion tool use detected for chat {ChatId}, stopping process immediately",
                                ChatId);
                            // Stop the process immediately when AskUserQuestion tool is detected
                            // Skip the stop error message since this is an intentional stop, not an error
                            await StopClaudeProcessAsync(addStopErrorMessage: false);
                            return;
                        }

                        break;
                }
            }
        }

        // A first output in the turn that only uses tools carries its token usage on the tool use message
        if (!isIntermediateMessage && toolUseMessage != null && isFirstAssistantOutputInTurn)
        {
            // Only the last toolUse message of the event gets the counts; it is updated in storage
            // and raised again, and no output message is created for this event.
            toolUseMessage.InputTokens = inputTokens;
            toolUseMessage.OutputTokens = outputTokens;
            toolUseMessage.CacheWriteTokens = cacheWriteTokens;
            toolUseMessage.CacheReadTokens = cacheReadTokens;
            _chatService.UpdateMessageTokens(toolUseMessage, ChatId);
            OnMessageReceived?.Invoke(toolUseMessage);
            return;
        }

        // Usage on later events in the turn is dropped, so only the first event carries token
        // data.
        if (!isFirstAssistantOutputInTurn)
        {
            content.Usage = null;
        }

        // Calculate processing time for this assistant response
        long processingTimeMs = 0;
        // Same timer rule as for tool use: the gap since the previous timed event, then a restart.
        if (_requestStartTime.HasValue)
        {
            processingTimeMs = (long)(DateTime.UtcNow - _requestStartTime.Value).TotalMilliseconds;
            _requestStartTime = DateTime.UtcNow; // Reset for next message
        }

        // Build message object
        var msg = new ChatMessage
        {
            ChatId = ChatId,
            Role = "assistant",
            MessageType = "output",
            Content = content,
            SessionId = CurrentSessionId,
            Raw = rawJson,
            CreatedAt = DateTime.UtcNow,
            ProcessingTimeMs = (int)processingTimeMs,
            InputTokens = inputTokens,
            OutputTokens = outputTokens,
            CacheWriteTokens = cacheWriteTokens,
            CacheReadTokens = cacheReadTokens
        };

        // Handle English rewrite re-prompt: if Chinese is detected and we haven't already re-prompted,
        // send a follow-up asking to reason and respond in English
        // SKIP saving the original message - only save the English rewrite
        var settings = _settingsService.GetAllSettings();
        // Read fresh for each event, so changing the setting affects a request that is already
        // running.
        var enforceEnglishResponses = _settingsService.GetBoolSetting("enforceEnglishResponses", settings, false);
        // Only events with text are checked; thinking-only or text-free events pass through
        // unchanged.
        if (enforceEnglishResponses && !string.IsNullOrEmpty(content.Content))
        {
            // The first text event after a rewrite request is accepted even if it still contains
            // Chinese, so each detection causes at most one rewrite.
            if (_pendingEnglishRewrite)
            {
                // This is the English rewrite response - accept it as-is, no further validation
                _logger.LogInformation("English rewrite received for chat {ChatId}, accepting as-is", ChatId);
                _pendingEnglishRewrite = false;
            }
            else if (Code.Helpers.MessageHelpers.ContainsChineseCharacters(content.Content))
            {
                _logger.LogInformation(
                    "Chinese detected in response for chat {ChatId}, stopping process for rewrite", ChatId);
                _pendingEnglishRewrite = true;

                // Show a "Translating to English..." message to the user before asking Claude to rewrite
                var translatingMessage = new ChatMessage
                {
                    ChatId = ChatId,
                    Role = "assistant",
                    MessageType = "output",
                    Content = new AssistantMessageContent
                    {
                        Content = "[Translating to English...]"
                    },
                    SessionId = CurrentSessionId,
                    CreatedAt = DateTime.UtcNow
                };

                // Save the translating message to chat
                if (ChatId > 0)
                {
                    try
                    {
                        _chatService.AddMessageToChat(translatingMessage, ChatId);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogException( ex, "Failed to save translating message to chat {ChatId}",
                            ChatId);
                    }
                }

                // Send the translating message to UI
                OnMessageReceived?.Invoke(translatingMessage);

                // Stop current process without killing the chat (preserve chat for re-launch)
                await StopClaudeProcessAsync(addStopErrorMessage: false);
                _logger.LogInformation("Re-launching chat with English rewrite message for chat {ChatId}", ChatId);

                // Started without awaiting, because SendMessageAsync waits for its own process to
                // exit. It resumes the same session, and since the message is not empty it is also
                // saved as a user message. No callback is passed, and the stop above has already
                // cleared the callback of the original request.
                _ = SendMessageAsync(
                    "Please reason and respond in English only",
                    planMode: false,
                    thinkingMode: false,
                    sessionId: CurrentSessionId,
                    model: null,
                    images: null);

                // Don't save the original message
                return;
            }
        }

        try
        {
            if (ChatId > 0)
            {
                _chatService.AddMessageToChat(msg, ChatId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogException(ex, "Failed to save assistant message to chat {ChatId}", ChatId);
        }

        OnMessageReceived?.Invoke(msg);
    }

    private void ProcessUserMessage(JsonElement jsonData, string rawJson)
    {
        // New message/turn starting - reset the first output tracker
        _isFirstAssistantOutputInTurn = true;
        // Skip processing if message processing was cancelled (SIGINT equivalent)
        if (_cancellationTokenSource?.Token.IsCancellationRequested == true)
        {
            _logger.LogInformation("User message processing cancelled for chat {ChatId} - ignoring incoming data",
                ChatId);
            return;
        }

        if (!jsonData.TryGetProperty("message", out var messageElement))
        {
            return;
        }

        // Handle tool results in user messages
        if (messageElement.TryGetProperty("content", out var contentElement))
        {
            foreach (var contentItem in contentElement.EnumerateArray())
            {
                if (contentItem.TryGetProperty("type", out var typeElement) &&
                    typeElement.GetString() == "tool_result")
                {
                    // Safely handle content which could be either a string or an object
                    string resultContent;
                    try
                    {
                        if (!contentItem.TryGetProperty("content", out var contentElem))
                        {
                            resultContent = string.Empty;
                        }
                        else if (contentElem.ValueKind == JsonValueKind.String)
                        {
                            resultContent = contentElem.GetString() ?? string.Empty;
                        }
                        else if (contentElem.ValueKind == JsonValueKind.Array)
                        {
                            var contentParts = new List<string>();
                            foreach (var part in contentElem.EnumerateArray())
                            {
                                try
                                {
                                    if (part.TryGetProperty("type", out var type) && type.GetString() == "text" &&
                                        part.TryGetProperty("text", out var value))
                                    {
                                        contentParts.Add(value.GetString() ?? string.Empty);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogWarning(ex,
                                        "Error processing tool_result content array item for chat {ChatId}",
                                        ChatId);
                                }
                            }

                            // Example: text parts "ab" and "cd" give "abcd"; parts of other types
                            // are skipped.
                            resultContent = string.Join("", contentParts);
                        }
                        else
                        {
                            resultContent = contentElem.GetRawText();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error processing tool_result content for chat {ChatId}",
                            ChatId);
                        resultContent = "[Error processing tool result content]";
                    }

                    var toolResult = new ToolResultContent
                    {
                        Content = resultContent,
                        IsError = contentItem.TryGetProperty("is_error", out var isErrorElement) &&
                                  isErrorElement.GetBoolean()
                    };

                    // We need to determine tool name by looking at the corresponding tool_use message
                    var toolUseId = contentItem.GetProperty("tool_use_id");
                    // GetProperty throws if tool_use_id is missing, which drops this and any later
                    // items of the event.
                    toolResult.ToolUseId = toolUseId.GetString() ?? string.Empty;

                    // Look for the latest toolUse message in the chat
                    ChatMessage? toolUseMessage = null;
                    if (ChatId > 0)
                    {
                        // Loads the chat with all its messages for each tool result; when ChatId
                        // is 0 or below, no tool name is set.
                        var chat = _chatService.GetChatWithMessages(ChatId);
                        if (chat != null)
                        {
                            toolUseMessage = chat.Messages
                                .LastOrDefault(m => m.MessageType == "toolUse");
                        }
                    }

                    if (toolUseMessage != null)
                    {
                        try
                        {
                            var existingToolUseContent = toolUseMessage.Content as ToolUseContent;
                            toolResult.ToolName = existingToolUseContent?.Name ?? string.Empty;
                            // Example: a successful Read result is hidden, while a Read result
                            // with is_error true stays visible.
                            toolResult.Hidden =
                                (toolResult.ToolName == "Read" || toolResult.ToolName == "Edit" ||
                                 toolResult.ToolName == "TodoWrite" || toolResult.ToolName == "MultiEdit") &&
                                !toolResult.IsError;
                        }
                        catch
                        {
                            toolResult.ToolName = string.Empty;
                            toolResult.Hidden = false;
                        }
                    }

                    // Calculate processing time (time elapsed since request start)
                    long toolResultProcessingTimeMs = 0;
                    if (_requestStartTime.HasValue)
                    {
                        toolResultProcessingTimeMs = (long)(DateTime.UtcNow - _requestStartTime.Value).TotalMilliseconds;
                        _requestStartTime = DateTime.UtcNow; // Update timer to measure time since tool result
                    }

                    // Always create a separate tool result message with token data from this response
                    // The tool usage and result are separate messages, each with their own token data
                    var (toolResult_input, toolResult_output, toolResult_cacheWrite, toolResult_cacheRead) = ExtractTokenUsageFromRawJson(rawJson);
                    var toolResultMsg = new ChatMessage
                    {
                        ChatId = ChatId,
                        Role = "assistant",
                        MessageType = "toolResult",
                        Content = toolResult,
                        SessionId = CurrentSessionId,
                        Raw = rawJson,
                        CreatedAt = DateTime.UtcNow,
                        ProcessingTimeMs = (int)toolResultProcessingTimeMs, // Elapsed time since request start
                        InputTokens = toolResult_input, // Tool result messages may contain token usage
                        OutputTokens = toolResult_output,
                        CacheWriteTokens = toolResult_cacheWrite,
                        CacheReadTokens = toolResult_cacheRead
                    };
                    // This save has no try/catch, so a storage failure reaches
                    // ProcessJsonDataAsync and the UI event below is not raised.
                    if (ChatId > 0)
                    {
                        _chatService.AddMessageToChat(toolResultMsg, ChatId);
                    }

                    OnMessageReceived?.Invoke(toolResultMsg);
                }
            }
        }
    }
    

    /// <summary>
    /// Acts only on subtype success; other result subtypes are not processed here. On success it
    /// raises OnDeferredToolReceived for tool_deferred stops, adopts session_id in the same way as
    /// the init handler, and clears the request timer, so any later events record a
    /// ProcessingTimeMs of 0.
    /// </summary>
    private void ProcessResultMessage(JsonElement jsonData, string rawJson)
    {
        // Skip processing if message processing was cancelled (SIGINT equivalent)
        if (_cancellationTokenSource?.Token.IsCancellationRequested == true)
        {
            _logger.LogInformation("Result message processing cancelled for chat {ChatId} - ignoring incoming data",
                ChatId);
            return;
        }

        // Use the session_id from the result message - Claude Code has handled it correctly
        if (jsonData.TryGetProperty("subtype", out var subtypeElement) &&
            subtypeElement.GetString() == "success")
        {
            // Request completed successfully - no processing time measurement

            // Check for tool_deferred stop reason - indicates the AI decided to use a tool that requires user interaction  
            if (jsonData.TryGetProperty("stop_reason", out var stopReasonElement) &&
                stopReasonElement.GetString() == "tool_deferred")
            {
                _logger.LogInformation("Tool deferred detected for chat {ChatId}", ChatId);
                if (jsonData.TryGetProperty("deferred_tool_use", out var deferredToolElement))
                {
                    _logger.LogInformation("Deferred tool: {DeferredTool}", deferredToolElement.GetRawText());
                    // Passes CurrentSessionId before this event's own session_id is applied below.
                    OnDeferredToolReceived?.Invoke(CurrentSessionId);
                }
            }

            // Get current chat to update SessionId
            var currentChat = ChatId > 0 ? _chatService.GetChatById(ChatId) : null;

            // Trust Claude Code's session ID in the result message - it has handled this correctly
            if (jsonData.TryGetProperty("session_id", out var sessionElement))
            {
                var sessionId = sessionElement.GetString();
                if (!string.IsNullOrEmpty(sessionId))
                {
                    // The result's session ID replaces the one from init; both are written to the
                    // chat row the same way.
                    CurrentSessionId = sessionId;
                    UpdateCurrentChatSessionId(sessionId);
                    OnSessionIdChanged?.Invoke(CurrentSessionId);

                    // Update chat's SessionId to Claude's real session ID
                    if (currentChat != null)
                    {
                        _chatService.UpdateChatSessionId(currentChat.Id, sessionId);
                    }
                }
            }

            // Reset request start time since this request is complete
            _requestStartTime = null;
            _logger.LogInformation("Request completed for chat {ChatId}, reset processing time tracking",
                ChatId);
        }
    }

    /// <summary>
    /// Collects the tools array as strings. A missing array gives an empty list, and a JSON null
    /// entry becomes an empty string.
    /// </summary>
    private List<string> GetToolsFromJson(JsonElement jsonData)
    {
        var toolsList = new List<string>();

        if (jsonData.TryGetProperty("tools", out var toolsElement))
        {
            foreach (var tool in toolsElement.EnumerateArray())
            {
                toolsList.Add(tool.GetString() ?? string.Empty);
            }
        }

        return toolsList;
    }

    /// <summary>
    /// Builds a PermissionRequestContent from a permission event with subtype request and raises
    /// it; nothing is saved. Missing fields get defaults: a new GUID for id, an empty tool name, an
    /// empty object for input and a null pattern.
    /// </summary>
    private void ProcessPermissionMessage(JsonElement jsonData, string rawJson)
    {
        if (jsonData.TryGetProperty("subtype", out var subtypeElement) &&
            subtypeElement.GetString() == "request")
        {
            var permissionRequest = new PermissionRequestContent();

            // Parse permission request data
            if (jsonData.TryGetProperty("id", out var idElement))
            {
                // A JSON null id also gets a fresh GUID.
                permissionRequest.Id = idElement.GetString() ?? Guid.NewGuid().ToString();
            }
            else
            {
                permissionRequest.Id = Guid.NewGuid().ToString();
            }

            if (jsonData.TryGetProperty("tool", out var toolElement))
            {
                permissionRequest.Tool = toolElement.GetString() ?? string.Empty;
            }
            else
            {
                permissionRequest.Tool = string.Empty;
            }

            if (jsonData.TryGetProperty("input", out var inputElement))
            {
                permissionRequest.Input = JsonSerializer.Deserialize<object>(inputElement.GetRawText());
            }
            else
            {
                permissionRequest.Input = new object();
            }

            if (jsonData.TryGetProperty("pattern", out var patternElement))
            {
                permissionRequest.Pattern = patternElement.GetString();
            }
            else
            {
                permissionRequest.Pattern = null;
            }

            permissionRequest.Timestamp = DateTime.UtcNow;

            OnPermissionRequestReceived?.Invoke(permissionRequest);
        }
    }

    // Helper method to parse tool input - refactored from duplicate code
    private Dictionary<string, object> ParseToolInput(string inputJson)
    {
        // Tries a string-keyed dictionary first, whose values are JsonElement instances. JSON null
        // gives null and any non-object input throws, and both fall through to a general parse
        // wrapped as a single input entry. If even that fails, the raw text is wrapped the same
        // way. Example: input [1,2] becomes a dictionary whose input key holds the parsed array.
        try
        {
            // First attempt to parse as Dictionary<string, object>
            try
            {
                var inputDict = JsonSerializer.Deserialize<Dictionary<string, object>>(inputJson);
                if (inputDict != null)
                {
                    return inputDict;
                }
            }
            catch (JsonException)
            {
                // If that fails, try to parse as a general JSON object
            }

            // Fallback, parse as a general JSON object
            var element = JsonSerializer.Deserialize<object>(inputJson);

            // Wrap the parsed element so we don't break the message flow
            return new Dictionary<string, object> { { "input", element } };
        }
        catch (Exception ex)
        {
            _logger.LogException( ex, "Failed to parse tool input for chat {ChatId}, returning original",
                ChatId);
            return new Dictionary<string, object> { { "input", inputJson } };
        }
    }

    /// <summary>
    /// Validates the ID and returns it only if some chat row already stores exactly that SessionId;
    /// the result is the same string or null. The literals "null" and "undefined" and IDs shorter
    /// than three characters after trimming return null. Example: "ab " trims to two characters and
    /// returns null.
    /// </summary>
    private string? GetSessionIdFromDatabase(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId))
        {
            return null;
        }

        // Reject artificial or invalid session ID values
        if (sessionId == "null" || sessionId == "undefined" || sessionId.Trim().Length < 3)
        {
            return null;
        }

        // Each lookup uses a fresh service scope, disposed at the end of the using block, so no
        // DbContext is kept between calls.
        var (dbContext, scope) = CreateContext();
        using (scope)
        {
            // Look up chat by the passed sessionId (which could be either our local chat.SessionId or Claude's session ID)
            var chat = dbContext.Chats.FirstOrDefault(c => c.SessionId == sessionId);
            return chat?.SessionId;
        }
    }

    /// <summary>
    /// Writes the session ID to this chat's row through a short-lived DbContext, with the same
    /// rejection rules as GetSessionIdFromDatabase. Nothing is written when ChatId is 0 or below or
    /// when the row does not exist.
    /// </summary>
    private void UpdateCurrentChatSessionId(string sessionId)
    {
        // Reject artificial or invalid session ID values
        if (string.IsNullOrEmpty(sessionId) || sessionId == "null" ||
            sessionId == "undefined" || sessionId.Trim().Length < 3)
        {
            _logger.LogWarning("Rejecting invalid or artificial session ID: {SessionId}", sessionId);
            return;
        }

        if (ChatId > 0)
        {
            var (dbContext, scope) = CreateContext();
            using (scope)
            {
                var chat = dbContext.Find<Chat>(ChatId);
                if (chat != null)
                {
                    chat.SessionId = sessionId;
                    chat.UpdatedAt = DateTime.UtcNow;
                    dbContext.SaveChanges();
                    _logger.LogInformation("Updated session ID for chat {ChatId} to {SessionId}",
                        ChatId, sessionId);
                }
            }
        }
    }

    /// <summary>
    /// Any exception is logged and leaves CurrentSessionId null, so the constructor does not fail
    /// here.
    /// </summary>
    private void LoadExistingSessionId()
    {
        try
        {
            var chat = _chatService.GetChatById(ChatId);
            if (chat != null && !string.IsNullOrEmpty(chat.SessionId))
            {
                CurrentSessionId = chat.SessionId;
                _logger.LogInformation(
                    "Loaded existing session ID for chat {ChatId}: {SessionId}", ChatId,
                    CurrentSessionId);
            }
            else
            {
                _logger.LogInformation("No existing session ID found for chat {ChatId}", ChatId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load existing session ID for chat {ChatId}", ChatId);
        }
    }

    /// <summary>
    /// The caller owns the returned scope and must dispose it; the context is only usable while the
    /// scope lives.
    /// </summary>
    private (CodeDbContext context, IServiceScope scope) CreateContext()
    {
        var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CodeDbContext>();

        return (db, scope);
    }

    /// <summary>
    /// Reads the command line through WMI and returns true for common dev-server patterns: npm,
    /// yarn or pnpm dev and start scripts, vite with --dev or --host, svelte-kit with dev or
    /// --host, webpack with --watch, or node_modules with serve or dev. Matching is case-sensitive
    /// substring search. A WMI failure returns true, so the process is spared; an empty or missing
    /// command line returns false.
    /// </summary>
    private bool IsKnownDevelopmentProcess(Process process)
    {
        try
        {
            using var searcher =
                new ManagementObjectSearcher(
                    $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {process.Id}");

            foreach (ManagementObject obj in searcher.Get())
            {
                var commandLine = obj["CommandLine"]?.ToString() ?? "";
                if (!string.IsNullOrEmpty(commandLine))
                {
                    // Check for known development server commands
                    if (commandLine.Contains("npm run dev") ||
                        commandLine.Contains("yarn dev") ||
                        commandLine.Contains("pnpm dev") ||
                        commandLine.Contains("npm start") ||
                        commandLine.Contains("yarn start") ||
                        commandLine.Contains("pnpm start"))
                    {
                        return true;
                    }

                    // Check for Vite development server
                    if (commandLine.Contains("vite") &&
                        (commandLine.Contains("--dev") || commandLine.Contains("--host")))
                    {
                        return true;
                    }

                    // Check for Svelte/SvelteKit development server
                    if ((commandLine.Contains("svelte-kit") || commandLine.Contains("sveltekit")) &&
                        (commandLine.Contains("dev") || commandLine.Contains("--host")))
                    {
                        return true;
                    }

                    // Check for webpack development server
                    if (commandLine.Contains("webpack") &&
                        commandLine.Contains("--watch"))
                    {
                        return true;
                    }

                    // Check for other common development servers in the same workspace
                    if (commandLine.Contains("node_modules") &&
                        (commandLine.Contains("serve") || commandLine.Contains("dev")))
                    {
                        return true;
                    }
                }
            }
        }
        catch
        {
            // If we can't determine the command line, be conservative and don't kill it
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads usage from message.usage when a message property exists, and otherwise from a
    /// top-level usage field; when message exists without usage, the top level is not checked.
    /// Missing fields, unparseable JSON and a null usage all give zeros.
    /// </summary>
    private (int input, int output, int cacheWrite, int cacheRead) ExtractTokenUsageFromRawJson(string rawJson)
    {
        try
        {
            var jsonDoc = JsonSerializer.Deserialize<JsonElement>(rawJson);

            // Check for usage in message (for assistant messages)
            if (jsonDoc.TryGetProperty("message", out var messageElement))
            {
                if (messageElement.TryGetProperty("usage", out var usageElement))
                {
                    var usageJson = usageElement.GetRawText();
                    var usageContent = JsonSerializer.Deserialize<UsageInfoContent>(usageJson);
                    return (usageContent?.InputTokens ?? 0, usageContent?.OutputTokens ?? 0,
                        usageContent?.CacheWriteTokens ?? 0, usageContent?.CacheReadTokens ?? 0);
                }
            }

            // Check for usage at top level (for result/system messages)
            else if (jsonDoc.TryGetProperty("usage", out var topLevelUsageElement))
            {
                var usageJson = topLevelUsageElement.GetRawText();
                var usageContent = JsonSerializer.Deserialize<UsageInfoContent>(usageJson);
                return (usageContent?.InputTokens ?? 0, usageContent?.OutputTokens ?? 0,
                    usageContent?.CacheWriteTokens ?? 0, usageContent?.CacheReadTokens ?? 0);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to extract token usage from raw JSON: {RawJson}", rawJson);
        }

        return (0, 0, 0, 0);
    }
}
