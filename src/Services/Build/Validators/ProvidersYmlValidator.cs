/*
 * Schema for providers.yml. The top-level key providers holds a list. Each list item may use name,
 * displayname, description, icon, color and environments, where environments is another list whose
 * items may use name, displayname, description and variables.
 */
namespace Code.Services.Build.Validators;

public class ProvidersYmlValidator : YamlConfigValidator
{
    /// <summary>
    /// Items is used because providers and environments are lists, so their schema applies to each
    /// list element. No keys are required, so this file can only produce unknown-key warnings; a
    /// provider item with a colour key, for example, gets "Unknown key 'colour'". Keys without a
    /// child schema, such as variables, have their contents left unchecked.
    /// </summary>
    private static readonly YamlConfigSchema Schema = new YamlConfigSchema
    {
        ConfigFileName = "providers.yml",
        DocumentationAnchor = "providersyml",
        Root = new SchemaNode
        {
            AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "providers" },
            Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
            {
                ["providers"] = new SchemaNode
                {
                    Items = new SchemaNode
                    {
                        AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        {
                            "name", "displayname", "description", "icon", "color", "environments"
                        },
                        Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["environments"] = new SchemaNode
                            {
                                Items = new SchemaNode
                                {
                                    AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                                    {
                                        "name", "displayname", "description", "variables"
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    };

    /// <summary>
    /// The static schema is shared by every instance.
    /// </summary>
    public ProvidersYmlValidator() : base(Schema) { }
}
