using System.Text.Json;
using Code.Services.Proxy.Models;

namespace Code.Services.Proxy.Converters;

/// <summary>
/// Protocol converter for Anthropic's Messages API, the format Claude Code speaks: requests and answers
/// pass through unchanged; usage is read from the answer or from the stream's message_start/message_delta events.
/// </summary>
public class AnthropicProtocolConverter : IProtocolConverter
{
    private static readonly HashSet<string> HeadersToForward = new(StringComparer.OrdinalIgnoreCase)
    {
        "authorization",
        "x-api-key",
        "content-type",
        "anthropic-version",
        "anthropic-beta",
        "anthropic-dangerous-direct-browser-access"
    };

    /// <summary>
    /// Running usage for one stream, updated by both message_start and message_delta and returned
    /// as the same object each time. An instance must therefore serve a single stream at a time.
    /// </summary>
    private readonly TokenUsage _streamUsage = new();

    public ProviderType ProviderType => ProviderType.Anthropic;

    public (string Body, string Info) ConvertRequest(string requestBody, string model) => (requestBody, "Anthropic passthrough");

    public (string? Chunk, TokenUsage? Usage) ProcessStreamChunk(string chunk, string model)
    {
        // Only SSE data lines carry JSON; everything else passes through untouched. Malformed JSON
        // is ignored and the chunk is still forwarded.
        if (string.IsNullOrEmpty(chunk) || !chunk.StartsWith("data: "))
            return (chunk, null);

        try
        {
            using var doc = JsonDocument.Parse(chunk["data: ".Length..]);
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
            JsonElement usage;
            if (type == "message_start" && root.TryGetProperty("message", out var message) &&
                message.TryGetProperty("usage", out usage))
            {
                ReadUsage(usage, _streamUsage);
                return (chunk, _streamUsage);
            }

            if (type == "message_delta" && root.TryGetProperty("usage", out usage))
            {
                ReadUsage(usage, _streamUsage);
                return (chunk, _streamUsage);
            }
        }
        catch (JsonException)
        {
        }

        return (chunk, null);
    }

    public TokenUsage? ExtractUsage(string responseBody)
    {
        if (string.IsNullOrEmpty(responseBody))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            // A non-object root or a body without usage yields null.
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("usage", out var usage))
            {
                var result = new TokenUsage();
                ReadUsage(usage, result);
                return result;
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    /// <summary>
    /// Example: base "x/" with path "/v1/messages" gives "x/v1/messages".
    /// </summary>
    public string BuildUpstreamUrl(string baseUrl, string requestPath) => baseUrl.TrimEnd('/') + requestPath;

    public HashSet<string> GetHeadersToForward() => HeadersToForward;

    /// <summary>Counts present in the usage object replace the earlier ones (message_delta carries running totals).</summary>
    private static void ReadUsage(JsonElement usage, TokenUsage result)
    {
        if (usage.TryGetProperty("input_tokens", out var input) && input.ValueKind == JsonValueKind.Number)
            result.PromptTokens = input.GetInt32();
        if (usage.TryGetProperty("output_tokens", out var output) && output.ValueKind == JsonValueKind.Number)
            result.CompletionTokens = output.GetInt32();
        if (usage.TryGetProperty("cache_read_input_tokens", out var read) && read.ValueKind == JsonValueKind.Number)
            result.CacheReadTokens = read.GetInt32();
        if (usage.TryGetProperty("cache_creation_input_tokens", out var write) && write.ValueKind == JsonValueKind.Number)
            result.CacheWriteTokens = write.GetInt32();
        // The total excludes cache tokens: 10 input, 5 output and 100 cache-read tokens give 15.
        result.TotalTokens = result.PromptTokens + result.CompletionTokens;
    }
}
