/*
 * Decides which chat messages the UI should skip, and detects CJK ideographs in text.
 * ShouldNotRenderMessage first reads the messageFiltering setting and, when it is off, renders
 * everything. Otherwise it hides null or untyped messages, blank assistant messages, and tool-use
 * messages that ShouldHideToolUse rejects. It then keeps only types in a fixed allow-list.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using Code.Data;
using Code.Services;
using Microsoft.Extensions.Logging;

namespace Code.Helpers;

public static class MessageHelpers
{
    // Compiled regex patterns are cached globally for performance across all threads
    private static readonly Regex ChineseCharacterRegex = new Regex(@"[\u4e00-\u9fff]", RegexOptions.Compiled);
    
    /// <summary>
    /// Allow-list of renderable types. The lookup at the end uses a lowercased type, and
    /// OrdinalIgnoreCase lets entries such as "toolResult" still match "toolresult".
    /// </summary>
    private static readonly HashSet<string> RenderedMessageTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "userInput", "output", "result", "assistant", "claude", "tool", "error", 
        "toolUse", "toolResult", "thinking", "permissionRequest"
    };
    public static bool ShouldNotRenderMessage(Code.Data.ChatMessage message, Code.Services.SettingsService? settingsService = null)
    {
        // Check if message filtering is enabled
        var settings = settingsService?.GetAllSettings();
        // With no settings service this yields true, so filtering is on by default.
        var filteringEnabled = settingsService?.GetBoolSetting("messageFiltering", settings, true) ?? true;
        
        if (!filteringEnabled)
        {
            // This runs before the null check, so with filtering off even a null message reports
            // false, meaning render.
            return false;
        }
        
        if (message == null || message.MessageType == null)
        {
            return true;
        }
        
        var messageType = message.MessageType.ToLower();
        
        // Don't render any empty messages
        if (message.Content is AssistantMessageContent assistantContentForFilter && string.IsNullOrWhiteSpace(assistantContentForFilter.Content) && string.IsNullOrWhiteSpace(assistantContentForFilter.Thinking))
        {
            // Applies to any message type: an assistant message is hidden only when both Content
            // and Thinking are blank.
            return true;
        }
        
        // Hide tool_use if it's TodoWrite or has empty input
        if ((messageType == "tooluse" || messageType == "tool") && message.Content is ToolUseContent toolUseContent)
        {
            // Only reached when the type is tool or tooluse and the content really is
            // ToolUseContent; other content under those types falls through to the allow-list.
            if (ShouldHideToolUse(toolUseContent))
            {
                return true;
            }
        }
        
        // Unlisted types such as "usageinfo" are hidden, while "tooluse" and "toolresult" match
        // through the case-insensitive set.
        return !RenderedMessageTypes.Contains(messageType);
    }

    /// <summary>
    /// Returns true to hide. A null tool or a missing name is always hidden.
    /// </summary>
    private static bool ShouldHideToolUse(ToolUseContent? toolUse)
    {
        if (toolUse == null || string.IsNullOrEmpty(toolUse.Name))
        {
            return true;
        }

        // Hide TodoWrite tools if input.todos is not set or is empty
        if (toolUse.Name == "TodoWrite")
        {
            if (toolUse.Input?.TryGetValue("todos", out var todos) == true)
            {
                if (todos is List<object> todosList)
                {
                    return todosList.Count == 0;
                }
                if (todos is JsonElement jsonElement)
                {
                    if (jsonElement.ValueKind == JsonValueKind.Array)
                    {
                        return jsonElement.GetArrayLength() == 0;
                    }
                }
                return string.IsNullOrEmpty(todos.ToString()?.Trim());
            }
            return true;
        }

        // Hide any tool with empty input
        if (toolUse.Input == null || toolUse.Input.Count == 0)
        {
            return true;
        }

        // The tool is shown once any input value is non-null with non-blank text. For example,
        // {"path": "a.txt"} is shown, while {"path": "  "} is hidden.
        foreach (var value in toolUse.Input.Values)
        {
            if (value != null && !string.IsNullOrEmpty(value.ToString()?.Trim()))
            {
                return false;
            }
        }

        return true;
    }

    public static bool ContainsChineseCharacters(string? text)
    {
        // Null, empty or whitespace-only text returns false without running the regex. Otherwise a
        // match means at least one character in U+4E00–U+9FFF.
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Use cached compiled regex for Chinese characters
        return ChineseCharacterRegex.IsMatch(text);
    }
}
