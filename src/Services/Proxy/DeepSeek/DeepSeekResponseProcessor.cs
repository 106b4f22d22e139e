using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Code.Services.Proxy.Models;
using Code.Services.Proxy.Reasoning;
using Code.Services.Proxy.StreamProcessing;

namespace Code.Services.Proxy.DeepSeek;

/// <summary>
/// Handles DeepSeek's chat completion answers: gives them back under the client's model name and caches
/// the reasoning_content of the assistant message, keyed by the conversation before it.
/// </summary>
public class DeepSeekResponseProcessor
{
    private readonly ReasoningCache _cache;

    public DeepSeekResponseProcessor(ReasoningCache cache)
    {
        _cache = cache;
    }

    /// <summary>One "data:" payload of a stream: gathered into the accumulator, returned with the client's model.</summary>
    public byte[] ProcessStreamChunk(byte[] payload, string originalModel, StreamAccumulator accumulator, string scope)
    {
        // The payload is one event's JSON without the "data:" prefix. Invalid JSON throws to the
        // caller, unlike in ProcessResponse.
        var node = JsonNode.Parse(payload) as JsonObject;
        if (node == null)
            return payload;

        SetModel(node, originalModel);

        // Only the first choice is accumulated.
        if (node["choices"] is JsonArray { Count: > 0 } choices && choices[0] is JsonObject choice)
        {
            if (choice["delta"] is JsonObject delta)
            {
                if (delta["reasoning_content"]?.GetValueKind() == JsonValueKind.String)
                    accumulator.Reasoning.Append(delta["reasoning_content"]!.GetValue<string>());
                if (delta["content"]?.GetValueKind() == JsonValueKind.String)
                    accumulator.Content.Append(delta["content"]!.GetValue<string>());
                if (delta["tool_calls"] is JsonArray toolCalls)
                {
                    foreach (var call in toolCalls.OfType<JsonObject>())
                    {
                        // Fragments are merged by index, and a delta without an index counts as
                        // index 0.
                        accumulator.AddToolCallDelta(
                            call["index"]?.GetValue<int>() ?? 0,
                            call["id"]?.GetValue<string>(),
                            call["function"]?["name"]?.GetValue<string>(),
                            call["function"]?["arguments"]?.GetValue<string>());
                    }
                }
            }

            // A JSON null finish_reason parses to a null node, so only an actual reason ends the
            // stream and stores the reasoning.
            if (choice["finish_reason"] is JsonValue)
                OnStreamEnd(accumulator, scope);
        }

        return Encoding.UTF8.GetBytes(node.ToJsonString());
    }

    /// <summary>Caches the streamed message's reasoning (once).</summary>
    public void OnStreamEnd(StreamAccumulator accumulator, string scope)
    {
        // Stored makes this run once even if it is called again after a finish_reason chunk. Empty
        // reasoning stores nothing and leaves Stored false.
        if (accumulator.Stored || accumulator.Reasoning.Length == 0)
            return;

        _cache.StoreForMessage(accumulator.ToMessage(), scope, accumulator.Reasoning.ToString());
        accumulator.Stored = true;
    }

    /// <summary>A whole (non-streamed) answer: its reasoning is cached after the request's messages.</summary>
    public byte[] ProcessResponse(byte[] body, string originalModel, List<ChatMessage>? requestMessages, string? cacheNamespace)
    {
        JsonObject? node;
        try
        {
            node = JsonNode.Parse(body) as JsonObject;
        }
        catch (JsonException)
        {
            return body;
        }

        if (node == null)
            return body;

        SetModel(node, originalModel);

        // Without the request's messages no scope can be built, so nothing is cached.
        if (requestMessages != null &&
            node["choices"] is JsonArray { Count: > 0 } choices &&
            choices[0]?["message"] is JsonObject messageNode)
        {
            var message = messageNode.Deserialize<ChatMessage>();
            if (message != null && message.HasReasoningContent())
            {
                // The key is the conversation that led up to this answer.
                var scope = ReasoningCacheKeys.ConversationScope(requestMessages, cacheNamespace);
                _cache.StoreForMessage(message, scope, message.ReasoningContent!);
            }
        }

        return Encoding.UTF8.GetBytes(node.ToJsonString());
    }

    private static void SetModel(JsonObject node, string originalModel)
    {
        // Only an existing model field is rewritten. An empty originalModel leaves the upstream
        // name.
        if (!string.IsNullOrEmpty(originalModel) && node.ContainsKey("model"))
            node["model"] = originalModel;
    }
}
