/*
 * Runs a build whose work is a prompt sent to a chat instance. It creates a chat, sends the
 * prompt, and waits until the instance reports that it stopped processing, or until a timeout or
 * cancel. It then takes the reply text or a configured output file, writes it to the build's
 * output file, and runs the parser rules over it. Two concurrent dictionaries keyed by build name
 * hold each running build's chat ID and cancellation source between the start and the finally
 * block of ExecutePromptBuildAsync; GetChatId, IsBuildRunning and CancelPromptBuild read them.
 * Failures inside the run are logged rather than rethrown.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Code.Services.ClaudeCode;
using Code.Data;

namespace Code.Services.Build;

public class ChatBuildService
{
    private readonly ClaudeCodeInstanceManager _claudeCodeInstanceManager;
    private readonly ChatService _chatService;
    private readonly ILogger<ChatBuildService> _logger;
    private readonly BuildParser _buildParser;
    private readonly ProjectSettingsService _projectSettingsService;
    /// <summary>
    /// Maps a build name to the chat ID string of the chat a running prompt build is using; filled
    /// once the chat is created.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _buildChatIds = new();
    /// <summary>
    /// Maps a build name to that run's cancellation source. An entry lasts from the start of
    /// ExecutePromptBuildAsync until its finally block or a cancel, and its presence is what
    /// IsBuildRunning checks.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _buildCancellations = new();

    public ChatBuildService(
        ChatService chatService,
        ClaudeCodeInstanceManager claudeCodeInstanceManager,
        ILogger<ChatBuildService> logger,
        BuildParser buildParser,
        ProjectSettingsService projectSettingsService)
    {
        _chatService = chatService;
        _claudeCodeInstanceManager = claudeCodeInstanceManager;
        _logger = logger;
        _buildParser = buildParser;
        _projectSettingsService = projectSettingsService;
    }

    /// <summary>
    /// Gets the chat ID for a build name, or null if not running.
    /// </summary>
    public string? GetChatId(string buildName)
    {
        return _buildChatIds.GetValueOrDefault(buildName);
    }

    /// <summary>
    /// Checks if a chat build with the given name is currently running.
    /// </summary>
    public bool IsBuildRunning(string buildName)
    {
        return _buildCancellations.ContainsKey(buildName);
    }

    /// <summary>
    /// Executes a chat build with the given configuration.
    /// Creates a chat session, sends the prompt, waits for completion, then parses output.
    /// </summary>
    public async Task ExecutePromptBuildAsync(
        string buildName,
        BuildConfiguration config,
        string? chatTranscriptPath,
        int? parentChatId,
        CancellationToken cancellationToken)
    {
        var buildCts = new CancellationTokenSource();
        // Registered before any await so IsBuildRunning and CancelPromptBuild see the build for
        // the whole run.
        _buildCancellations[buildName] = buildCts;

        // The {chat} placeholder becomes the transcript path when one is given and is removed
        // otherwise. Without a ChatTitle, the processed prompt doubles as the title.
        try
        {
            // Process {chat} placeholder in prompt
            var processedPrompt = !string.IsNullOrEmpty(chatTranscriptPath)
                ? config.Prompt.Replace("{chat}", chatTranscriptPath)
                : config.Prompt.Replace("{chat}", "");

            // Process {buildName} placeholder in chat title
            var chatTitle = !string.IsNullOrEmpty(config.ChatTitle)
                ? config.ChatTitle.Replace("{buildName}", buildName)
                : processedPrompt;

            // Truncate title to reasonable length
            if (chatTitle.Length > 100)
            {
                // Keeps titles at 100 characters: a 150-character title becomes its first 97
                // characters plus three dots.
                chatTitle = chatTitle.Substring(0, 97) + "...";
            }

            _logger.LogInformation(
                "Creating chat build '{BuildName}' with title '{Title}'",
                buildName, chatTitle);

            // Create the chat
            var chat = new Chat
            {
                Title = chatTitle,
                ParentChat = parentChatId is int parentId ? _chatService.GetChatById(parentId) : null,
                ParentChatId = parentChatId
            };
            var chatId = _chatService.CreateChat(chat);
            var chatIdStr = chatId.ToString();
            _buildChatIds[buildName] = chatIdStr;
            // Also stored on the configuration object so code holding that object can show which
            // chat the build uses; cleared again in the finally block.
            config.ChatId = chatIdStr;

            _logger.LogInformation(
                "Chat build '{BuildName}' created chat {ChatId}",
                buildName, chatId);

            // Set up event-driven completion detection
            var completionTcs = new TaskCompletionSource<bool>();
            // Cancels when either the caller's token or this build's own source, which
            // CancelPromptBuild triggers, fires.
            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, buildCts.Token);

            // Completes only when the event is for this build's chat and reports that processing
            // has stopped; TrySetResult ignores later repeats.
            Action<int, bool> onProcessingState = (id, isProcessing) =>
            {
                if (id == chatId && !isProcessing)
                {
                    completionTcs.TrySetResult(true);
                }
            };

            // Subscribed before the message is sent so a reply that finishes quickly is not
            // missed.
            _claudeCodeInstanceManager.OnProcessingStateChanged += onProcessingState;

            // Send the message
            await _claudeCodeInstanceManager.SendMessageAsync(chatId, processedPrompt);

            // Wait for completion or cancellation or timeout
            try
            {
                // Timeout is in seconds, so 300 gives a 300000 ms delay. On cancellation the delay
                // ends early as canceled, so WhenAny returns it in that case too.
                var timeoutTask = Task.Delay(config.Timeout * 1000, linkedCts.Token);
                var completedTask = await Task.WhenAny(completionTcs.Task, timeoutTask);

                if (completedTask == timeoutTask)
                {
                    // Separates a cancel from a real timeout: the instance is stopped and
                    // OperationCanceledException is thrown, which skips output handling.
                    if (linkedCts.Token.IsCancellationRequested)
                    {
                        await _claudeCodeInstanceManager.StopInstanceAsync(chatId);
                        linkedCts.Token.ThrowIfCancellationRequested();
                    }

                    _logger.LogWarning(
                        "Chat build '{BuildName}' timed out after {Timeout}s",
                        buildName, config.Timeout);

                    // After a timeout the instance is stopped, but the method goes on to collect
                    // whatever output the chat holds.
                    await _claudeCodeInstanceManager.StopInstanceAsync(chatId);
                }
            }
            finally
            {
                // Unsubscribing in finally keeps the handler from staying attached after a timeout
                // or cancellation.
                _claudeCodeInstanceManager.OnProcessingStateChanged -= onProcessingState;
            }

            // Extract output: prefer output file if configured, otherwise last assistant message
            var output = ExtractLastAssistantMessage(chatId);

            // A configured output file replaces the chat reply only when it exists; its path is
            // taken relative to the project root.
            if (!string.IsNullOrEmpty(config.OutputFile))
            {
                try
                {
                    var projectRoot = _projectSettingsService.GetProjectRoot();
                    var outputFilePath = Path.GetFullPath(Path.Combine(projectRoot, config.OutputFile));
                    if (File.Exists(outputFilePath))
                    {
                        output = await File.ReadAllTextAsync(outputFilePath, Encoding.UTF8);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Failed to read output file '{File}' for chat build '{BuildName}'",
                        config.OutputFile, buildName);
                }
            }

            // Written with the build folder and .output.txt naming that the build results loader
            // reads.
            await SaveBuildOutput(buildName, output);

            // The parsed lists are used here only for the log line below.
            var (errors, warnings) = ParseBuildOutput(buildName, output, config);

            _logger.LogInformation(
                "Chat build '{BuildName}' completed with {ErrorCount} errors and {WarningCount} warnings",
                buildName, errors.Count, warnings.Count);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Chat build '{BuildName}' was cancelled", buildName);
        }
        catch (Exception ex)
        {
            // Other failures are logged and not rethrown, so the awaiting caller does not see
            // exceptions from the build run.
            _logger.LogError(ex, "Chat build '{BuildName}' failed with exception", buildName);
        }
        finally
        {
            // Runs on every exit path so the build no longer counts as running. After
            // CancelPromptBuild the entry is already gone, and TryRemove simply returns false.
            _buildCancellations.TryRemove(buildName, out _);
            _buildChatIds.TryRemove(buildName, out _);
            config.ChatId = null;
        }
    }

    /// <summary>
    /// Cancels a running chat build.
    /// </summary>
    public void CancelPromptBuild(string buildName)
    {
        // Removing before cancelling marks the build as not running at once; an unknown name does
        // nothing.
        if (_buildCancellations.TryRemove(buildName, out var cts))
        {
            cts.Cancel();
            _logger.LogInformation("Cancelled chat build '{BuildName}'", buildName);
        }
    }

    private string ExtractLastAssistantMessage(int chatId)
    {
        try
        {
            var chat = _chatService.GetChatWithMessages(chatId);
            if (chat?.Messages == null || chat.Messages.Count == 0)
                return string.Empty;

            // Only assistant messages of type output count, and the newest by CreatedAt wins.
            var lastAssistantMessage = chat.Messages
                .Where(m => m.Role == "assistant" && m.MessageType == "output")
                .OrderByDescending(m => m.CreatedAt)
                .FirstOrDefault();

            if (lastAssistantMessage == null)
                return string.Empty;

            // Try typed content first
            if (lastAssistantMessage.Content is AssistantMessageContent assistantContent)
                return assistantContent.Content ?? string.Empty;

            // Fall back to raw JSON
            if (!string.IsNullOrEmpty(lastAssistantMessage.Raw))
            {
                // The Raw fallback reads message.content[0].text; any other shape or invalid JSON
                // leads to an empty string.
                try
                {
                    var doc = JsonDocument.Parse(lastAssistantMessage.Raw);
                    if (doc.RootElement.TryGetProperty("message", out var msg) &&
                        msg.TryGetProperty("content", out var content) &&
                        content.ValueKind == JsonValueKind.Array &&
                        content.GetArrayLength() > 0)
                    {
                        var firstContent = content[0];
                        if (firstContent.TryGetProperty("text", out var text))
                            return text.GetString() ?? string.Empty;
                    }
                }
                catch
                {
                    // Ignore JSON parse errors
                }
            }

            return string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to extract last assistant message for chat {ChatId}", chatId);
            // Errors become empty output, so the build still saves and parses a result.
            return string.Empty;
        }
    }

    private async Task SaveBuildOutput(string buildName, string output)
    {
        try
        {
            var projectRoot = _projectSettingsService.GetProjectRoot();
            var buildPath = BrandService.GetConfigFilePath(projectRoot, "build");
            // Creates the build folder when it is absent so the write doesn't fail on a fresh
            // project.
            Directory.CreateDirectory(buildPath);

            var outputFile = Path.Combine(buildPath, $"{buildName}.output.txt");
            await File.WriteAllTextAsync(outputFile, output ?? string.Empty, Encoding.UTF8);

            _logger.LogInformation("Saved chat build output for '{BuildName}'", buildName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save chat build output for '{BuildName}'", buildName);
        }
    }

    private (List<string> errors, List<string> warnings) ParseBuildOutput(
        string buildName, string output, BuildConfiguration config)
    {
        List<string> errors = new();
        List<string> warnings = new();

        // Empty output or a parser with no rules gives two empty lists without calling the parser.
        if (string.IsNullOrEmpty(output) || _buildParser.RuleCount == 0)
        {
            return (errors, warnings);
        }

        // Auto-detect build errors and warnings from output using parser rules
        (errors, warnings) = _buildParser.ParseOutput(output, config.Replacements);

        // BuildManager saves the results of the build to the .errors.txt and .warnings.txt files
        return (errors, warnings);
    }
}
