namespace Code.Services.Proxy.Models;

/// <summary>
/// One request that went through the proxy, as ProxyDatabase stores it in request_logs.
/// </summary>
public class ProxyRequestLog
{
    public long Id { get; set; }
    public string RequestId { get; set; } = "";
    /// <summary>
    /// ProxyServer sets this from DateTime.UtcNow.
    /// </summary>
    public DateTime Timestamp { get; set; }
    public int? ChatId { get; set; }
    public string EnvironmentName { get; set; } = "";
    public string Model { get; set; } = "";
    public string ProviderType { get; set; } = "";
    public int PromptTokens { get; set; }
    public int CompletionTokens { get; set; }
    public int TotalTokens { get; set; }
    public int CacheReadTokens { get; set; }
    public int CacheWriteTokens { get; set; }
    public int DurationMs { get; set; }
    public bool IsStreaming { get; set; }
    public bool IsError { get; set; }
    /// <summary>
    /// After an exception this holds the status set before the 502 error reply.
    /// </summary>
    public int StatusCode { get; set; }
    public string ErrorMessage { get; set; } = "";
    public string ErrorDetails { get; set; } = "";
    public int MessagesCount { get; set; }
    /// <summary>
    /// Authorization and X-Api-Key are left out.
    /// </summary>
    public string RequestHeaders { get; set; } = "";
    /// <summary>
    /// For converted requests, this is the body as sent upstream.
    /// </summary>
    public string RequestBody { get; set; } = "";
    public string ResponseHeaders { get; set; } = "";
    public string ResponseBody { get; set; } = "";
    public string ConversionLog { get; set; } = "";
}
