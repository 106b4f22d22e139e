/*
 * Holds the data types for a project's providers.yml, where each provider groups ready-made
 * environments. The Definition classes mirror the YAML, while the Dto classes are the same tree
 * with each "NAME=value" string split into a ProviderVariableDto carrying a name, a value and a
 * secret flag.
 */
namespace Code.Models;

/// <summary>
/// The project's providers.yml: ready-made environments that can be copied into environments.yml.
/// </summary>
public class ProvidersYml
{
    public List<ProviderDefinition> Providers { get; set; } = new();
}

/// <summary>
/// Name is the provider's key. DisplayName, Description, Icon and Color are optional and stay null
/// unless set.
/// </summary>
public class ProviderDefinition
{
    public string Name { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public string? Icon { get; set; }
    public string? Color { get; set; }
    public List<ProviderEnvironmentDefinition> Environments { get; set; } = new();
}

public class ProviderEnvironmentDefinition
{
    public string Name { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? Description { get; set; }

    /// <summary>"NAME=value" entries; an empty value or a "$" reference is a secret the user fills in.</summary>
    public List<string> Variables { get; set; } = new();
}

public class ProviderDto
{
    public string Name { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public string? Icon { get; set; }
    public string? Color { get; set; }
    public List<ProviderEnvironmentDto> Environments { get; set; } = new();
}

public class ProviderEnvironmentDto
{
    public string Name { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public List<ProviderVariableDto> Variables { get; set; } = new();
}

/// <summary>
/// One split variable, for example "API_KEY=" as a name with an empty value.
/// </summary>
public class ProviderVariableDto
{
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public bool IsSecret { get; set; }
}
