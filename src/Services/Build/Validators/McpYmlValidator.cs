/*
 * Declares the schema for mcp.yml, with a version value and a servers map, and passes it to the
 * YamlConfigValidator base for checking.
 */
namespace Code.Services.Build.Validators;

/// <summary>
/// Validates mcp.yml configurations using YAML schema-driven validation.
/// </summary>
public class McpYmlValidator : YamlConfigValidator
{
    public McpYmlValidator() : base(Schema) { }

    /// <summary>
    /// Version has an empty node, so only its presence as a key is declared. Each server may use
    /// the seven listed keys. Env and headers are maps whose entries get an empty node with no key
    /// list, so their names are not limited here.
    /// </summary>
    private static readonly YamlConfigSchema Schema = new()
    {
        ConfigFileName = "mcp.yml",
        DocumentationAnchor = "mcpyml",
        Root = new SchemaNode
        {
            AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "version", "servers" },
            Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
            {
                ["version"] = new SchemaNode(),
                ["servers"] = new SchemaNode
                {
                    Entries = new SchemaNode
                    {
                        AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        {
                            "enabled", "type", "command", "args", "env", "url", "headers"
                        },
                        Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["env"] = new SchemaNode { Entries = new SchemaNode() },
                            ["headers"] = new SchemaNode { Entries = new SchemaNode() }
                        }
                    }
                }
            }
        }
    };
}
