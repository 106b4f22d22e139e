namespace Code.Services.Build;

/// <summary>
/// Pairs a config file with the build that reports on it. Every shown entry uses the file name as
/// the build name.
/// </summary>
public class ConfigValidationBuildDefinition
{
    public string ConfigFileName { get; set; } = null!;
    public string BuildName { get; set; } = null!;
}

/// <summary>
/// Static provider that returns all <see cref="ConfigValidationBuildDefinition"/> entries
/// for YAML configs and .parser files in the config directory.
/// </summary>
public static class ConfigValidationBuildProvider
{
    private static readonly List<ConfigValidationBuildDefinition> _yamlDefinitions =
    [
        new() { ConfigFileName = "build.yml", BuildName = "build.yml" },
        new() { ConfigFileName = "deploy.yml", BuildName = "deploy.yml" },
        new() { ConfigFileName = "project.yml", BuildName = "project.yml" },
        new() { ConfigFileName = "hooks.yml", BuildName = "hooks.yml" },
        new() { ConfigFileName = "mcp.yml", BuildName = "mcp.yml" },
        new() { ConfigFileName = "skills.yml", BuildName = "skills.yml" },
        new() { ConfigFileName = "environments.yml", BuildName = "environments.yml" },
        new() { ConfigFileName = "providers.yml", BuildName = "providers.yml" },
        new() { ConfigFileName = "telegram.yml", BuildName = "telegram.yml" }
    ];

    /// <summary>
    /// Returns the static list of YAML config validation build definitions.
    /// </summary>
    public static List<ConfigValidationBuildDefinition> GetYamlDefinitions()
    {
        // Returns the shared static list itself, not a copy. A caller that changes it also changes
        // later results and GetAllDefinitions.
        return _yamlDefinitions;
    }

    /// <summary>
    /// Returns dynamically discovered .parser file definitions from the config directory.
    /// </summary>
    public static List<ConfigValidationBuildDefinition> GetParserDefinitions(string projectRoot)
    {
        var configDir = BrandService.GetConfigDirectory(projectRoot);
        var definitions = new List<ConfigValidationBuildDefinition>();

        // A missing config directory gives an empty list rather than an exception.
        if (Directory.Exists(configDir))
        {
            // Only the top level of the config directory is searched. The file order is whatever
            // the file system returns.
            foreach (var parserFile in Directory.GetFiles(configDir, "*.parser"))
            {
                // Keeps only the file name, so "/root/cfg/a.parser" becomes build "a.parser".
                var fileName = Path.GetFileName(parserFile);
                definitions.Add(new ConfigValidationBuildDefinition
                {
                    ConfigFileName = fileName,
                    BuildName = fileName
                });
            }
        }

        return definitions;
    }

    /// <summary>
    /// Returns all validation build definitions: static YAML + dynamic .parser files.
    /// </summary>
    public static List<ConfigValidationBuildDefinition> GetAllDefinitions(string projectRoot)
    {
        // Copies the YAML list so AddRange never grows the shared static list. YAML entries come
        // first, then .parser files.
        var all = new List<ConfigValidationBuildDefinition>(_yamlDefinitions);
        all.AddRange(GetParserDefinitions(projectRoot));
        return all;
    }
}
