using System.Text.Encodings.Web;
using System.Web;
using Code.Data;
using Code.DTOs;

namespace Code.Helpers;

/// <summary>
/// Helper class for Svelte-specific message mapping and formatting
/// </summary>
public static class SvelteHelpers
{
    /// <summary>
    /// Maps server message types to Svelte message types
    /// </summary>
    public static string MapMessageTypeToRole(string messageType)
    {
        // Lower-casing makes matching case-insensitive. A null or unrecognised type maps to
        // "system".
        return messageType?.ToLower() switch
        {
            "userinput" or "user" => "user",
            "assistant" or "output" or "result" => "assistant",
            "tool" or "tooluse" => "assistant", // Treat tool use as assistant messages
            "toolresult" or "toolResult" => "user", // Tool results come from user side
            "usageinfo" or "usage" => "system",
            "session" or "sessioninfo" => "system",
            "error" => "system", // Errors are system messages
            "permission" or "permissionrequest" => "system",
            _ => "system" // Default to system for unknown types
        };
    }

    /// <summary>
    /// Maps server message types to client SignalR message types
    /// </summary>
    public static string MapMessageTypeToClient(string messageType)
    {
        // Only these three types are renamed. Every other value, null included, is returned
        // unchanged with its original casing.
        return messageType?.ToLower() switch
        {
            "userinput" => "user-input",
            "error" => "error-message", 
            "permissionrequest" => "permission-request",
            _ => messageType // Pass through most message types as-is
        };
    }

    /// <summary>
    /// Formats tool use content for display
    /// </summary>
    public static string FormatToolUseContent(ToolUseContent? content)
    {
        if (content == null) return "";
        
        // These tools show their file_path. Without that key they fall through to the bare tool
        // name, as does any unlisted tool.
        return content.Name switch
        {
            "Write" when content.Input?.TryGetValue("file_path", out var path) == true => $"Write {path}",
            "Edit" when content.Input?.TryGetValue("file_path", out var path) == true => $"Edit {path}",
            "MultiEdit" when content.Input?.TryGetValue("file_path", out var path) == true => $"MultiEdit {path}",
            "Read" when content.Input?.TryGetValue("file_path", out var path) == true => $"Read {path}",
            "TodoWrite" => "Todo",
            _ => content.Name
        };
    }

    /// <summary>
    /// Formats usage info content for display
    /// </summary>
    public static string FormatUsageInfoContent(UsageInfoContent? content)
    {
        if (content == null) return "";
        
        // For example, 120 input and 45 output tokens give "Tokens: 120 input, 45 output".
        return $"Tokens: {content.InputTokens} input, {content.OutputTokens} output";
    }

    /// <summary>
    /// Formats session info content for display
    /// </summary>
    public static string FormatSessionInfoContent(SessionInfoContent? content)
    {
        if (content == null) return "";
        
        // Tools are joined with ", ", for example "Session: abc - Tools: Read, Write".
        return $"Session: {content.SessionId} - Tools: {string.Join(", ", content.Tools)}";
    }

    /// <summary>
    /// Formats permission request content for display
    /// </summary>
    public static string FormatPermissionRequestContent(PermissionRequestContent? content)
    {
        if (content == null) return "";
        
        // For example, "Permission Request: Bash - Allow running tests?".
        return $"Permission Request: {content.Tool} - {content.Prompt}";
    }

    /// <summary>
    /// Helper method to format content based on message content type
    /// </summary>
    public static string FormatMessageContent(object? content)
    {
        // Assistant text falls back to Thinking when Content is blank. Null content yields null,
        // and unknown types use their ToString text.
        return content switch
        {
            UserInputMessageContent userInput => userInput.Text,
            AssistantMessageContent assistant => !string.IsNullOrWhiteSpace(assistant.Content) ? assistant.Content : assistant.Thinking,
            ToolUseContent toolUse => FormatToolUseContent(toolUse),
            ToolResultContent toolResult => toolResult.Content,
            ErrorContent error => error.Message,
            UsageInfoContent usageInfo => FormatUsageInfoContent(usageInfo),
            SessionInfoContent sessionInfo => FormatSessionInfoContent(sessionInfo),
            PermissionRequestContent permissionRequest => FormatPermissionRequestContent(permissionRequest),
            _ => content?.ToString()
        };
    }
}
