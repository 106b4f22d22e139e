/*
 * Lists the four provider kinds that protocol converters report through their ProviderType.
 */
using GitignoreParserNet;

namespace Code.Services.Proxy.Models;

public enum ProviderType
{
    Anthropic,
    OpenAi,
    DeepSeek,
    AnthropicDeepSeek
}
