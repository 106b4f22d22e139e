namespace Code.Data;

/// <summary>
/// The upstream LLM server that a proxied request goes to, resolved from a chat's environment.
/// </summary>
public class ProxyEndpoint
{
    /// <summary>
    /// Name and BaseUrl start empty rather than null. ProviderType and AuthType default to
    /// "anthropic" and "Bearer" when nothing is set.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Base address of the provider, without a trailing slash.</summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>"anthropic", "openai", "deepseek" or "anthropicdeepseek".</summary>
    public string ProviderType { get; set; } = "anthropic";

    /// <summary>Path of the chat endpoint below <see cref="BaseUrl"/>; empty for the provider's default.</summary>
    public string? ChatEndpoint { get; set; }

    /// <summary>Key sent upstream; empty to pass on the client's own key.</summary>
    public string? ApiKey { get; set; }

    /// <summary>Scheme of the Authorization header ("Bearer").</summary>
    public string AuthType { get; set; } = "Bearer";

    /// <summary>Provider settings as JSON (see DeepSeekProviderSettings).</summary>
    public string? Settings { get; set; }
}
