namespace Code.Services.Proxy.Models;

/// <summary>
/// What a converter that sends the request itself reports back for the request log.
/// </summary>
public class ProxyResult
{
    /// <summary>
    /// If the counts stay at zero, ProxyServer skips the stats broadcast.
    /// </summary>
    public string ConversionLog { get; set; } = string.Empty;
    public int PromptTokens { get; set; }
    public int CompletionTokens { get; set; }
    public int TotalTokens { get; set; }
}
