/*
 * Declares the schema for deploy.yml and passes it to the YamlConfigValidator base, which performs
 * the checking.
 */
namespace Code.Services.Build.Validators;

/// <summary>
/// Validates deploy.yml configurations using YAML schema-driven validation.
/// </summary>
public class DeployYmlValidator : YamlConfigValidator
{
    /// <summary>
    /// All instances share the one static schema.
    /// </summary>
    public DeployYmlValidator() : base(Schema) { }

    /// <summary>
    /// The root may hold only "deploy". Each deploy entry is limited to the 35 listed keys,
    /// compared case-insensitively. Unlike build.yml, no key is required. Only env, portmappings
    /// and volumemappings get their own child node, each giving its entries an empty SchemaNode
    /// with no key list. Other nested values such as buildargs or environmentvariables have no
    /// declared node. A new key must be added to AllowedKeys even if it also gets a Properties
    /// node.
    /// </summary>
    private static readonly YamlConfigSchema Schema = new()
    {
        ConfigFileName = "deploy.yml",
        DocumentationAnchor = "deployyml",
        Root = new SchemaNode
        {
            AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "deploy" },
            Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
            {
                ["deploy"] = new SchemaNode
                {
                    Entries = new SchemaNode
                    {
                        AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        {
                            "os", "method", "path", "command", "delay", "timeout", "watch", "shallowcopy",
                            "env", "environment", "host", "username", "password", "sshkeypath", "sshport",
                            "imagename", "containername", "dockerfilepath", "buildcontext", "buildargs",
                            "environmentvariables", "portmappings", "volumemappings", "networks",
                            "pulllatestimage", "removeexistingcontainer", "healthcheckpath",
                            "healthcheckinterval", "healthcheckretries", "localsourcepath", "remoteworkdir",
                            "excludedpaths", "url", "errors", "warnings"
                        },
                        Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["env"] = new SchemaNode
                        {
                            Entries = new SchemaNode()
                        },
                            ["portmappings"] = new SchemaNode
                        {
                            Entries = new SchemaNode()
                        },
                            ["volumemappings"] = new SchemaNode
                        {
                            Entries = new SchemaNode()
                        }
                        }
                    }
                }
            }
        }
    };
}
