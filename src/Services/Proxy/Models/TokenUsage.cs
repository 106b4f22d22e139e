namespace Code.Services.Proxy.Models;

/// <summary>
/// Token counts of one upstream response.
/// </summary>
public class TokenUsage
{
    /// <summary>
    /// The OpenAI converter fills CacheReadTokens from cached_tokens and never sets
    /// CacheWriteTokens.
    /// </summary>
    public int PromptTokens { get; set; }
    public int CompletionTokens { get; set; }
    public int TotalTokens { get; set; }
    public int CacheReadTokens { get; set; }
    public int CacheWriteTokens { get; set; }
}
