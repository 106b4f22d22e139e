/*
 * Schema for telegram.yml. It allows only a telegram section with the keys enabled, botToken,
 * webUrl, allowedUserIds, showToolCalls and showThinking. No key is required and values are not
 * checked.
 */
namespace Code.Services.Build.Validators;

public class TelegramYmlValidator : YamlConfigValidator
{
    private static readonly YamlConfigSchema Schema = new YamlConfigSchema
    {
        ConfigFileName = "telegram.yml",
        DocumentationAnchor = "telegramyml",
        Root = new SchemaNode
        {
            AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "telegram" },
            Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
            {
                ["telegram"] = new SchemaNode
                {
                    AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    {
                        "enabled", "botToken", "webUrl", "allowedUserIds", "showToolCalls", "showThinking"
                    }
                }
            }
        }
    };

    public TelegramYmlValidator() : base(Schema) { }
}
