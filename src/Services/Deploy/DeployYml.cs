using Code.Services.Deploy.Configurations;

namespace Code.Services.Deploy;

/// <summary>
/// Raw deploy configuration read from YAML files.
/// Contains all possible fields for different deploy types.
/// </summary>
public class DeployYml
{
    /// <summary>
    /// Starts empty, not null; keys compare case-sensitively by default.
    /// </summary>
    public Dictionary<string, TypedDeployConfigurationYml> Deploy { get; set; } = new();
}
