/*
 * Declares the schema for hooks.yml and passes it to the YamlConfigValidator base. Both hook
 * events use the same shape, with one nesting level more than build.yml: Entries under the event,
 * then Items inside each entry.
 */
namespace Code.Services.Build.Validators;

/// <summary>
/// Validates hooks.yml configurations using YAML schema-driven validation.
/// </summary>
public class HooksYmlValidator : YamlConfigValidator
{
    public HooksYmlValidator() : base(Schema) { }

    /// <summary>
    /// Only PreToolUse and UserPromptSubmit are allowed at the root, case-insensitively. Each item
    /// may use only type, command, pattern, message and regex. The two key sets are separate
    /// objects, so adding a key for one event leaves the other unchanged.
    /// </summary>
    private static readonly YamlConfigSchema Schema = new()
    {
        ConfigFileName = "hooks.yml",
        DocumentationAnchor = "hooksyml",
        Root = new SchemaNode
        {
            AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "PreToolUse", "UserPromptSubmit" },
            Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
            {
                ["PreToolUse"] = new SchemaNode
                {
                    Entries = new SchemaNode
                    {
                        Items = new SchemaNode
                        {
                            AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                            {
                                "type", "command", "pattern", "message", "regex"
                            }
                        }
                    }
                },
                ["UserPromptSubmit"] = new SchemaNode
                {
                    Entries = new SchemaNode
                    {
                        Items = new SchemaNode
                        {
                            AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                            {
                                "type", "command", "pattern", "message", "regex"
                            }
                        }
                    }
                }
            }
        }
    };
}
