/*
 * Root of build.yml: maps each build name to its configuration; adding an existing name replaces
 * it.
 */
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Code.Services.Build;

public class BuildYml
{
    public Dictionary<string, BuildConfigurationYml> Build { get; set; } = new();
    
    public void AddBuildConfiguration(string name, BuildConfigurationYml config)
    {
        Build[name] = config;
    }
}
