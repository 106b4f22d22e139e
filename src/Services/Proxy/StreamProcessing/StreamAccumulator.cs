using System.Text;
using Code.Services.Proxy.Models;

namespace Code.Services.Proxy.StreamProcessing;

/// <summary>
/// Gathers the deltas of a streamed chat completion into the assistant message they make up.
/// </summary>
public class StreamAccumulator
{
    /// <summary>
    /// Keyed by the delta's index, so ToMessage lists tool calls in index order even if indexes
    /// first appear out of order.
    /// </summary>
    private readonly SortedDictionary<int, ToolCall> _toolCalls = new();

    public StringBuilder Content { get; } = new();
    public StringBuilder Reasoning { get; } = new();

    /// <summary>Set once the message's reasoning has been cached.</summary>
    public bool Stored { get; set; }

    public void AddToolCallDelta(int index, string? id, string? name, string? arguments)
    {
        if (!_toolCalls.TryGetValue(index, out var call))
        {
            call = new ToolCall { Type = "function", Function = new FunctionCall() };
            _toolCalls[index] = call;
        }

        // A null or empty id or name never overwrites one already set. Argument fragments are
        // appended: "{\"a\"" then ":1}" gives {"a":1}.
        if (!string.IsNullOrEmpty(id)) call.Id = id;
        if (!string.IsNullOrEmpty(name)) call.Function!.Name = name;
        if (!string.IsNullOrEmpty(arguments)) call.Function!.Arguments += arguments;
    }

    /// <summary>
    /// ToolCalls is null, not an empty list, when no call arrived. Content and ReasoningContent are
    /// never null.
    /// </summary>
    public ChatMessage ToMessage() => new()
    {
        Role = "assistant",
        Content = Content.ToString(),
        ToolCalls = _toolCalls.Count > 0 ? _toolCalls.Values.ToList() : null,
        ReasoningContent = Reasoning.ToString()
    };
}
