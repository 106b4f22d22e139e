using System.Text.Json;
using Code.Services.Proxy.Models;

namespace Code.Services.Proxy.Converters;

/// <summary>
/// Protocol converter for OpenAI Chat Completions format.
/// OpenAI is the native pass-through format — this converter mainly handles
/// URL path mapping and usage extraction from OpenAI's stream format.
/// </summary>
public class OpenAiProtocolConverter : IProtocolConverter
{
    public ProviderType ProviderType => ProviderType.OpenAi;

    /// <summary>
    /// These names are matched case-insensitively against the client's headers, and only they reach
    /// upstream.
    /// </summary>
    private static readonly HashSet<string> HeadersToForward = new(StringComparer.OrdinalIgnoreCase)
    {
        "authorization",
        "content-type",
        "openai-organization",
        "openai-project"
    };

    /// <summary>
    /// Adds stream_options.include_usage to streaming requests that lack it, so the final chunk
    /// carries token counts. Everything else passes through unchanged.
    /// </summary>
    public (string Body, string? Info) ConvertRequest(string requestBody, string? model)
    {
        // OpenAI format is the native format — minimal conversion needed.
        // Ensure stream_options is set to get usage in stream chunks.
        if (requestBody.Contains("\"stream\":true") || requestBody.Contains("\"stream\": true"))
        {
            // JSON that can't be parsed is forwarded untouched rather than failing here.
            try
            {
                using var doc = JsonDocument.Parse(requestBody);
                var root = doc.RootElement;

                if (!root.TryGetProperty("stream_options", out _))
                {
                    // Add stream_options to get usage in the stream
                    var result = InjectStreamOptions(requestBody);
                    return (result, "Injected stream_options for usage tracking");
                }
            }
            catch
            {
                // If we can't parse, just pass through
            }
        }

        return (requestBody, "OpenAI passthrough");
    }

    public (string? Chunk, TokenUsage? Usage) ProcessStreamChunk(string chunk, string? model)
    {
        // OpenAI SSE chunks are already in the client's expected format.
        // Extract usage from streaming chunks if present.
        if (string.IsNullOrEmpty(chunk) || !chunk.StartsWith("data: ") || chunk == "data: [DONE]")
        {
            return (chunk, null);
        }

        // This is the payload after "data: ". The chunk itself is always returned unchanged.
        var json = chunk["data: ".Length..];
        TokenUsage? usage = null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Check for usage in the final chunk (stream_options was set)
            if (root.TryGetProperty("usage", out var usageEl) && usageEl.ValueKind != JsonValueKind.Null)
            {
                // A null usage, as on non-final chunks, or a usage without prompt_tokens yields no
                // usage.
                if (usageEl.TryGetProperty("prompt_tokens", out _))
                {
                    usage = ExtractOpenAiUsage(usageEl);
                }
            }
        }
        catch
        {
            // Usage extraction failure is non-critical
        }

        return (chunk, usage);
    }

    public TokenUsage? ExtractUsage(string responseBody)
    {
        if (string.IsNullOrEmpty(responseBody))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            if (doc.RootElement.TryGetProperty("usage", out var usage))
            {
                return ExtractOpenAiUsage(usage);
            }
        }
        catch
        {
            // Non-critical
        }

        return null;
    }

    public string BuildUpstreamUrl(string baseUrl, string requestPath)
    {
        // Map /v1/messages to /v1/chat/completions for OpenAI
        var path = requestPath;

        if (path.EndsWith("/v1/messages"))
        {
            path = path.Replace("/v1/messages", "/v1/chat/completions");
        }

        return baseUrl.TrimEnd('/') + path;
    }

    public HashSet<string> GetHeadersToForward() => HeadersToForward;

    private static TokenUsage ExtractOpenAiUsage(JsonElement usageElement)
    {
        var usage = new TokenUsage();

        if (usageElement.TryGetProperty("prompt_tokens", out var pt))
            usage.PromptTokens = pt.GetInt32();
        if (usageElement.TryGetProperty("completion_tokens", out var ct))
            usage.CompletionTokens = ct.GetInt32();
        // A missing total_tokens is derived: 100 prompt + 20 completion gives 120.
        if (usageElement.TryGetProperty("total_tokens", out var tt))
            usage.TotalTokens = tt.GetInt32();
        else
            usage.TotalTokens = usage.PromptTokens + usage.CompletionTokens;

        // OpenAI cache details
        if (usageElement.TryGetProperty("prompt_tokens_details", out var details))
        {
            if (details.TryGetProperty("cached_tokens", out var cached))
                usage.CacheReadTokens = cached.GetInt32();
        }

        return usage;
    }

    private static string InjectStreamOptions(string body)
    {
        // Simple string manipulation: insert after the comma following the stream flag
        // Handles both `"stream":true` and `"stream": true`
        var streamTrueIdx = body.IndexOf("\"stream\":true", StringComparison.Ordinal);
        if (streamTrueIdx < 0)
            streamTrueIdx = body.IndexOf("\"stream\": true", StringComparison.Ordinal);
        if (streamTrueIdx < 0) return body;

        // "stream":true is 13 characters. With a space after the colon, body[idx + 9] is that
        // space and the match is 14, so insertPos lands just past true.
        var insertPos = streamTrueIdx + (body[streamTrueIdx + 9] == ' ' ? 14 : 13);
        var commaIdx = body.IndexOf(',', insertPos);
        // When stream is the last property, {"stream":true} becomes
        // {"stream":true,"stream_options":{"include_usage":true}}.
        if (commaIdx < 0) return body.Insert(insertPos, ",\"stream_options\":{\"include_usage\":true}");

        // Otherwise the option goes after the next comma: {"stream":true,"model":"m"} gets
        // \n"stream_options":{...}, inserted right after that comma.
        return body.Insert(commaIdx + 1, "\n\"stream_options\":{\"include_usage\":true},");
    }
}
