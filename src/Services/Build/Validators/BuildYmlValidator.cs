/*
 * Declares the schema for build.yml and hands it to the YamlConfigValidator base, which does the
 * actual checking.
 */
namespace Code.Services.Build.Validators;

/// <summary>
/// Validates build.yml configurations using YAML schema-driven validation.
/// </summary>
public class BuildYmlValidator : YamlConfigValidator
{
    /// <summary>
    /// Schema is a static field, initialized before any instance is built, so every instance shares
    /// the same schema object.
    /// </summary>
    public BuildYmlValidator() : base(Schema) { }

    /// <summary>
    /// The root may hold only "build". Each entry under it is limited to the 16 listed keys and
    /// must contain command or prompt. Names compare case-insensitively, so "Command" matches.
    /// Values such as autofix's are not restricted here, only the key names.
    /// </summary>
    private static readonly YamlConfigSchema Schema = new()
    {
        ConfigFileName = "build.yml",
        DocumentationAnchor = "buildyml",
        Root = new SchemaNode
        {
            AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "build" },
            Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
            {
                ["build"] = new SchemaNode
                {
                    Entries = new SchemaNode
                    {
                        AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        {
                            "path", "command", "delay", "timeout", "watch", "errors", "warnings",
                            "commandoutput", "ignore", "replacements", "stopstrings", "prompt",
                            "chattitle", "outputfile", "display", "autofix"
                        },
                        RequiresOneOf = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        {
                            "command", "prompt"
                        }
                    }
                }
            }
        }
    };
}
