/*
 * Declares the schema for environments.yml, where each named environment under "environments" may
 * hold only "variables"; checking is done by the YamlConfigValidator base.
 */
namespace Code.Services.Build.Validators;

/// <summary>
/// Validates environments.yml configurations using YAML schema-driven validation.
/// </summary>
public class EnvironmentsYmlValidator : YamlConfigValidator
{
    public EnvironmentsYmlValidator() : base(Schema) { }

    /// <summary>
    /// No node is declared for "variables" itself, so only the key name is constrained, not its
    /// contents.
    /// </summary>
    private static readonly YamlConfigSchema Schema = new()
    {
        ConfigFileName = "environments.yml",
        DocumentationAnchor = "environmentsyml",
        Root = new SchemaNode
        {
            AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "environments" },
            Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
            {
                ["environments"] = new SchemaNode
                {
                    Entries = new SchemaNode
                    {
                        AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "variables" }
                    }
                }
            }
        }
    };
}
