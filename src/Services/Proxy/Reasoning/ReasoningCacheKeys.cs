using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Code.Services.Proxy.Models;

namespace Code.Services.Proxy.Reasoning;

/// <summary>
/// Keys of the reasoning cache. A conversation scope hashes the messages before an assistant message
/// (roles, text, tool call ids; never the reasoning itself, which a client drops), so that the same history
/// gives the same scope on the next turn; a message key adds the assistant message itself.
/// </summary>
public static class ReasoningCacheKeys
{
    public static string ConversationScope(IReadOnlyList<ChatMessage> priorMessages, string? cacheNamespace)
    {
        // A null namespace counts the same as an empty one. The namespace comes first, so equal
        // histories under different namespaces get different scopes.
        var text = new StringBuilder(cacheNamespace ?? string.Empty);
        foreach (var message in priorMessages)
        {
            text.Append('\n').Append(Signature(message));
        }

        // Order counts: the same messages in another order give another scope.
        return Hash(text.ToString());
    }

    public static string MessageKey(ChatMessage message, string scope) => Hash(scope + "\n" + Signature(message));

    /// <summary>Role, tool call ids (or the text when there are none) and the answered tool call id.</summary>
    private static string Signature(ChatMessage message)
    {
        // Messages with tool calls are keyed by the call ids, or the function name where an id is
        // null, and their text is ignored. Text is trimmed, so surrounding whitespace does not
        // change a key.
        var calls = message.ToolCalls is { Count: > 0 }
            ? string.Join(",", message.ToolCalls.Select(c => c.Id ?? c.Function?.Name ?? ""))
            : ContentText(message.Content).Trim();
        return $"{message.Role}|{message.ToolCallId}|{calls}";
    }

    private static string ContentText(object? content) => content switch
    {
        null => string.Empty,
        string s => s,
        JsonElement { ValueKind: JsonValueKind.String } e => e.GetString() ?? string.Empty,
        JsonElement e => e.GetRawText(),
        _ => content.ToString() ?? string.Empty
    };

    /// <summary>
    /// Upper-case hex of SHA-256, always 64 characters.
    /// </summary>
    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
