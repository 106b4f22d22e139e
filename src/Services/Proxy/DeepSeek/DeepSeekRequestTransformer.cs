using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Code.Data;
using Code.Services.Proxy.Converters;
using Code.Services.Proxy.Models;
using ChatMessage = Code.Services.Proxy.Models.ChatMessage;

namespace Code.Services.Proxy.DeepSeek;

/// <summary>
/// An OpenAI-format request made ready for DeepSeek.
/// </summary>
public class DeepSeekPreparedRequest
{
    public string PayloadJson { get; set; } = string.Empty;

    /// <summary>The model the client asked for; answers are given back under this name.</summary>
    public string OriginalModel { get; set; } = string.Empty;

    /// <summary>The request's messages after normalization (null when the request has none).</summary>
    public List<ChatMessage>? NormalizedMessages { get; set; }

    /// <summary>Keeps the reasoning cache of different credentials apart.</summary>
    public string CacheNamespace { get; set; } = string.Empty;

    public int PatchedReasoningMessages { get; set; }
    public int MissingReasoningMessages { get; set; }
}

/// <summary>
/// Prepares an OpenAI chat completion request for DeepSeek: sets the upstream model, normalizes the messages
/// (putting cached reasoning_content back on assistant messages that need it) and asks for usage in streams.
/// </summary>
public class DeepSeekRequestTransformer
{
    private readonly MessageNormalizer _normalizer;

    public DeepSeekRequestTransformer(MessageNormalizer normalizer)
    {
        _normalizer = normalizer;
    }

    public DeepSeekPreparedRequest PrepareRequest(string requestBody, ProxyEndpoint endpoint, string authorization, string upstreamModel)
    {
        // A body that is not a JSON object throws JsonException, and invalid JSON throws from
        // Parse.
        var root = JsonNode.Parse(requestBody) as JsonObject
                   ?? throw new JsonException("The request body is not a JSON object");
        var settings = DeepSeekProviderSettings.FromJson(endpoint.Settings);
        // OriginalModel is read before model is overwritten, so answers can be renamed back; a
        // non-string model makes GetValue throw. CacheNamespace is the 64-character hex SHA-256 of
        // the authorization, so the raw credential is not the key. A null authorization hashes
        // like an empty one.
        var prepared = new DeepSeekPreparedRequest
        {
            OriginalModel = root["model"]?.GetValue<string>() ?? string.Empty,
            CacheNamespace = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(authorization ?? string.Empty)))
        };

        // An empty upstreamModel keeps the client's model.
        if (!string.IsNullOrEmpty(upstreamModel))
            root["model"] = upstreamModel;

        if (root["messages"] is JsonArray messagesNode)
        {
            var messages = JsonSerializer.Deserialize<List<ChatMessage>>(messagesNode.ToJsonString()) ?? new List<ChatMessage>();
            var (normalized, repaired, placeholders, missing) = _normalizer.NormalizeMessages(
                messages, prepared.CacheNamespace, true, settings.MissingReasoningStrategy);
            prepared.NormalizedMessages = normalized;
            // Repaired and placeholder messages both count as patched.
            prepared.PatchedReasoningMessages = repaired + placeholders;
            prepared.MissingReasoningMessages = missing;
            root["messages"] = JsonSerializer.SerializeToNode(normalized);
        }

        // Only a literal true stream gets stream_options. An existing value is kept unless it is
        // JSON null.
        if (root["stream"]?.GetValueKind() == JsonValueKind.True && root["stream_options"] == null)
            root["stream_options"] = new JsonObject { ["include_usage"] = true };

        prepared.PayloadJson = root.ToJsonString();
        return prepared;
    }
}
