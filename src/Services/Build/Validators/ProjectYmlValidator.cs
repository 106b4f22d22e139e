/*
 * Schema for project.yml. The only allowed top-level key is project. Its mapping must contain name
 * and may also contain icon and code. Unknown keys produce warnings and a missing name produces an
 * error, with keys matched case-insensitively.
 */
namespace Code.Services.Build.Validators;

public class ProjectYmlValidator : YamlConfigValidator
{
    private static readonly YamlConfigSchema Schema = new YamlConfigSchema
    {
        ConfigFileName = "project.yml",
        DocumentationAnchor = "projectyml",
        Root = new SchemaNode
        {
            AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "project" },
            Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
            {
                ["project"] = new SchemaNode
                {
                    RequiredKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "name" },
                    AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        { "name", "icon", "code" }
                }
            }
        }
    };

    /// <summary>
    /// All instances share the one static schema, passed to the base validator.
    /// </summary>
    public ProjectYmlValidator() : base(Schema) { }
}
