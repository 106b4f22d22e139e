/*
 * Schema for skills.yml. Under the top-level skills key, the allowed keys are version, activated
 * and a nested skills key. Activated is a map keyed by free-form names, and each value must
 * contain enabled and may contain color.
 */
namespace Code.Services.Build.Validators;

public class SkillsYmlValidator : YamlConfigValidator
{
    /// <summary>
    /// Entries applies one schema to every value of the activated map while leaving the names
    /// themselves unchecked. For example, activated with an entry docs whose mapping has only color
    /// gives "'docs': Missing required property 'enabled'" at the line where that mapping starts.
    /// The nested skills key has no child schema, so its contents are not checked.
    /// </summary>
    private static readonly YamlConfigSchema Schema = new YamlConfigSchema
    {
        ConfigFileName = "skills.yml",
        DocumentationAnchor = "skillsyml",
        Root = new SchemaNode
        {
            AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "skills" },
            Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
            {
                ["skills"] = new SchemaNode
                {
                    AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        { "version", "activated", "skills" },
                    Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["version"] = new SchemaNode(),
                        ["activated"] = new SchemaNode
                        {
                            Entries = new SchemaNode
                            {
                                RequiredKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "enabled" },
                                AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                                    { "enabled", "color" }
                            }
                        }
                    }
                }
            }
        }
    };

    public SkillsYmlValidator() : base(Schema) { }
}
