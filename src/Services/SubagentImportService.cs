/*
 * Imports sub-agent conversation logs, stored as JSON Lines files under the user's
 * .claude/projects folder, into the database as child chats of the chat whose session they belong
 * to. DetectProjectFolder finds and caches the project folder by matching recent session IDs from
 * the database to session files on disk, and DiscoverAgentFiles then lists the agent-*.jsonl files
 * in it. For each file, ParseAgentFileHeader reads the session and agent IDs, and FindParentChat
 * and FindExistingSubChat decide whether to create, skip or extend a sub-chat. ParseAgentMessages
 * turns lines into ChatMessage rows whose token counts are priced through PricingService.
 * RunDryRun reports the same decisions as text without writing anything.
 */
using System.Text.Json;
using Code.Data;
using Code.Data.NHibernate;

namespace Code.Services;

/// <summary>
/// Keeps no state between calls except the cached project folder, and no database context is held
/// as a field.
/// </summary>
public class SubagentImportService
{
    /// <summary>
    /// Most methods that touch the database create and dispose their own scope from this factory,
    /// so no database context outlives a single call.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<SubagentImportService> _logger;
    /// <summary>
    /// Used only through CalculateCostBreakdownFromTokens to price the token counts of each
    /// message.
    /// </summary>
    private readonly PricingService _pricingService;
    /// <summary>
    /// Set by DetectProjectFolder after its first successful match and never cleared in this class,
    /// so later calls return the same folder even if newer sessions live elsewhere. A null value
    /// means detection has not yet succeeded and will be tried again on the next call.
    /// </summary>
    private string? _cachedProjectFolder;
    /// <summary>
    /// Guards only the reads and writes of _cachedProjectFolder. The directory scan and database
    /// query in DetectProjectFolder run outside it, so two concurrent first calls may both scan,
    /// and the value written last stays cached.
    /// </summary>
    private readonly Lock _cacheLock = new();

    public SubagentImportService(
        IServiceScopeFactory scopeFactory,
        ILogger<SubagentImportService> logger,
        PricingService pricingService)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _pricingService = pricingService;
    }

    #region File Discovery

    /// <summary>
    /// Builds &lt;user profile&gt;/.claude/projects. DetectProjectFolder and DiscoverProjectFolders
    /// both start from this path, so changing it moves the whole import root.
    /// </summary>
    public string GetClaudeProjectsPath()
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(userProfile, ".claude", "projects");
    }

    /// <summary>
    /// Returns the project folder that holds the main session file of the most recent top-level
    /// chat found on disk. The ten newest session IDs are tried in UpdatedAt order, and for each
    /// one every folder under the projects root is probed for &lt;sessionId&gt;.jsonl; the first
    /// hit wins. For example, if the newest session has no file but the second newest is found in
    /// folder B, B is returned and cached. Every failure path returns null without caching
    /// anything.
    /// </summary>
    public string? DetectProjectFolder()
    {
        lock (_cacheLock)
        {
            // Fast path: once a folder has been detected, no file system or database work is
            // repeated.
            if (_cachedProjectFolder != null)
            {
                return _cachedProjectFolder;
            }
        }

        var claudeProjectsPath = GetClaudeProjectsPath();
        if (!Directory.Exists(claudeProjectsPath))
        {
            return null;
        }

        // Discover all project folders
        var projectFolders = DiscoverProjectFolders();
        if (projectFolders.Count == 0)
        {
            return null;
        }

        // Get recent chat session IDs from DB to cross-reference
        var recentSessionIds = GetRecentChatSessionIds(10);
        // Without any session IDs there is nothing to match a folder against, so detection fails
        // even if project folders exist.
        if (recentSessionIds.Count == 0)
        {
            return null;
        }

        // Check which project folder contains matching session files
        string? bestFolder = null;
        // The outer loop follows session recency, so recency decides between folders. The inner
        // break only leaves the folder loop, and the check below stops the outer one.
        foreach (var sessionId in recentSessionIds)
        {
            foreach (var folder in projectFolders)
            {
                var candidatePath = Path.Combine(folder, sessionId + ".jsonl");
                if (File.Exists(candidatePath))
                {
                    bestFolder = folder;
                    break;
                }
            }
            if (bestFolder != null) break;
        }

        if (bestFolder == null)
        {
            return null;
        }

        // Written under the lock so the fast path at the top reads a complete value.
        lock (_cacheLock)
        {
            _cachedProjectFolder = bestFolder;
        }
        _logger.LogInformation("Detected Claude project folder: {Path}", bestFolder);
        return bestFolder;
    }

    /// <summary>
    /// Queries only top-level chats (ParentChat is null) that have a session ID, newest UpdatedAt
    /// first, and returns up to limit IDs. Sub-chats created by this service have a null SessionId
    /// and a parent link, so they are excluded on both counts.
    /// </summary>
    private List<string> GetRecentChatSessionIds(int limit)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<Data.NHibernate.CodeDbContext>();
        return context.ChatsNoCache
            .Where(c => c.SessionId != null && c.ParentChat == null)
            .OrderByDescending(c => c.UpdatedAt)
            .Select(c => c.SessionId!)
            .Take(limit)
            .ToList();
    }

    /// <summary>
    /// Turns a working directory into a folder-style name by replacing each slash with a dash and
    /// trimming dashes at both ends. For example, /src/app becomes src-app. Backslashes and all
    /// other characters are left unchanged.
    /// </summary>
    public string GetProjectFolderName(string workingDirectory)
    {
        return workingDirectory.Replace("/", "-").Trim('-');
    }

    /// <summary>
    /// Collects agent-*.jsonl files from two layouts: files directly in the project folder, and
    /// files in a subagents folder inside each session folder. Direct files come first, then one
    /// batch per session folder in the order Directory.GetDirectories returns them. A missing
    /// project folder yields an empty list instead of an exception.
    /// </summary>
    public List<string> DiscoverAgentFiles(string projectFolder)
    {
        var files = new List<string>();

        if (!Directory.Exists(projectFolder))
        {
            return files;
        }

        // Pattern 1: Direct files in project folder
        foreach (var file in Directory.GetFiles(projectFolder, "agent-*.jsonl"))
        {
            files.Add(file);
        }

        // Pattern 2: In subagents subfolders within session folders
        foreach (var sessionDir in Directory.GetDirectories(projectFolder))
        {
            // Search goes only one level deep: a subagents folder nested further down is not
            // looked at.
            var subagentsPath = Path.Combine(sessionDir, "subagents");
            if (Directory.Exists(subagentsPath))
            {
                foreach (var file in Directory.GetFiles(subagentsPath, "agent-*.jsonl"))
                {
                    files.Add(file);
                }
            }
        }

        return files;
    }

    #endregion

    #region Header Parsing

    /// <summary>
    /// Reads the sidecar file next to an agent log, found by replacing the .jsonl extension, so
    /// agent-x.jsonl maps to agent-x.meta.json. Each of agentType, description and toolUseId is
    /// optional and becomes null when absent. A missing file returns null silently. Unreadable or
    /// malformed JSON is logged at debug level and also returns null, so callers fall through to
    /// their other description sources.
    /// </summary>
    public AgentFileMeta? ParseAgentMetaFile(string agentFilePath)
    {
        var metaPath = Path.ChangeExtension(agentFilePath, ".meta.json");
        if (!File.Exists(metaPath)) return null;
        try
        {
            var json = File.ReadAllText(metaPath);
            var root = JsonSerializer.Deserialize<JsonElement>(json);
            return new AgentFileMeta
            {
                AgentType = root.TryGetProperty("agentType", out var at) ? at.GetString() : null,
                Description = root.TryGetProperty("description", out var desc) ? desc.GetString() : null,
                ToolUseId = root.TryGetProperty("toolUseId", out var tuId) ? tuId.GetString() : null
            };
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to parse agent meta file {Path}", metaPath);
            return null;
        }
    }

    /// <summary>
    /// Maps the directory of an agent file back to the project folder that holds the parent session
    /// files. For the nested layout project/&lt;session&gt;/subagents it climbs two levels up to
    /// project. Any other directory, such as the project folder itself for agent files stored
    /// directly in it, is returned unchanged.
    /// </summary>
    private string? ResolveProjectFolder(string agentFileDir)
    {
        var dir = new DirectoryInfo(agentFileDir);
        if (dir.Name == "subagents" && dir.Parent?.Parent != null)
        {
            return dir.Parent.Parent.FullName;
        }
        return agentFileDir;
    }

    /// <summary>
    /// Lists every immediate subdirectory of the projects root as a candidate project folder, or
    /// returns an empty list when the root does not exist. No filtering by content happens here.
    /// </summary>
    public List<string> DiscoverProjectFolders()
    {
        var claudeProjectsPath = GetClaudeProjectsPath();
        var folders = new List<string>();
        if (!Directory.Exists(claudeProjectsPath))
        {
            return folders;
        }

        foreach (var dir in Directory.GetDirectories(claudeProjectsPath))
        {
            folders.Add(dir);
        }
        return folders;
    }

    /// <summary>
    /// Reads an agent log in one streaming pass. The first line supplies sessionId, which is
    /// required: without it the file is rejected with null. The same line also gives optional
    /// agentId, slug and timestamp. The remaining lines are counted and their token usage summed.
    /// Any I/O or JSON failure outside the per-line guard is logged as a warning and yields null,
    /// which the import paths count as a skipped file.
    /// </summary>
    public AgentFileHeader? ParseAgentFileHeader(string filePath)
    {
        try
        {
            // Captured before reading so the header carries a fallback time for messages and
            // sub-chats that have no parseable timestamp.
            var fileCreationTime = new FileInfo(filePath).CreationTimeUtc;

            using var reader = new StreamReader(filePath);
            var firstLine = reader.ReadLine();
            // An empty first line marks the whole file as unparseable, even if later lines hold
            // data.
            if (string.IsNullOrEmpty(firstLine)) return null;

            var root = JsonSerializer.Deserialize<JsonElement>(firstLine);

            if (!root.TryGetProperty("sessionId", out var sessionIdElement))
            {
                return null;
            }

            // The first line's own usage is never added to the token totals; only lines read by
            // the loop below contribute.
            var header = new AgentFileHeader
            {
                SessionId = sessionIdElement.GetString(),
                FileCreationTimeUtc = fileCreationTime,
                AgentId = root.TryGetProperty("agentId", out var aid) ? aid.GetString() : null,
                Slug = root.TryGetProperty("slug", out var slug) && slug.ValueKind != JsonValueKind.Null
                    ? slug.GetString()
                    : null,
                Timestamp = root.TryGetProperty("timestamp", out var ts) ? ts.GetString() : null
            };

            // Second pass: count messages and aggregate tokens, deduplicating by message.id
            long inputTokens = 0, outputTokens = 0, cacheWriteTokens = 0, cacheReadTokens = 0;
            // The message count includes every later line, duplicates and unparseable ones too,
            // while tokens are deduplicated. For example, three streaming lines sharing one
            // message.id add 3 to the count but add that ID's usage only once.
            int messageCount = 0;
            var seenMessageIds = new HashSet<string>();

            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                messageCount++;

                // Deduplicate by message.id — Claude Code writes streaming chunks
                // for the same API response, so only count each message ID once for tokens
                try
                {
                    var lineRoot = JsonSerializer.Deserialize<JsonElement>(line);
                    if (lineRoot.TryGetProperty("message", out var msgEl) &&
                        msgEl.TryGetProperty("id", out var msgIdEl))
                    {
                        var msgId = msgIdEl.GetString();
                        // A line with no message.id, or a null one, is never deduplicated. The
                        // first line with a given ID adds it to the set and falls through to token
                        // extraction.
                        if (msgId != null && !seenMessageIds.Add(msgId))
                        {
                            // Already counted tokens for this message.id — skip
                            continue;
                        }
                    }
                }
                catch
                {
                    // If we can't parse for the ID, just count the message normally
                }

                // The line is parsed a second time here. A parse failure yields zeros, so a
                // malformed line adds to the count but not to the totals.
                var tokens = ExtractTokensFromLine(line);
                inputTokens += tokens.inputTokens;
                outputTokens += tokens.outputTokens;
                cacheWriteTokens += tokens.cacheWriteTokens;
                cacheReadTokens += tokens.cacheReadTokens;
            }

            // +1 for the first line (we haven't counted it yet)
            header.MessageCount = messageCount + 1;
            header.TotalInputTokens = inputTokens;
            header.TotalOutputTokens = outputTokens;
            header.TotalCacheWriteTokens = cacheWriteTokens;
            header.TotalCacheReadTokens = cacheReadTokens;

            return header;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse agent file header: {FilePath}", filePath);
            return null;
        }
    }

    /// <summary>
    /// Returns the four usage counts from one JSON line, preferring message.usage and falling back
    /// to a top-level usage object. A line that is not JSON, lacks both objects, or holds a
    /// non-integer count returns all zeros, because the exception thrown by ExtractTokensFromUsage
    /// is caught here too.
    /// </summary>
    public (long inputTokens, long outputTokens, long cacheWriteTokens, long cacheReadTokens) ExtractTokensFromLine(string line)
    {
        try
        {
            var root = JsonSerializer.Deserialize<JsonElement>(line);

            if (root.TryGetProperty("message", out var message) &&
                message.TryGetProperty("usage", out var usage))
            {
                return ExtractTokensFromUsage(usage);
            }

            if (root.TryGetProperty("usage", out var directUsage))
            {
                return ExtractTokensFromUsage(directUsage);
            }
        }
        catch
        {
        }

        return (0, 0, 0, 0);
    }

    /// <summary>
    /// Reads input_tokens, output_tokens, cache_creation_input_tokens (reported as cache write) and
    /// cache_read_input_tokens, each defaulting to 0 when missing. GetInt64 throws for a
    /// non-numeric or fractional value. Callers in this class reach this method through
    /// ExtractTokensFromLine, which turns that exception into all zeros.
    /// </summary>
    public (long inputTokens, long outputTokens, long cacheWriteTokens, long cacheReadTokens) ExtractTokensFromUsage(JsonElement usageElement)
    {
        long inputTokens = 0;
        long outputTokens = 0;
        long cacheWriteTokens = 0;
        long cacheReadTokens = 0;

        if (usageElement.TryGetProperty("input_tokens", out var inputEl))
        {
            inputTokens = inputEl.GetInt64();
        }
        if (usageElement.TryGetProperty("output_tokens", out var outputEl))
        {
            outputTokens = outputEl.GetInt64();
        }
        if (usageElement.TryGetProperty("cache_creation_input_tokens", out var cacheCreationEl))
        {
            cacheWriteTokens = cacheCreationEl.GetInt64();
        }
        if (usageElement.TryGetProperty("cache_read_input_tokens", out var cacheReadEl))
        {
            cacheReadTokens = cacheReadEl.GetInt64();
        }

        return (inputTokens, outputTokens, cacheWriteTokens, cacheReadTokens);
    }

    #endregion

    #region DB Queries

    /// <summary>
    /// Finds the first chat whose SessionId equals the given ID. A null or empty ID returns null
    /// without touching the database. The query does not filter on ParentChat, but sub-chats
    /// created here have a null SessionId and so cannot match.
    /// </summary>
    public Chat? FindParentChat(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return null;

        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<Data.NHibernate.CodeDbContext>();
        return context.ChatsNoCache.FirstOrDefault(c => c.SessionId == sessionId);
    }

    /// <summary>
    /// Picks a readable description for a sub-agent in priority order. It tries the .meta.json
    /// description first, then the agent file's first user message when that is a plain string (cut
    /// to 255 characters), then a Task or Agent tool call in the parent session file. The first two
    /// sources are skipped when agentFilePath is null or empty. Returns null when every source
    /// fails, and callers then use Warmup as the title.
    /// </summary>
    public string? ExtractDescriptionFromParent(string parentSessionId, string agentId, string agentFileDir, string? agentFilePath = null)
    {
        // Strategy 0: Parse from .meta.json or first user message in agent file
        if (!string.IsNullOrEmpty(agentFilePath))
        {
            var metaInfo = ParseAgentMetaFile(agentFilePath);
            if (metaInfo?.Description != null) return metaInfo.Description;
        }

        if (!string.IsNullOrEmpty(agentFilePath))
        {
            var firstUserMessage = ExtractFirstUserMessage(agentFilePath);
            if (!string.IsNullOrEmpty(firstUserMessage)) return firstUserMessage;
        }

        // Strategy 1: Parse parent session file
        return ExtractTaskDescriptionFromParent(parentSessionId, agentId, agentFileDir);
    }

    /// <summary>
    /// Scans the parent session log &lt;projectFolder&gt;/&lt;parentSessionId&gt;.jsonl line by
    /// line for assistant messages whose content holds a tool_use named Task or Agent. It returns
    /// the first non-empty input.description found. agentId is only checked for being non-empty.
    /// Malformed lines are skipped silently, while file-level failures are logged as warnings and
    /// give null.
    /// </summary>
    private string? ExtractTaskDescriptionFromParent(string parentSessionId, string agentId, string agentFileDir)
    {
        if (string.IsNullOrEmpty(parentSessionId) || string.IsNullOrEmpty(agentId)) return null;

        try
        {
            var projectFolderPath = ResolveProjectFolder(agentFileDir);

            // ResolveProjectFolder returns a non-null path for any non-null directory, which the
            // null-forgiving operator relies on.
            var parentFilePath = Path.Combine(projectFolderPath!, parentSessionId + ".jsonl");
            if (!File.Exists(parentFilePath)) return null;

            // File.ReadLines streams the file, so reading stops as soon as a description is
            // returned.
            foreach (var fileLine in File.ReadLines(parentFilePath))
            {
                try
                {
                    var root = JsonSerializer.Deserialize<JsonElement>(fileLine);

                    if (!root.TryGetProperty("type", out var typeEl) || typeEl.GetString() != "assistant")
                        continue;

                    if (!root.TryGetProperty("message", out var msg) || !msg.TryGetProperty("content", out var contentArr))
                        continue;

                    // EnumerateArray throws when content is a string, and the per-line catch then
                    // skips that line.
                    foreach (var item in contentArr.EnumerateArray())
                    {
                        if (!item.TryGetProperty("type", out var itemType) || itemType.GetString() != "tool_use")
                            continue;

                        if (!item.TryGetProperty("name", out var name) ||
                            (name.GetString() != "Task" && name.GetString() != "Agent"))
                            continue;

                        if (item.TryGetProperty("input", out var input) &&
                            input.TryGetProperty("description", out var desc))
                        {
                            var description = desc.GetString();
                            if (!string.IsNullOrEmpty(description))
                                return description;
                        }
                    }
                }
                catch
                {
                    // Skip malformed lines
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to extract description from parent session {SessionId}", parentSessionId);
        }

        return null;
    }

    /// <summary>
    /// Returns the first line's message.content when it is a plain JSON string, cut to at most 255
    /// characters. Array content gives null. Any failure is logged at debug level and also gives
    /// null.
    /// </summary>
    private string? ExtractFirstUserMessage(string agentFilePath)
    {
        try
        {
            using var reader = new StreamReader(agentFilePath);
            var firstLine = reader.ReadLine();
            if (string.IsNullOrEmpty(firstLine)) return null;

            var root = JsonSerializer.Deserialize<JsonElement>(firstLine);
            if (root.TryGetProperty("message", out var msg) && msg.TryGetProperty("content", out var content))
            {
                var contentStr = content.ValueKind == JsonValueKind.String
                    ? content.GetString()
                    : null;
                if (!string.IsNullOrEmpty(contentStr))
                    return contentStr.Length > 255 ? contentStr.Substring(0, 255) : contentStr;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to extract first user message from agent file {FilePath}", agentFilePath);
        }
        return null;
    }

    #endregion

    #region Message Parsing

    /// <summary>
    /// Turns an agent log into ChatMessage objects in file order: one per user text, tool result,
    /// tool call, or assistant text/thinking turn. chatId is stamped on every message; the import
    /// paths pass 0 and overwrite it once the sub-chat has an ID. Lines without a usable timestamp
    /// fall back to fallbackTime, or to the file's last write time when none is given. A line that
    /// fails to parse is logged at debug level and dropped while the rest continue. A failure to
    /// read the file is logged as an error and gives an empty list.
    /// </summary>
    public List<ChatMessage> ParseAgentMessages(string filePath, int chatId, DateTime? fallbackTime = null)
    {
        var result = new List<ChatMessage>();

        try
        {
            var lines = File.ReadAllLines(filePath);
            // Carries the name of the most recent tool_use across lines so a later tool_result can
            // be labelled with it. Results are not matched to their calls by tool_use_id.
            string? lastToolUseName = null;
            // Separate from ParseAgentFileHeader's set. It decides only which assistant line is
            // the first for its message.id and so carries the token counts.
            var seenMessageIds = new HashSet<string>();
            var defaultTime = fallbackTime ?? new FileInfo(filePath).LastWriteTimeUtc;

            foreach (var line in lines)
            {
                try
                {
                    var root = JsonSerializer.Deserialize<JsonElement>(line);

                    var type = root.TryGetProperty("type", out var typeEl) ? typeEl.GetString() : null;

                    // Queue bookkeeping lines carry no conversation content and produce no
                    // message.
                    if (type == "queue-operation")
                    {
                        continue;
                    }

                    // User lines hold either tool results (array content) or typed input (string
                    // content). Other line types fall through both branches and are ignored.
                    if (type == "user" && root.TryGetProperty("message", out var userMessage))
                    {
                        if (!userMessage.TryGetProperty("content", out var userContent))
                        {
                            continue;
                        }

                        var hasToolResult = false;

                        if (userContent.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var content in userContent.EnumerateArray())
                            {
                                if (content.TryGetProperty("type", out var typeEl2) &&
                                    typeEl2.GetString() == "tool_result")
                                {
                                    hasToolResult = true;
                                    // Each tool_result block in one user line becomes its own
                                    // message, and all of them share that line's timestamp and raw
                                    // JSON.
                                    var toolResult = ParseToolResult(content, lastToolUseName, line, chatId,
                                        root.TryGetProperty("timestamp", out var trTsEl) ? ParseTimestamp(trTsEl.GetString(), defaultTime) : defaultTime);
                                    if (toolResult != null)
                                    {
                                        result.Add(toolResult);
                                    }
                                }
                            }
                        }

                        // String content becomes a userInput message; an empty string produces
                        // nothing.
                        if (!hasToolResult && userContent.ValueKind == JsonValueKind.String)
                        {
                            var contentStr = userContent.GetString() ?? string.Empty;
                            if (!string.IsNullOrEmpty(contentStr))
                            {
                                var ts = root.TryGetProperty("timestamp", out var tsEl)
                                    ? ParseTimestamp(tsEl.GetString(), defaultTime)
                                    : defaultTime;

                                result.Add(new ChatMessage
                                {
                                    ChatId = chatId,
                                    Role = "user",
                                    MessageType = "userInput",
                                    Content = new UserInputMessageContent { Text = contentStr },
                                    SessionId = null,
                                    Raw = line,
                                    CreatedAt = ts
                                });
                            }
                        }
                    }
                    else if (type == "assistant" && root.TryGetProperty("message", out var assistantMessage))
                    {
                        // Skip synthetic internal API errors
                        if (assistantMessage.TryGetProperty("stop_reason", out var stopReason) &&
                            stopReason.ValueKind == JsonValueKind.String &&
                            stopReason.GetString() == "None")
                        {
                            continue;
                        }

                        // Extract message.id for deduplication (streaming chunks share the same ID)
                        var msgId = assistantMessage.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                        // True only for a non-null ID seen for the first time in this file. Lines
                        // without an ID never count as a first occurrence, so their tokens are
                        // never recorded on any message.
                        var isFirstOccurrence = msgId != null && seenMessageIds.Add(msgId);

                        // Usage is read for every assistant line but applied below only when
                        // isFirstOccurrence holds.
                        var tokens = ExtractTokensFromLine(line);
                        long inputTokens = tokens.inputTokens, outputTokens = tokens.outputTokens;
                        long cacheWriteTokens = tokens.cacheWriteTokens, cacheReadTokens = tokens.cacheReadTokens;

                        var ts = root.TryGetProperty("timestamp", out var tsEl)
                            ? ParseTimestamp(tsEl.GetString(), defaultTime)
                            : defaultTime;

                        // Tool calls are emitted at once as toolUse messages with zero tokens.
                        // Text and thinking blocks are only noted here, then gathered into a
                        // single output message in a second pass over the same array.
                        if (assistantMessage.TryGetProperty("content", out var contentArray))
                        {
                            var hasTextContent = false;
                            ChatMessage? lastToolUseChatMessage = null;

                            foreach (var content in contentArray.EnumerateArray())
                            {
                                if (content.TryGetProperty("type", out var typeEl2))
                                {
                                    var contentType = typeEl2.GetString();

                                    if (contentType == "tool_use")
                                    {
                                        // A missing name or id becomes an empty string and missing
                                        // input becomes an empty JSON object, so a partial block
                                        // still yields a message.
                                        var toolName = content.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : string.Empty;
                                        var toolInput = content.TryGetProperty("input", out var inputEl) ? inputEl.GetRawText() : "{}";
                                        var toolId = content.TryGetProperty("id", out var idEl2) ? idEl2.GetString() : string.Empty;

                                        var toolInputDict = ParseToolInput(toolInput);

                                        var toolUse = new ToolUseContent
                                        {
                                            Name = toolName,
                                            Input = toolInputDict,
                                            ToolUseId = toolId
                                        };

                                        // Updated for each tool call, so when one line has several
                                        // calls, the last one names any results that follow.
                                        lastToolUseName = toolName;

                                        var toolUseMessage = new ChatMessage
                                        {
                                            ChatId = chatId,
                                            Role = "assistant",
                                            MessageType = "toolUse",
                                            Content = toolUse,
                                            SessionId = null,
                                            Raw = line,
                                            CreatedAt = ts,
                                            InputTokens = 0,
                                            OutputTokens = 0
                                        };
                                        result.Add(toolUseMessage);
                                        lastToolUseChatMessage = toolUseMessage;
                                    }
                                    else if (contentType == "text" || contentType == "thinking")
                                    {
                                        hasTextContent = true;
                                    }
                                }
                            }

                            // Token rule: a line with text or thinking puts its usage on the
                            // output message, and a tool-only line puts it on its last tool call.
                            // In both cases only the first line for a message.id gets tokens. For
                            // example, if chunk one has text and chunk two with the same ID has a
                            // tool call, the tool call keeps 0 tokens.
                            if (!hasTextContent && lastToolUseChatMessage != null && isFirstOccurrence)
                            {
                                // The long totals are narrowed to int to fit the message fields.
                                lastToolUseChatMessage.InputTokens = (int)inputTokens;
                                lastToolUseChatMessage.OutputTokens = (int)outputTokens;
                                lastToolUseChatMessage.CacheWriteTokens = (int)cacheWriteTokens;
                                lastToolUseChatMessage.CacheReadTokens = (int)cacheReadTokens;
                            }

                            if (hasTextContent)
                            {
                                var assistantContent = new AssistantMessageContent();

                                foreach (var content in contentArray.EnumerateArray())
                                {
                                    if (content.TryGetProperty("type", out var typeEl2))
                                    {
                                        var contentType = typeEl2.GetString();

                                        if (contentType == "text")
                                        {
                                            // GetProperty throws if a text block has no text
                                            // field. The per-line catch then drops the rest of
                                            // this line, while tool calls already added above stay
                                            // in the result.
                                            assistantContent.Content = content.GetProperty("text").GetString() ?? string.Empty;
                                        }
                                        else if (contentType == "thinking")
                                        {
                                            assistantContent.Thinking = content.GetProperty("thinking").GetString();
                                        }
                                    }
                                }

                                // A line whose text and thinking are both empty produces no output
                                // message, and its tokens then land on no message at all.
                                if (!string.IsNullOrEmpty(assistantContent.Content) || !string.IsNullOrEmpty(assistantContent.Thinking))
                                {
                                    // Only assign tokens to the first occurrence of each message.id
                                    var outputMessage = new ChatMessage
                                    {
                                        ChatId = chatId,
                                        Role = "assistant",
                                        MessageType = "output",
                                        Content = assistantContent,
                                        SessionId = null,
                                        Raw = line,
                                        CreatedAt = ts,
                                        InputTokens = isFirstOccurrence ? (int)inputTokens : 0,
                                        OutputTokens = isFirstOccurrence ? (int)outputTokens : 0,
                                        CacheWriteTokens = isFirstOccurrence ? (int)cacheWriteTokens : 0,
                                        CacheReadTokens = isFirstOccurrence ? (int)cacheReadTokens : 0
                                    };
                                    result.Add(outputMessage);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to parse line in agent file {FilePath}", filePath);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to parse agent file {FilePath}", filePath);
        }

        return result;
    }

    private ChatMessage? ParseToolResult(JsonElement content, string? lastToolUseName, string rawJson, int chatId, DateTime? fallbackTime = null)
    {
        string toolResultContent;
        if (!content.TryGetProperty("content", out var contentEl))
        {
            toolResultContent = string.Empty;
        }
        else if (contentEl.ValueKind == JsonValueKind.String)
        {
            toolResultContent = contentEl.GetString() ?? string.Empty;
        }
        else if (contentEl.ValueKind == JsonValueKind.Array)
        {
            var texts = new List<string>();
            foreach (var item in contentEl.EnumerateArray())
            {
                if (item.TryGetProperty("type", out var typeEl) &&
                    typeEl.GetString() == "text" &&
                    item.TryGetProperty("text", out var textEl))
                {
                    texts.Add(textEl.GetString() ?? string.Empty);
                }
            }
            // Non-text items are dropped and the texts are joined with no separator, so items "a"
            // and "b" give "ab".
            toolResultContent = string.Join("", texts);
        }
        else
        {
            toolResultContent = contentEl.GetRawText();
        }

        // is_error is read with GetBoolean, which throws unless the value is true or false, and
        // the caller's per-line catch then drops the line. A tool_use_id that is missing or not a
        // string becomes empty.
        var toolResultContentModel = new ToolResultContent
        {
            Content = toolResultContent,
            IsError = content.TryGetProperty("is_error", out var isErr) && isErr.GetBoolean(),
            ToolUseId = content.TryGetProperty("tool_use_id", out var idEl) && idEl.ValueKind == JsonValueKind.String
                ? idEl.GetString() ?? string.Empty
                : string.Empty,
            ToolName = lastToolUseName ?? string.Empty,
            Hidden = (lastToolUseName == "Read" || lastToolUseName == "Edit" ||
                      lastToolUseName == "TodoWrite" || lastToolUseName == "MultiEdit") &&
                     !(content.TryGetProperty("is_error", out var errCheck) && errCheck.GetBoolean())
        };

        // Tool results are stored with the assistant role and zero tokens.
        return new ChatMessage
        {
            ChatId = chatId,
            Role = "assistant",
            MessageType = "toolResult",
            Content = toolResultContentModel,
            SessionId = null,
            Raw = rawJson,
            CreatedAt = fallbackTime ?? DateTime.UtcNow,
            InputTokens = 0,
            OutputTokens = 0
        };
    }

    /// <summary>
    /// Deserialises a tool's input object into a dictionary whose values are JsonElement instances
    /// under System.Text.Json's default object handling. Invalid JSON or a JSON null gives an empty
    /// dictionary instead of failing the message.
    /// </summary>
    private Dictionary<string, object> ParseToolInput(string inputRaw)
    {
        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, object>>(inputRaw);
            return dict ?? new Dictionary<string, object>();
        }
        catch
        {
            return new Dictionary<string, object>();
        }
    }

    /// <summary>
    /// Parses a timestamp with the invariant culture. A string without an offset is treated as UTC,
    /// and one with an offset is converted to UTC, so a value ending in +02:00 is moved back two
    /// hours. Null, empty or unparseable input returns fallback. The Kind check marks the result as
    /// UTC in every case.
    /// </summary>
    private DateTime ParseTimestamp(string? timestamp, DateTime fallback)
    {
        if (string.IsNullOrEmpty(timestamp)) return fallback;
        if (DateTime.TryParse(timestamp, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var result))
        {
            return result.Kind == DateTimeKind.Utc ? result : DateTime.SpecifyKind(result, DateTimeKind.Utc);
        }
        return fallback;
    }

    #endregion

    #region Orchestration

    /// <summary>
    /// Produces a text report of what RunImportAsync would do, without writing to the database.
    /// Agent files are grouped by the session ID in their first line. For each group whose parent
    /// chat exists, every agent is listed with its description, message count, token totals and
    /// whether a sub-chat for its agent ID already exists. Groups without a parent are only
    /// counted. A closing summary adds up files scanned, valid files, groups, and the create and
    /// exist tallies.
    /// </summary>
    public string RunDryRun()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("=== Subagent Chat Import - Dry Run ===");
        sb.AppendLine($"Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
        sb.AppendLine();

        // Null covers every failure in DetectProjectFolder: no projects root, no project folders,
        // no recent session IDs, or no matching session file.
        var projectFolder = DetectProjectFolder();
        if (projectFolder == null)
        {
            sb.AppendLine("ERROR: Could not detect project folder. No chats with session IDs found in DB.");
            return sb.ToString();
        }

        sb.AppendLine($"Project folder: {projectFolder}");
        sb.AppendLine();

        var agentFiles = DiscoverAgentFiles(projectFolder);
        // Pairs each file with the detected folder; only the file path is used below.
        var agentEntries = agentFiles.Select(f => (filePath: f, projectFolder)).ToList();

        // Group by parent session ID
        var groupedByParent = new Dictionary<string, List<(AgentFileHeader header, string filePath)>>();
        int totalValid = 0;

        foreach (var (filePath, _) in agentEntries)
        {
            var header = ParseAgentFileHeader(filePath);
            if (header != null && !string.IsNullOrEmpty(header.SessionId))
            {
                totalValid++;
                // Each group keeps discovery order, so agents[0] is the first file found for that
                // session.
                if (!groupedByParent.ContainsKey(header.SessionId))
                    groupedByParent[header.SessionId] = new List<(AgentFileHeader, string)>();
                groupedByParent[header.SessionId].Add((header, filePath));
            }
        }

        int parentsFound = 0, parentsNotFound = 0, subChatToCreate = 0, subChatExist = 0;
        long totalMessages = 0, totalInput = 0, totalOutput = 0;

        foreach (var group in groupedByParent)
        {
            var sessionId = group.Key;
            var agents = group.Value;
            var parentChat = FindParentChat(sessionId);
            var firstAgentFile = agents.Count > 0 ? Path.GetDirectoryName(agents[0].filePath) : null;
            var firstAgentFilePath = agents.Count > 0 ? agents[0].filePath : null;

            // The description is worked out before the parent check, so groups without a parent
            // still have their files read for it even though they are then skipped.
            var description = firstAgentFile != null
                ? ExtractDescriptionFromParent(sessionId, agents[0].header.AgentId, firstAgentFile, firstAgentFilePath)
                : null;

            if (parentChat == null)
            {
                parentsNotFound++;
                continue;
            }

            parentsFound++;
            sb.AppendLine($"--- Parent Chat #{parentChat.Id}: \"{parentChat.Title}\" ---");
            sb.AppendLine($"  Session: {sessionId}");
            sb.AppendLine($"  Subagents found: {agents.Count}");

            for (int i = 0; i < agents.Count; i++)
            {
                var (header, filePath) = agents[i];
                var fileName = Path.GetFileName(filePath);
                var dir = Path.GetDirectoryName(filePath);
                // The first agent reuses the description computed above, and each later agent
                // derives its own.
                var agentDesc = i == 0 ? description : ExtractDescriptionFromParent(sessionId, header.AgentId, dir, filePath);

                // One database query runs per agent. A null AgentId makes FindExistingSubChat
                // return null, so such agents are reported as WOULD CREATE.
                var existingSubChat = FindExistingSubChat(parentChat.Id, header.AgentId);

                sb.AppendLine();
                sb.AppendLine($"  [{i + 1}] Agent: {header.AgentId ?? "unknown"}{(header.Slug != null ? " (" + header.Slug + ")" : "")}");
                sb.AppendLine($"      File: {fileName}");
                // Warmup is the same placeholder the import uses as the title when no description
                // is found.
                sb.AppendLine($"      Description: \"{agentDesc ?? "Warmup"}\"");
                sb.AppendLine($"      Messages: {header.MessageCount}");
                sb.AppendLine($"      Created: {header.Timestamp ?? "unknown"}");

                if (existingSubChat != null)
                {
                    sb.AppendLine($"      Status: ALREADY EXISTS (Chat #{existingSubChat.Id})");
                    subChatExist++;
                }
                else
                {
                    sb.AppendLine($"      Status: WOULD CREATE (no existing sub-chat)");
                    subChatToCreate++;
                }

                sb.AppendLine($"      Tokens: input={header.TotalInputTokens} output={header.TotalOutputTokens}");

                // Totals include only agents whose parent chat exists. The token figures are the
                // header's deduplicated sums, not the per-message attribution used during import.
                totalMessages += header.MessageCount;
                totalInput += header.TotalInputTokens;
                totalOutput += header.TotalOutputTokens;
            }
            sb.AppendLine();
        }

        sb.AppendLine("=== Summary ===");
        sb.AppendLine($"Total agent files scanned: {agentEntries.Count}");
        sb.AppendLine($"Agent files with valid session: {totalValid}");
        sb.AppendLine($"Parent chats with agents: {groupedByParent.Count}");
        sb.AppendLine($"Parent chats found in DB: {parentsFound}");
        sb.AppendLine($"Parent chats NOT found in DB: {parentsNotFound}");
        sb.AppendLine($"Sub-chats to create: {subChatToCreate}");
        sb.AppendLine($"Sub-chats already exist: {subChatExist}");
        sb.AppendLine($"Total messages to import: {totalMessages}");
        sb.AppendLine($"Total input tokens: {totalInput}");
        sb.AppendLine($"Total output tokens: {totalOutput}");

        return sb.ToString();
    }

    /// <summary>
    /// Finds a sub-chat by parent chat ID and agent ID together. An empty or null agentId returns
    /// null without querying.
    /// </summary>
    public Chat? FindExistingSubChat(int parentChatId, string agentId)
    {
        if (string.IsNullOrEmpty(agentId)) return null;

        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<Data.NHibernate.CodeDbContext>();
        return context.ChatsNoCache.FirstOrDefault(c =>
            c.ParentChat != null && c.ParentChat.Id == parentChatId && c.AgentId == agentId);
    }

    /// <summary>
    /// Imports agent files one by one, creating a sub-chat for each file whose parent chat exists
    /// and whose agent has no sub-chat yet. The work is synchronous and the returned Task is
    /// already completed. Each file runs in its own try block, so a failure is logged, counted in
    /// Errors, and the loop moves on. Progress is reported only after a successful creation, with
    /// CurrentFile as the one-based position in the file list.
    /// </summary>
    public Task<ImportResult> RunImportAsync(int maxCount = int.MaxValue, IProgress<ImportProgress>? progress = null)
    {
        var result = new ImportResult();

        var projectFolder = DetectProjectFolder();
        if (projectFolder == null)
        {
            _logger.LogError("Could not detect project folder for import");
            return Task.FromResult(result);
        }

        var agentFiles = DiscoverAgentFiles(projectFolder);
        result.TotalFilesScanned = agentFiles.Count;

        for (int i = 0; i < agentFiles.Count; i++)
        {
            // maxCount limits created sub-chats, not files scanned: skipped, orphaned and existing
            // files do not use it up. With maxCount 2, the loop stops at the first iteration after
            // the second creation and sets LimitedByMax.
            if (result.Created >= maxCount)
            {
                result.LimitedByMax = true;
                break;
            }

            var filePath = agentFiles[i];
            try
            {
                var header = ParseAgentFileHeader(filePath);
                if (header == null || string.IsNullOrEmpty(header.SessionId))
                {
                    result.SkippedFiles++;
                    continue;
                }

                var parentChat = FindParentChat(header.SessionId);
                if (parentChat == null)
                {
                    result.ParentNotFound++;
                    continue;
                }

                var existing = FindExistingSubChat(parentChat.Id, header.AgentId!);
                if (existing != null)
                {
                    result.AlreadyExists++;
                    continue;
                }

                var agentFileDir = Path.GetDirectoryName(filePath);
                // The description is computed only for files that are actually going to be
                // imported.
                var description = ExtractDescriptionFromParent(header.SessionId, header.AgentId!, agentFileDir!, filePath);

                // Parse messages first to compute creation/accessed times from actual message timestamps
                var parsedMessages = ParseAgentMessages(filePath, 0, header.FileCreationTimeUtc);
                // Messages lacking a timestamp were given the file creation time and sort by that.
                // OrderBy is stable, so messages with equal times, such as several tool results
                // from one line, keep their file order.
                var orderedMessages = parsedMessages.OrderBy(m => m.CreatedAt).ToList();

                // Calculate ProcessingTimeMs from message timestamps
                for (int mi = 0; mi < orderedMessages.Count; mi++)
                {
                    // Each message's ProcessingTimeMs is the gap to the next message, and the last
                    // message keeps its default. For example, timestamps at 0 s, 2 s and 5 s give
                    // 2000 and 3000 ms, with nothing set for the third. The int cast holds gaps up
                    // to about 24.8 days.
                    if (mi < orderedMessages.Count - 1)
                    {
                        var delta = orderedMessages[mi + 1].CreatedAt - orderedMessages[mi].CreatedAt;
                        orderedMessages[mi].ProcessingTimeMs = (int)delta.TotalMilliseconds;
                    }
                }

                // Calculate message costs from token counts
                foreach (var msg in orderedMessages)
                {
                    // Only messages that carry tokens are priced; the others are left unpriced.
                    if (msg.InputTokens > 0 || msg.OutputTokens > 0 || msg.CacheWriteTokens > 0 || msg.CacheReadTokens > 0)
                    {
                        var breakdown = CalculateCostBreakdownFromTokens(msg.InputTokens, msg.OutputTokens, msg.CacheWriteTokens, msg.CacheReadTokens);
                        msg.Cost = breakdown.TotalCost;
                    }
                }

                // The sub-chat's time span comes from the earliest and latest message. With no
                // messages, CreatedAt falls back to the header timestamp or the file creation
                // time, and UpdatedAt falls back to the file creation time.
                var subCreatedAt = orderedMessages.Count > 0
                    ? orderedMessages.First().CreatedAt
                    : (!string.IsNullOrEmpty(header.Timestamp)
                        ? ParseTimestamp(header.Timestamp, header.FileCreationTimeUtc)
                        : header.FileCreationTimeUtc);
                var subUpdatedAt = orderedMessages.Count > 0
                    ? orderedMessages.Last().CreatedAt
                    : header.FileCreationTimeUtc;

                // Compute ProcessingTimeMs as wall-clock time from first to last message
                long totalProcessingTimeMs = 0;
                // The wall-clock span needs at least two messages; with one or none it stays 0.
                if (orderedMessages.Count >= 2)
                {
                    totalProcessingTimeMs = (long)(subUpdatedAt - subCreatedAt).TotalMilliseconds;
                }

                long totalInputTokens = 0, totalOutputTokens = 0, totalCacheWriteTokens = 0, totalCacheReadTokens = 0;
                double totalCost = 0, totalInputCost = 0, totalOutputCost = 0, totalCacheWriteCost = 0, totalCacheReadCost = 0;
                foreach (var msg in orderedMessages)
                {
                    totalInputTokens += msg.InputTokens;
                    totalOutputTokens += msg.OutputTokens;
                    totalCacheWriteTokens += msg.CacheWriteTokens;
                    totalCacheReadTokens += msg.CacheReadTokens;
                    totalCost += msg.Cost;
                    // Component costs are not stored per message, so each priced message is broken
                    // down again and the four component totals are sums of those fresh breakdowns.
                    if (msg.Cost > 0)
                    {
                        if (msg.InputTokens > 0 || msg.OutputTokens > 0 || msg.CacheWriteTokens > 0 || msg.CacheReadTokens > 0)
                        {
                            var breakdown = CalculateCostBreakdownFromTokens(msg.InputTokens, msg.OutputTokens, msg.CacheWriteTokens, msg.CacheReadTokens);
                            totalInputCost += breakdown.InputCost;
                            totalOutputCost += breakdown.OutputCost;
                            totalCacheWriteCost += breakdown.CacheWriteCost;
                            totalCacheReadCost += breakdown.CacheReadCost;
                        }
                    }
                }

                // Sub-chats get no SessionId, which keeps them out of FindParentChat. The title is
                // the description cut to 255 characters, or Warmup when no description was found.
                var subChat = new Chat
                {
                    SessionId = null,
                    Title = !string.IsNullOrEmpty(description)
                        ? (description.Length > 255 ? description.Substring(0, 255) : description)
                        : "Warmup",
                    ParentChat = parentChat,
                    ParentChatId = parentChat.Id,
                    AgentId = header.AgentId,
                    AgentDescription = description,
                    CreatedAt = subCreatedAt,
                    UpdatedAt = subUpdatedAt,
                    Messages = new List<ChatMessage>()
                };

                using (var scope = _scopeFactory.CreateScope())
                {
                    var context = scope.ServiceProvider.GetRequiredService<Data.NHibernate.CodeDbContext>();
                    // The first SaveChanges inserts the chat so that subChat.Id is available
                    // before messages are linked to it.
                    context.Add(subChat);
                    context.SaveChanges();

                    foreach (var msg in orderedMessages)
                    {
                        // Replaces the placeholder chatId 0 that was given to ParseAgentMessages.
                        msg.ChatId = subChat.Id;
                        subChat.Messages.Add(msg);
                    }

                    // Set cached totals
                    subChat.MessageCount = orderedMessages.Count;
                    subChat.TotalInputTokens = totalInputTokens;
                    subChat.TotalOutputTokens = totalOutputTokens;
                    subChat.TotalCacheWriteTokens = totalCacheWriteTokens;
                    subChat.TotalCacheReadTokens = totalCacheReadTokens;
                    subChat.TotalCost = totalCost;
                    subChat.TotalInputCost = totalInputCost;
                    subChat.TotalOutputCost = totalOutputCost;
                    subChat.TotalCacheWriteCost = totalCacheWriteCost;
                    subChat.TotalCacheReadCost = totalCacheReadCost;
                    subChat.TotalProcessingTimeMs = totalProcessingTimeMs;
                    subChat.Prompts = 0;
                    // The second save persists the linked messages and the cached totals.
                    context.SaveChanges();
                }

                // Update agentic stats on the parent chat
                try
                {
                    // Parent statistics are refreshed after each import. A failure there is only
                    // logged; it does not undo the created sub-chat and is not counted as an
                    // error.
                    var chatService = GetChatService();
                    chatService.UpdateAgenticStats(parentChat.Id);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to update agentic stats for parent chat {ParentChatId}", parentChat.Id);
                }

                result.Created++;
                // Counts parsed messages, which equals the number attached to the sub-chat.
                result.TotalMessagesImported += parsedMessages.Count;

                if (progress != null)
                {
                    progress.Report(new ImportProgress
                    {
                        CurrentFile = i + 1,
                        TotalFiles = agentFiles.Count,
                        Created = result.Created,
                        Description = $"Imported {Path.GetFileName(filePath)}"
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to import agent file {FilePath}", filePath);
                result.Errors++;
            }
        }

        return Task.FromResult(result);
    }

    /// <summary>
    /// Imports or extends the sub-chat for one agent file. When a sub-chat for the agent exists,
    /// only messages beyond its current count are appended through ImportNewMessages; otherwise a
    /// new sub-chat is built the same way as in RunImportAsync. Returns the parent chat only when
    /// messages were added, the sub-chat ID (0 when nothing was found), the number of new messages,
    /// and the sub-chat's resulting message count. Unlike RunImportAsync, exceptions from parsing
    /// or saving are not caught here.
    /// </summary>
    public (Chat? parentChat, int subChatId, int messagesImported, int messagesMerged) ImportSingleAgentFile(string filePath)
    {
        var header = ParseAgentFileHeader(filePath);
        if (header == null || string.IsNullOrEmpty(header.SessionId))
        {
            return (null, 0, 0, 0);
        }

        var parentChat = FindParentChat(header.SessionId);
        if (parentChat == null)
        {
            return (null, 0, 0, 0);
        }

        var agentFileDir = Path.GetDirectoryName(filePath);
        var description = ExtractDescriptionFromParent(header.SessionId, header.AgentId!, agentFileDir!, filePath);

        var existing = FindExistingSubChat(parentChat.Id, header.AgentId!);
        if (existing != null)
        {
            var importResult = ImportNewMessages(existing, filePath);
            // A null parent signals that nothing was added.
            var topLevel = importResult.newMessages > 0 ? parentChat : null;
            return (topLevel, existing.Id, importResult.newMessages, importResult.mergedCount);
        }

        var parsedMessages = ParseAgentMessages(filePath, 0, header.FileCreationTimeUtc);
        var orderedMessages = parsedMessages.OrderBy(m => m.CreatedAt).ToList();

        // Same gap calculation as in RunImportAsync: each message gets the time until the next
        // one.
        for (int i = 0; i < orderedMessages.Count; i++)
        {
            if (i < orderedMessages.Count - 1)
            {
                var delta = orderedMessages[i + 1].CreatedAt - orderedMessages[i].CreatedAt;
                orderedMessages[i].ProcessingTimeMs = (int)delta.TotalMilliseconds;
            }
        }

        foreach (var msg in orderedMessages)
        {
            if (msg.InputTokens > 0 || msg.OutputTokens > 0 || msg.CacheWriteTokens > 0 || msg.CacheReadTokens > 0)
            {
                var breakdown = CalculateCostBreakdownFromTokens(msg.InputTokens, msg.OutputTokens, msg.CacheWriteTokens, msg.CacheReadTokens);
                msg.Cost = breakdown.TotalCost;
            }
        }

        var subCreatedAt = orderedMessages.Count > 0
            ? orderedMessages.First().CreatedAt
            : (!string.IsNullOrEmpty(header.Timestamp)
                ? ParseTimestamp(header.Timestamp, header.FileCreationTimeUtc)
                : header.FileCreationTimeUtc);
        var subUpdatedAt = orderedMessages.Count > 0
            ? orderedMessages.Last().CreatedAt
            : header.FileCreationTimeUtc;

        long totalProcessingTimeMs = 0;
        if (orderedMessages.Count >= 2)
        {
            totalProcessingTimeMs = (long)(subUpdatedAt - subCreatedAt).TotalMilliseconds;
        }

        long totalInputTokens = 0, totalOutputTokens = 0, totalCacheWriteTokens = 0, totalCacheReadTokens = 0;
        double totalCost = 0, totalInputCost = 0, totalOutputCost = 0, totalCacheWriteCost = 0, totalCacheReadCost = 0;
        foreach (var msg in orderedMessages)
        {
            totalInputTokens += msg.InputTokens;
            totalOutputTokens += msg.OutputTokens;
            totalCacheWriteTokens += msg.CacheWriteTokens;
            totalCacheReadTokens += msg.CacheReadTokens;
            totalCost += msg.Cost;
            if (msg.Cost > 0)
            {
                if (msg.InputTokens > 0 || msg.OutputTokens > 0 || msg.CacheWriteTokens > 0 || msg.CacheReadTokens > 0)
                {
                    var breakdown = CalculateCostBreakdownFromTokens(msg.InputTokens, msg.OutputTokens, msg.CacheWriteTokens, msg.CacheReadTokens);
                    totalInputCost += breakdown.InputCost;
                    totalOutputCost += breakdown.OutputCost;
                    totalCacheWriteCost += breakdown.CacheWriteCost;
                    totalCacheReadCost += breakdown.CacheReadCost;
                }
            }
        }

        var subChat = new Chat
        {
            SessionId = null,
            Title = !string.IsNullOrEmpty(description)
                ? (description.Length > 255 ? description.Substring(0, 255) : description)
                : "Warmup",
            ParentChat = parentChat,
            ParentChatId = parentChat.Id,
            AgentId = header.AgentId,
            AgentDescription = description,
            CreatedAt = subCreatedAt,
            UpdatedAt = subUpdatedAt,
            Messages = new List<ChatMessage>()
        };

        using (var scope = _scopeFactory.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<Data.NHibernate.CodeDbContext>();
            context.Add(subChat);
            context.SaveChanges();

            foreach (var msg in orderedMessages)
            {
                msg.ChatId = subChat.Id;
                subChat.Messages.Add(msg);
            }

            subChat.MessageCount = orderedMessages.Count;
            subChat.TotalInputTokens = totalInputTokens;
            subChat.TotalOutputTokens = totalOutputTokens;
            subChat.TotalCacheWriteTokens = totalCacheWriteTokens;
            subChat.TotalCacheReadTokens = totalCacheReadTokens;
            subChat.TotalCost = totalCost;
            subChat.TotalInputCost = totalInputCost;
            subChat.TotalOutputCost = totalOutputCost;
            subChat.TotalCacheWriteCost = totalCacheWriteCost;
            subChat.TotalCacheReadCost = totalCacheReadCost;
            subChat.TotalProcessingTimeMs = totalProcessingTimeMs;
            subChat.Prompts = 0;
            context.SaveChanges();
        }

        try
        {
            var chatService = GetChatService();
            chatService.UpdateAgenticStats(parentChat.Id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to update agentic stats for parent chat {ParentChatId}", parentChat.Id);
        }

        // Both counts are the full message count, because every message in a new sub-chat is new.
        return (orderedMessages.Count > 0 ? parentChat : null, subChat.Id, orderedMessages.Count, orderedMessages.Count);
    }

    /// <summary>
    /// Appends to an existing sub-chat the messages that lie past its stored count. The file is
    /// parsed again in full and sorted by time, and the first existingMessageCount messages are
    /// taken to be the ones already stored, so with 12 stored and 15 parsed the last 3 are added.
    /// Running totals grow by just the new messages, while MessageCount and TotalProcessingTimeMs
    /// are recomputed over all parsed messages. Returns (0, stored count) when the file has no more
    /// messages than the database.
    /// </summary>
    private (int newMessages, int mergedCount) ImportNewMessages(Chat existingSubChat, string filePath)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<Data.NHibernate.CodeDbContext>();

        // Loaded again through this scope's context so the changes are written by the SaveChanges
        // call below.
        var subChat = context.ChatsNoCache.FirstOrDefault(c => c.Id == existingSubChat.Id);
        if (subChat == null) return (0, 0);

        var existingMessageCount = subChat.Messages.Count;

        var fileCreation = new FileInfo(filePath).CreationTimeUtc;
        var parsedMessages = ParseAgentMessages(filePath, subChat.Id, fileCreation);
        var orderedMessages = parsedMessages.OrderBy(m => m.CreatedAt).ToList();

        if (orderedMessages.Count <= existingMessageCount)
        {
            return (0, existingMessageCount);
        }

        var newMessages = orderedMessages.Skip(existingMessageCount).ToList();

        // Gaps are computed over the full list, so the first new message gets its gap to the one
        // after it; only messages in newMessages are added below.
        for (int i = 0; i < orderedMessages.Count; i++)
        {
            if (i < orderedMessages.Count - 1)
            {
                var delta = orderedMessages[i + 1].CreatedAt - orderedMessages[i].CreatedAt;
                orderedMessages[i].ProcessingTimeMs = (int)delta.TotalMilliseconds;
            }
        }

        long incrementalInput = 0, incrementalOutput = 0, incrementalCacheWrite = 0, incrementalCacheRead = 0;
        double incrementalCost = 0, incrementalInputCost = 0, incrementalOutputCost = 0, incrementalCacheWriteCost = 0, incrementalCacheReadCost = 0;
        foreach (var msg in newMessages)
        {
            if (msg.InputTokens > 0 || msg.OutputTokens > 0 || msg.CacheWriteTokens > 0 || msg.CacheReadTokens > 0)
            {
                var breakdown = CalculateCostBreakdownFromTokens(msg.InputTokens, msg.OutputTokens, msg.CacheWriteTokens, msg.CacheReadTokens);
                msg.Cost = breakdown.TotalCost;
                incrementalInputCost += breakdown.InputCost;
                incrementalOutputCost += breakdown.OutputCost;
                incrementalCacheWriteCost += breakdown.CacheWriteCost;
                incrementalCacheReadCost += breakdown.CacheReadCost;
            }
            incrementalInput += msg.InputTokens;
            incrementalOutput += msg.OutputTokens;
            incrementalCacheWrite += msg.CacheWriteTokens;
            incrementalCacheRead += msg.CacheReadTokens;
            incrementalCost += msg.Cost;
        }

        foreach (var msg in newMessages)
        {
            msg.ChatId = subChat.Id;
            subChat.Messages.Add(msg);
        }

        subChat.TotalInputTokens += incrementalInput;
        subChat.TotalOutputTokens += incrementalOutput;
        subChat.TotalCacheWriteTokens += incrementalCacheWrite;
        subChat.TotalCacheReadTokens += incrementalCacheRead;
        subChat.TotalCost += incrementalCost;
        subChat.TotalInputCost += incrementalInputCost;
        subChat.TotalOutputCost += incrementalOutputCost;
        subChat.TotalCacheWriteCost += incrementalCacheWriteCost;
        subChat.TotalCacheReadCost += incrementalCacheReadCost;
        subChat.MessageCount = orderedMessages.Count;
        // UpdatedAt is set to the import time here, unlike new sub-chats where it is the last
        // message's time.
        subChat.UpdatedAt = DateTime.UtcNow;
        if (orderedMessages.Count >= 2)
        {
            subChat.TotalProcessingTimeMs = (long)(orderedMessages.Last().CreatedAt - orderedMessages.First().CreatedAt).TotalMilliseconds;
        }

        context.SaveChanges();

        return (newMessages.Count, orderedMessages.Count);
    }

    /// <summary>
    /// Deletes every chat with a non-null AgentId, together with its messages, in one SaveChanges.
    /// Afterwards agentic stats are recomputed for each chat that still shows an
    /// AgenticMessageCount above 0; if that refresh fails, it is only logged. Returns the numbers
    /// of chats and messages removed, or (0, 0) with no changes when there are none.
    /// </summary>
    public (int chats, int messages) DeleteExistingSubagentChats()
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<Data.NHibernate.CodeDbContext>();
        var subChats = context.ChatsNoCache.Where(c => c.AgentId != null).ToList();

        if (subChats.Count == 0)
        {
            return (0, 0);
        }

        var chatIds = subChats.Select(c => c.Id).ToList();
        // Messages are loaded and removed explicitly, before their chats, in the same save.
        var messages = context.ChatMessagesNoCache
            .Where(m => chatIds.Contains(m.ChatId))
            .ToList();

        var messageCount = messages.Count;

        foreach (var message in messages)
        {
            context.Remove(message);
        }

        foreach (var subChat in subChats)
        {
            context.Remove(subChat);
        }

        context.SaveChanges();

        try
        {
            var chatService = GetChatService();
            // Parents are found by their stored AgenticMessageCount, so only chats with recorded
            // agentic activity are refreshed.
            var parentChats = context.ChatsNoCache.Where(c => c.AgenticMessageCount > 0).ToList();
            foreach (var parent in parentChats)
            {
                chatService.UpdateAgenticStats(parent.Id);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to reset agentic stats after subagent deletion");
        }

        _logger.LogInformation("Deleted {ChatCount} subagent chats with {MessageCount} messages",
            subChats.Count, messageCount);

        return (subChats.Count, messageCount);
    }

    /// <summary>
    /// Prices one message's token counts through PricingService, passing null as the last argument.
    /// The result supplies both the total cost and its four components.
    /// </summary>
    private CostBreakdown CalculateCostBreakdownFromTokens(int inputTokens, int outputTokens, int cacheWriteTokens, int cacheReadTokens)
    {
        return _pricingService.CalculateCostBreakdown(inputTokens, outputTokens, cacheWriteTokens, cacheReadTokens, null);
    }

    /// <summary>
    /// Resolves ChatService from a newly created scope each time it is called.
    /// </summary>
    private ChatService GetChatService()
    {
        var scope = _scopeFactory.CreateScope();
        return scope.ServiceProvider.GetRequiredService<ChatService>();
    }

    #endregion
}
