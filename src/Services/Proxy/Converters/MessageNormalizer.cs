using System.Text.Json;
using Code.Services.Proxy.Models;
using Code.Services.Proxy.Reasoning;

namespace Code.Services.Proxy.Converters;

/// <summary>
/// Normalizes chat messages across providers: content normalization, tool field filtering,
/// reasoning_content repair.
/// </summary>
public class MessageNormalizer
{
    private readonly Reasoning.ReasoningCache _cache;

    public MessageNormalizer(Reasoning.ReasoningCache cache)
    {
        _cache = cache;
    }

    /// <summary>
    /// Normalize a single message in a conversation history.
    /// </summary>
    public (ChatMessage message, bool repaired, bool placeholderInserted, bool missingReasoningFlagged) NormalizeMessage(
        ChatMessage message, List<ChatMessage> priorMessages, string? cacheNamespace,
        bool repairReasoning, string missingStrategy)
    {
        var repaired = false;
        var placeholderInserted = false;
        var missingReasoningFlagged = false;

        // Runs first, so thinking blocks are gone before anything else reads Content. Null content
        // becomes "".
        NormalizeContent(message);

        // Protocol-specific: convert legacy roles
        if (message.Role == "function")
        {
            // Converted before FilterFields, so the message gets tool-role filtering.
            // NeedsReasoning for a following assistant message also sees it as a tool result.
            message.Role = "tool";
        }

        // Ensure type and function fields on tool calls
        if (message.ToolCalls != null)
        {
            foreach (var tc in message.ToolCalls)
            {
                if (string.IsNullOrEmpty(tc.Type)) tc.Type = "function";
                // After this loop no tool call has a null Function or an empty Type.
                tc.Function ??= new FunctionCall();
            }
        }

        // Reasoning_content repair for assistant messages that need it
        if (repairReasoning && message.Role == "assistant" && NeedsReasoning(message, priorMessages))
        {
            // Existing reasoning is kept as is. The cache and placeholder apply only when it is
            // missing.
            if (!message.HasReasoningContent())
            {
                // The lookup is scoped by the prior messages and the namespace, not by the message
                // alone.
                var scope = ReasoningCacheKeys.ConversationScope(priorMessages, cacheNamespace);
                var cached = _cache.LookupForMessage(message, scope);

                if (cached != null)
                {
                    message.ReasoningContent = cached;
                    repaired = true;
                }
                else if (missingStrategy == "placeholder")
                {
                    message.ReasoningContent = "This is a placeholder for cached reasoning content.";
                    placeholderInserted = true;
                }
                else
                {
                    // Any strategy other than exactly "placeholder" (case-sensitive) leaves
                    // reasoning missing and only flags it.
                    missingReasoningFlagged = true;
                }
            }
        }

        // Filter message fields to only include allowed fields per role
        FilterFields(message);

        // The message is modified in place, and the same instance is returned.
        return (message, repaired, placeholderInserted, missingReasoningFlagged);
    }

    /// <summary>
    /// Normalize all messages in a conversation history (for non-streaming requests).
    /// </summary>
    public (List<ChatMessage> messages, int repairedCount, int placeholderCount, int missingCount) NormalizeMessages(
        List<ChatMessage> messages, string? cacheNamespace,
        bool repairReasoning, string missingStrategy)
    {
        var normalized = new List<ChatMessage>();
        int repairedCount = 0, placeholderCount = 0, missingCount = 0;

        for (int i = 0; i < messages.Count; i++)
        {
            // GetRange copies references, and earlier entries were already normalized in place.
            // The prior list therefore shows converted roles, e.g. "function" already turned into
            // "tool".
            var prior = messages.GetRange(0, i);
            var (msg, repaired, placeholder, missing) = NormalizeMessage(
                messages[i], prior, cacheNamespace, repairReasoning, missingStrategy);

            if (repaired) repairedCount++;
            if (placeholder) placeholderCount++;
            if (missing) missingCount++;

            normalized.Add(msg);
        }

        return (normalized, repairedCount, placeholderCount, missingCount);
    }

    /// <summary>
    /// Non-greedy and Singleline: blocks may span lines, and separate blocks are removed one at a
    /// time. "&lt;think&gt;a&lt;/think&gt;keep&lt;think&gt;b&lt;/think&gt;" becomes "keep".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ThinkingBlockRegex =
        new(@"<think\s*>.*?</think\s*>",
            System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// A separate pattern is needed because "&lt;think\s*&gt;" cannot match "&lt;thinking&gt;".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ThinkingTagRegex =
        new(@"<thinking\s*>.*?</thinking\s*>",
            System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.Compiled);

    private static void NormalizeContent(ChatMessage message)
    {
        if (message.Content == null)
        {
            message.Content = "";
            return;
        }

        if (message.Content is string s)
        {
            // Strip thinking blocks from content
            message.Content = ThinkingBlockRegex.Replace(s, "");
            // Content was just assigned a string, so the cast never yields null here.
            message.Content = ThinkingTagRegex.Replace((message.Content as string) ?? "", "");
            message.Content = (message.Content as string)?.Trim() ?? "";
            return;
        }

        if (message.Content is JsonElement el)
        {
            // A JsonElement of any other kind, such as an object or number, is left unchanged.
            if (el.ValueKind == JsonValueKind.Array)
            {
                // Extract text from content blocks
                var parts = new List<string>();
                foreach (var block in el.EnumerateArray())
                {
                    // Only blocks of type "text" are kept. All other block types are dropped, and
                    // Content becomes a plain string.
                    if (block.TryGetProperty("type", out var bt) && bt.GetString() == "text")
                    {
                        if (block.TryGetProperty("text", out var text))
                        {
                            var t = text.GetString();
                            // Strip thinking blocks per-block as well
                            t = ThinkingBlockRegex.Replace(t ?? "", "");
                            t = ThinkingTagRegex.Replace(t, "");
                            // Blocks that are empty or whitespace after stripping are dropped.
                            // Kept blocks are not trimmed. Blocks "A", "<think>x</think>", "B"
                            // join to "A\nB".
                            if (!string.IsNullOrWhiteSpace(t))
                                parts.Add(t);
                        }
                    }
                }
                message.Content = parts.Count > 0 ? string.Join("\n", parts) : "";
            }
            else if (el.ValueKind == JsonValueKind.String)
            {
                var content = el.GetString() ?? "";
                content = ThinkingBlockRegex.Replace(content, "");
                content = ThinkingTagRegex.Replace(content, "");
                message.Content = content.Trim();
            }
        }
    }

    /// <summary>
    /// Check if an assistant message likely needs reasoning content.
    /// This is conservative: only messages with tool calls or following a tool result need reasoning.
    /// </summary>
    private static bool NeedsReasoning(ChatMessage message, List<ChatMessage> priorMessages)
    {
        // If the message has tool calls, it needs reasoning
        if (message.ToolCalls is { Count: > 0 })
            return true;

        // If the last prior message is a tool result, this assistant message needs reasoning
        // (it's the response to a tool-result message)
        if (priorMessages.Count > 0)
        {
            // Only the immediately preceding message counts. A tool result followed by a user
            // message does not make the next assistant message need reasoning.
            var lastPrior = priorMessages[^1];
            if (lastPrior.Role == "tool")
                return true;
        }

        return false;
    }

    /// <summary>
    /// Filter message fields per role. Strips fields that are invalid for a given role.
    /// </summary>
    private static void FilterFields(ChatMessage message)
    {
        switch (message.Role)
        {
            // Runs after the reasoning repair, so only assistant messages keep ReasoningContent,
            // including any placeholder.
            case "system":
                message.ToolCalls = null;
                message.ToolCallId = null;
                message.ReasoningContent = null;
                break;
            case "user":
                message.ToolCalls = null;
                message.ToolCallId = null;
                message.ReasoningContent = null;
                break;
            case "assistant":
                // tool_calls and reasoning_content are VALID for assistant
                message.ToolCallId = null;
                break;
            case "tool":
                // Tool messages keep ToolCallId but lose Name and ToolCalls.
                message.Name = null;
                message.ToolCalls = null;
                message.ReasoningContent = null;
                break;
            // Unknown roles pass through with all fields intact.
            default:
                break;
        }
    }
}
