using Code.Services.Proxy.Models;
using GitignoreParserNet;

namespace Code.Services.Proxy.Converters;

/// <summary>
/// Converts request/response payloads between Anthropic and OpenAI API formats.
/// Implementations handle DeepSeek-specific nuances (reasoning_content, etc).
/// </summary>
public interface IProtocolConverter
{
    /// <summary>
    /// Which upstream protocol this converter speaks. The Info that ConvertRequest returns is
    /// stored in the request log's ConversionLog. Body is what is sent upstream.
    /// </summary>
    ProviderType ProviderType { get; }

    /// <summary>
    /// Convert Anthropic-format request body to provider-native format (OpenAI for DeepSeek).
    /// </summary>
    (string Body, string Info) ConvertRequest(string requestBody, string model);

    /// <summary>
    /// Process a chunk of streaming SSE response, converting to Anthropic format.
    /// Returns converted chunk and any accumulated usage data.
    /// </summary>
    (string? Chunk, TokenUsage? Usage) ProcessStreamChunk(string chunk, string model);

    /// <summary>
    /// Extract token usage from a non-streaming response.
    /// </summary>
    TokenUsage? ExtractUsage(string responseBody);

    /// <summary>
    /// Build the upstream URL for the converted request.
    /// </summary>
    string BuildUpstreamUrl(string baseUrl, string requestPath);

    /// <summary>
    /// Headers that should be forwarded to upstream.
    /// </summary>
    HashSet<string> GetHeadersToForward();
}
