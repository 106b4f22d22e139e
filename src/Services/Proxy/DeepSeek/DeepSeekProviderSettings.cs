using System.Text.Json;

namespace Code.Services.Proxy.DeepSeek;

/// <summary>
/// Settings of a DeepSeek endpoint (ProxyEndpoint.Settings, JSON).
/// </summary>
public class DeepSeekProviderSettings
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// What to do with an assistant message whose reasoning_content is needed but not cached:
    /// "placeholder" (insert a placeholder), "reject" (answer 409) or anything else (send it without).
    /// </summary>
    public string MissingReasoningStrategy { get; set; } = "placeholder";

    /// <summary>
    /// Null, blank or malformed JSON, or a literal null, all give the defaults. Names match
    /// case-insensitively, so "missingReasoningStrategy" also binds.
    /// </summary>
    public static DeepSeekProviderSettings FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new DeepSeekProviderSettings();

        try
        {
            return JsonSerializer.Deserialize<DeepSeekProviderSettings>(json, Options) ?? new DeepSeekProviderSettings();
        }
        catch (JsonException)
        {
            return new DeepSeekProviderSettings();
        }
    }
}
