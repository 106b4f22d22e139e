namespace Code.Services.Proxy.Models;

/// <summary>
/// Requests of one chat through the proxy, summed (ProxyDatabase.GetDistinctChats).
/// </summary>
public class ProxyChatSummary
{
    /// <summary>
    /// FirstRequest and LastRequest bound the chat's requests in time. The Total fields add up each
    /// request's counts.
    /// </summary>
    public int ChatId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public int RequestCount { get; set; }
    public DateTime FirstRequest { get; set; }
    public DateTime LastRequest { get; set; }
    public string Model { get; set; } = string.Empty;
    public int TotalPromptTokens { get; set; }
    public int TotalCompletionTokens { get; set; }
    public int TotalCacheReadTokens { get; set; }
    public int TotalCacheWriteTokens { get; set; }
    public bool HasErrors { get; set; }
}
