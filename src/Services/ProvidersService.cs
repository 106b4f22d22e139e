/*
 * Reads provider definitions from a YAML file in the project's config location and serves them as
 * DTOs built fresh on each call. Every public lookup goes through GetProvidersYml. It reparses
 * only when the file's write time is later than the last successful read. A missing file gives an
 * empty set, and a parse failure is logged and kept in ParseError instead of being thrown.
 * Environment variables arrive as KEY=value strings and become name, value and secret flag, with
 * unparseable entries dropped. GetAvailableEnvironmentName checks names against EnvironmentService
 * to pick a free one by numeric suffix.
 */
using Code.Models;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Code.Services;

public class ProvidersService
{
    private readonly string _providersYmlPath;
    private readonly EnvironmentService _environmentService;
    private readonly ILogger<ProvidersService> _logger;
    /// <summary>
    /// Parsed file kept between calls, paired with the local time of its last successful read;
    /// MinValue means nothing has been read, so any existing file counts as newer.
    /// </summary>
    private ProvidersYml? _cachedProviders;
    private DateTime _lastReadTime = DateTime.MinValue;
    /// <summary>
    /// Full exception text of the last failed parse, cleared by the next successful parse and left
    /// as it is when the file is absent.
    /// </summary>
    public string? ParseError { get; private set; } = null;

    public ProvidersService(
        ProjectSettingsService projectSettingsService,
        EnvironmentService environmentService,
        ILogger<ProvidersService> logger)
    {
        var projectPath = projectSettingsService.GetProjectRoot();
        _providersYmlPath = BrandService.GetConfigFilePath(projectPath, "providers.yml");
        _environmentService = environmentService;
        _logger = logger;
    }

    public List<ProviderDto> GetAllProviders()
    {
        var providersYml = GetProvidersYml();
        var providers = new List<ProviderDto>();

        foreach (var provider in providersYml.Providers)
        {
            providers.Add(ConvertToDto(provider));
        }

        return providers;
    }

    /// <summary>
    /// Case-insensitive match on Name; if several providers share a name, the first in file order
    /// wins.
    /// </summary>
    public ProviderDto? GetProvider(string providerName)
    {
        var providersYml = GetProvidersYml();
        var provider = providersYml.Providers
            .FirstOrDefault(p => p.Name.Equals(providerName, StringComparison.OrdinalIgnoreCase));

        return provider != null ? ConvertToDto(provider) : null;
    }

    /// <summary>
    /// An index outside the provider's environment list gives null, the same as an unknown
    /// provider.
    /// </summary>
    public ProviderEnvironmentDto? GetProviderEnvironment(string providerName, int envIndex)
    {
        var provider = GetProvider(providerName);
        if (provider == null) return null;

        if (envIndex < 0 || envIndex >= provider.Environments.Count)
            return null;

        return provider.Environments[envIndex];
    }

    /// <summary>
    /// Comparison ignores case, so with "dev" and "DEV-2" taken, a request for "dev" returns
    /// "dev-3".
    /// </summary>
    public string GetAvailableEnvironmentName(string name)
    {
        var existingEnvs = _environmentService.GetAllEnvironments();
        var envNames = existingEnvs.Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // If the name doesn't exist, return it as-is
        if (!envNames.Contains(name))
            return name;

        // Otherwise, append -2, -3, etc. until we find an available name
        var suffix = 2;
        while (envNames.Contains($"{name}-{suffix}"))
        {
            suffix++;
        }

        return $"{name}-{suffix}";
    }

    /// <summary>
    /// A failed parse returns a throwaway empty set without touching the cache or timestamp, so a
    /// broken file is re-read and re-logged on every call until it parses.
    /// </summary>
    private ProvidersYml GetProvidersYml()
    {
        // Check if file exists and if it has been modified
        if (_cachedProviders != null && File.Exists(_providersYmlPath))
        {
            var fileInfo = new FileInfo(_providersYmlPath);
            if (fileInfo.LastWriteTime <= _lastReadTime)
            {
                return _cachedProviders;
            }
        }

        // Read and parse the file
        if (!File.Exists(_providersYmlPath))
        {
            _cachedProviders = new ProvidersYml();
            _lastReadTime = DateTime.MinValue;
            return _cachedProviders;
        }

        try
        {
            var yamlContent = File.ReadAllText(_providersYmlPath);
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .IgnoreUnmatchedProperties()
                .Build();

            var providersYml = deserializer.Deserialize<ProvidersYml>(yamlContent);
            // An empty document deserializes to null, which is replaced by an empty set.
            _cachedProviders = providersYml ?? new ProvidersYml();
            _lastReadTime = DateTime.Now;
            ParseError = null;

            return _cachedProviders;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to parse providers.yml file at {Path}", _providersYmlPath);
            ParseError = ex.ToString();
            return new ProvidersYml();
        }
    }

    private ProviderDto ConvertToDto(ProviderDefinition provider)
    {
        return new ProviderDto
        {
            Name = provider.Name,
            DisplayName = provider.DisplayName,
            Description = provider.Description,
            Icon = provider.Icon,
            Color = provider.Color,
            Environments = provider.Environments.Select(ConvertToDto).ToList()
        };
    }

    private ProviderEnvironmentDto ConvertToDto(ProviderEnvironmentDefinition env)
    {
        // ParseVariable returns null for lines it can't parse; those are filtered out before the
        // cast to the non-nullable type.
        return new ProviderEnvironmentDto
        {
            Name = env.Name,
            DisplayName = env.DisplayName,
            Description = env.Description,
            Variables = env.Variables.Select(ParseVariable).Where(v => v != null).Cast<ProviderVariableDto>().ToList()
        };
    }

    /// <summary>
    /// Splits at the first '=' only, so "A=b=c" gives name "A" and value "b=c"; "=x" and "KEY" with
    /// no '=' give null.
    /// </summary>
    private ProviderVariableDto? ParseVariable(string variableString)
    {
        // Format: KEY=value or KEY=
        // Returns null if the string cannot be parsed as a valid variable
        if (string.IsNullOrWhiteSpace(variableString))
            return null;

        var equalsIndex = variableString.IndexOf('=');
        if (equalsIndex <= 0)
        {
            // No equals sign or starts with equals sign
            return null;
        }

        var name = variableString.Substring(0, equalsIndex).Trim();
        var value = equalsIndex < variableString.Length - 1
            ? variableString.Substring(equalsIndex + 1).Trim()
            : string.Empty;

        // An empty value or one starting with '$' is treated as secret: "TOKEN=" and "KEY=$VAR"
        // are secret, "PORT=8080" is not.
        var isSecret = string.IsNullOrEmpty(value) || value.StartsWith("$");

        return new ProviderVariableDto
        {
            Name = name,
            Value = value,
            IsSecret = isSecret
        };
    }
}
