using System.Text;
using Code.Services.Deploy.Configurations;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Code.Services.Deploy;

/// <summary>
/// Service for reading and parsing .cyririo/deploy.yml files
/// </summary>
public class DeploySettingsService
{
    /// <summary>
    /// Fixed at construction from the project root. A later change of project root is not followed.
    /// </summary>
    private readonly string _deployYmlPath;
    private readonly ILogger<DeploySettingsService> _logger;
    /// <summary>
    /// Valid while the file's LastWriteTime is not later than _lastReadTime.
    /// </summary>
    private DeployYml _cachedSettings = new();
    private DateTime _lastErrorTime = DateTime.MinValue;
    private DateTime _lastParsingTime = DateTime.MinValue;
    private DateTime _lastReadTime = DateTime.MinValue;
    private string _parsingError = string.Empty;

    public DeploySettingsService(
        ILogger<DeploySettingsService> logger,
        ProjectSettingsService projectSettingsService
    )
    {
        _logger = logger;
        _deployYmlPath = BrandService.GetConfigFilePath(
            projectSettingsService.GetProjectRoot(),
            "deploy.yml"
        );
    }

    /// <summary>
    /// Get deploy settings from deploy.yml file
    /// </summary>
    public DeployYml GetDeploySettings()
    {
        // A missing file is not an error. Empty settings are returned, and the cache and error are
        // reset so a recreated file is parsed fresh.
        if (!File.Exists(_deployYmlPath))
        {
            _logger.LogDebug("Deploy.yml file not found at {Path}", _deployYmlPath);

            // Clear any cached settings if file doesn't exist
            if (_cachedSettings != null)
            {
                _cachedSettings = null;
                _lastReadTime = DateTime.MinValue;
                _lastParsingTime = DateTime.MinValue;
                _logger.LogDebug(
                    "Cleared cached deploy settings because deploy.yml file was deleted"
                );
            }

            // Clear parsing errors too
            if (!string.IsNullOrEmpty(_parsingError))
            {
                _parsingError = string.Empty;
                _lastErrorTime = DateTime.MinValue;
            }

            return new DeployYml();
        }

        var fileInfo = new FileInfo(_deployYmlPath);
        // A write that leaves the timestamp unchanged is not noticed. ClearCache forces a re-read.
        if (_cachedSettings != null && fileInfo.LastWriteTime <= _lastReadTime)
        {
            return _cachedSettings;
        }

        try
        {
            var yamlContent = File.ReadAllText(_deployYmlPath, Encoding.UTF8);

            // Keys are camelCase, and unknown keys are ignored so extra keys in deploy.yml do not
            // fail the parse.
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .IgnoreUnmatchedProperties()
                .Build();

            var settings = deserializer.Deserialize<DeployYml>(yamlContent);
            // An empty YAML document deserializes to null, which is replaced with empty settings.
            _cachedSettings = settings ?? new DeployYml();
            // Stores the file's own time, not the current time, so only a later write triggers a
            // new parse.
            _lastReadTime = fileInfo.LastWriteTime;
            // This timestamp is UTC, while _lastErrorTime is local time.
            _lastParsingTime = DateTime.UtcNow;

            // Clear any previous parsing errors on successful parse
            if (!string.IsNullOrEmpty(_parsingError))
            {
                _parsingError = string.Empty;
                _lastErrorTime = DateTime.MinValue;
            }

            _logger.LogInformation(
                "Loaded deploy settings from {Path}: {DeployCount} deploy configurations",
                _deployYmlPath,
                _cachedSettings.Deploy.Count
            );

            return _cachedSettings;
        }
        catch (Exception ex)
        {
            // The cache and _lastReadTime are left unchanged, so each call re-parses the broken
            // file. Empty settings are returned, not the last good ones.
            _logger.LogError(ex, "Failed to parse deploy.yml file at {Path}", _deployYmlPath);

            // Extract detailed error information
            var detailedError = ExtractDetailedParsingError(ex, _deployYmlPath);

            // Cache the detailed error message
            _parsingError = detailedError;
            _lastErrorTime = DateTime.Now; // Use local time for UI display

            return new DeployYml();
        }
    }

    /// <summary>
    /// Convert YAML deployments to DeployConfiguration objects from typed configurations
    /// </summary>
    public Dictionary<string, DeployConfiguration> GetDeployConfigurations()
    {
        var settings = GetDeploySettings();
        var configs = new Dictionary<string, DeployConfiguration>();

        // Get current OS
        var currentOs =
            Environment.OSVersion.Platform == PlatformID.Win32NT ? "windows" : "linux";

        // Only two values exist. Any platform other than Win32NT counts as linux.
        foreach (var kvp in settings.Deploy)
        {
            var name = kvp.Key;
            var def = kvp.Value;

            // Filter based on OS - skip deploys that don't match current OS
            var deployOs = def.Os?.ToLowerInvariant() ?? "linux";
            // An exact match after lowercasing, so "Windows" matches but "win" does not.
            if (deployOs != currentOs)
            {
                _logger.LogDebug(
                    "Skipping deployment '{Name}' - OS mismatch (deploy: {DeployOs}, current: {CurrentOs})",
                    name,
                    deployOs,
                    currentOs
                );
                continue;
            }

            // Create base config with common properties
            var config = new DeployConfiguration
            {
                Errors = def.Errors ?? new List<string>(),
                Warnings = def.Warnings ?? new List<string>(),
                Timeout = def.Timeout,
                StartSound = def.StartSound ?? "",
                EndSound = def.EndSound ?? "",
                SoundVolume = def.SoundVolume,
            };

            // Set type-specific properties
            switch (def.Method.ToLowerInvariant())
            {
                case "debug":
                    config.Path = def.Path;
                    config.Command = def.Command;
                    config.Delay = def.Delay;
                    config.Watch = def.Watch;
                    config.Url = def.Url;
                    break;
                case "docker":
                    // Example: imageName "web" gives the command label "docker-deploy web".
                    config.Path = def.LocalSourcePath; // Use LocalSourcePath for working directory
                    config.Command = $"docker-deploy {def.ImageName}"; // Custom command for Docker deployments
                    config.Delay = def.Delay;
                    config.Timeout = def.Timeout;
                    config.Watch = def.LocalSourcePath; // Watch the local source directory for changes
                    break;
                default:
                    _logger.LogWarning(
                        "Unknown deploy type '{Type}' for deployment '{Name}'",
                        def.Method,
                        name
                    );
                    // Inside the switch, continue moves to the next deployment, so unknown methods
                    // are left out of the result.
                    continue;
            }

            configs[name] = config;
            _logger.LogDebug(
                "Added deployment '{Name}' for OS {CurrentOs}",
                name,
                currentOs
            );
        }

        _logger.LogInformation(
            "Loaded {Count} deploy configurations for current OS {CurrentOs}",
            configs.Count,
            currentOs
        );
        return configs;
    }

    /// <summary>
    /// Get typed deploy configurations directly from YAML
    /// </summary>
    public Dictionary<string, DeployTypeConfiguration> GetTypedDeployConfigurations()
    {
        var settings = GetDeploySettings();
        var configs = new Dictionary<string, DeployTypeConfiguration>();

        // Get current OS
        var currentOs =
            Environment.OSVersion.Platform == PlatformID.Win32NT ? "windows" : "linux";

        foreach (var kvp in settings.Deploy)
        {
            var name = kvp.Key;
            var def = kvp.Value;

            // Filter based on OS - skip deploys that don't match current OS
            var deployOs = def.Os?.ToLowerInvariant() ?? "linux";
            if (deployOs != currentOs)
            {
                _logger.LogDebug(
                    "Skipping typed deployment '{Name}' - OS mismatch (deploy: {DeployOs}, current: {CurrentOs})",
                    name,
                    deployOs,
                    currentOs
                );
                continue;
            }

            // Lowercased first, so "Docker" and "docker" are treated alike.
            DeployTypeConfiguration config = def.Method.ToLowerInvariant() switch
            {
                "debug" => new DebugDeployConfiguration
                {
                    Path = def.Path,
                    Command = def.Command,
                    Delay = def.Delay,
                    Timeout = def.Timeout,
                    Watch = def.Watch,
                    ShallowCopy = def.ShallowCopy,
                    Url = def.Url ?? string.Empty,
                    Env =
                        MergeEnvironmentVariables(
                            def.Env ?? new Dictionary<string, string>(),
                            def.Environment ?? new List<string>()
                        ),
                    Errors = def.Errors ?? new List<string>(),
                    Warnings = def.Warnings ?? new List<string>(),
                },
                "docker" => new DockerDeployConfiguration
                {
                    Host = def.Host,
                    Username = def.Username,
                    Password = def.Password,
                    SshKeyPath = def.SshKeyPath,
                    SshPort = def.SshPort,
                    ImageName = def.ImageName,
                    ContainerName = def.ContainerName,
                    DockerfilePath = def.DockerfilePath,
                    BuildContext = def.BuildContext,
                    BuildArgs = def.BuildArgs ?? new List<string>(),
                    EnvironmentVariables = def.EnvironmentVariables ?? new List<string>(),
                    PortMappings = def.PortMappings ?? new Dictionary<string, string>(),
                    VolumeMappings = def.VolumeMappings ?? new Dictionary<string, string>(),
                    Networks = def.Networks ?? new List<string>(),
                    Timeout = def.Timeout,
                    PullLatestImage = def.PullLatestImage,
                    RemoveExistingContainer = def.RemoveExistingContainer,
                    HealthCheckPath = def.HealthCheckPath,
                    HealthCheckInterval = def.HealthCheckInterval,
                    HealthCheckRetries = def.HealthCheckRetries,
                    LocalSourcePath = def.LocalSourcePath,
                    RemoteWorkDir = def.RemoteWorkDir,
                    ExcludePaths = def.ExcludePaths ?? [],
                    Errors = def.Errors ?? new List<string>(),
                    Warnings = def.Warnings ?? new List<string>(),
                },
                _ => null,
            };

            // Null comes only from the default arm, meaning the method is unknown.
            if (config == null)
            {
                _logger.LogWarning(
                    "Unknown deploy type '{Type}' for typed deployment '{Name}'",
                    def.Method,
                    name
                );
                continue;
            }

            configs[name] = config;
            _logger.LogDebug(
                "Added typed deployment '{Name}' for OS {CurrentOs}",
                name,
                currentOs
            );
        }

        _logger.LogInformation(
            "Loaded {Count} typed deploy configurations for current OS {CurrentOs}",
            configs.Count,
            currentOs
        );
        return configs;
    }

    /// <summary>
    /// Clear any cached data and parsing errors
    /// </summary>
    public void ClearCache()
    {
        // Forces the next GetDeploySettings call to read and parse the file, and also drops any
        // stored parsing error.
        _cachedSettings = null;
        _lastReadTime = DateTime.MinValue;
        _lastParsingTime = DateTime.MinValue;
        _parsingError = string.Empty;
        _lastErrorTime = DateTime.MinValue;
        _logger.LogDebug("Cleared deploy settings cache and parsing error");
    }

    /// <summary>
    /// Check if deploy settings exist
    /// </summary>
    public bool HasDeployConfigurations()
    {
        var settings = GetDeploySettings();
        // Counts every entry regardless of OS or method, so it is true even when nothing applies
        // to this OS.
        return settings.Deploy.Count > 0;
    }

    /// <summary>
    /// Get specific deploy configuration by name
    /// </summary>
    public DeployConfiguration GetDeployConfiguration(string name)
    {
        var configs = GetDeployConfigurations();
        // An unknown or OS-filtered name yields a default configuration rather than null.
        return configs.TryGetValue(name, out var config) ? config : new DeployConfiguration();
    }

    /// <summary>
    /// Get specific typed deploy configuration by name
    /// </summary>
    public DeployTypeConfiguration GetTypedDeployConfiguration(string name)
    {
        var configs = GetTypedDeployConfigurations();
        // An unknown or OS-filtered name gives null.
        return configs.GetValueOrDefault(name);
    }

    /// <summary>
    /// Get deploy type for a deployment (debug, docker, etc.)
    /// </summary>
    public string GetDeployType(string name)
    {
        var settings = GetDeploySettings();
        // Not filtered by OS. An unknown name or a missing method reads as "debug".
        return settings.Deploy.TryGetValue(name, out var deployDef)
            ? deployDef.Method?.ToLowerInvariant() ?? "debug"
            : "debug";
    }

    /// <summary>
    /// Get deploy OS for a deployment (windows, linux)
    /// </summary>
    public string GetDeployOs(string name)
    {
        var settings = GetDeploySettings();
        // Not filtered by OS. An unknown name or a missing os key reads as "linux".
        return settings.Deploy.TryGetValue(name, out var deployDef)
            ? deployDef.Os?.ToLowerInvariant() ?? "linux"
            : "linux";
    }

    /// <summary>
    /// Get the current parsing error if any
    /// </summary>
    public string GetParsingError()
    {
        return _parsingError;
    }

    /// <summary>
    /// Get the time of the last parsing error
    /// </summary>
    public DateTime GetParsingErrorTime()
    {
        return _lastErrorTime;
    }

    /// <summary>
    /// Check if parsing error exists
    /// </summary>
    public bool HasParsingError()
    {
        return !string.IsNullOrEmpty(_parsingError);
    }

    /// <summary>
    /// Get the deployment order (deployments are executed in the same order they appear in the YAML file)
    /// </summary>
    public List<string> GetDeployOrder()
    {
        var settings = GetDeploySettings();
        return settings.Deploy.Keys.ToList();
    }

    /// <summary>
    /// Get the last successful parsing time
    /// </summary>
    public DateTime GetLastParsingTime()
    {
        return _lastParsingTime;
    }

    /// <summary>
    /// Extract detailed YAML parsing error with line numbers and context
    /// </summary>
    private string ExtractDetailedParsingError(Exception ex, string filePath)
    {
        var errorBuilder = new StringBuilder();

        // Always include the file path first
        errorBuilder.AppendLine($"Failed to parse deploy.yml at {filePath}");

        // Add the original error message
        if (!string.IsNullOrEmpty(ex.Message))
        {
            errorBuilder.AppendLine($"Error: {ex.Message}");
        }

        // Check if YamlDotNet provided line/column info in the message
        if (
            !ex.Message.Contains("line")
            && !ex.Message.Contains("Line")
            && ex.InnerException != null
            && ex.InnerException.Message.Contains("line")
        )
        {
            // The inner message is added only when the outer one has no "line" or "Line" and the
            // inner one has "line".
            errorBuilder.AppendLine($"Details: {ex.InnerException.Message}");
        }

        // Add file content analysis for better context
        try
        {
            if (File.Exists(filePath))
            {
                // The file is read again here, so if it changed after the failed parse the
                // analysis reflects the new content.
                var lines = File.ReadAllLines(filePath, Encoding.UTF8);
                errorBuilder.AppendLine($"File contains {lines.Length} lines");

                // For common YAML errors, try to identify the problematic area
                if (ex.Message.Contains("indentation") || ex.Message.Contains("tab"))
                {
                    // Find lines with tabs
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (lines[i].Contains('\t'))
                        {
                            errorBuilder.AppendLine(
                                $"Line {i + 1}: Contains tabs - YAML requires spaces for indentation"
                            );
                            // Only the first line containing a tab is reported.
                            break;
                        }
                    }
                }

                if (ex.Message.Contains("mapping") || ex.Message.Contains("key"))
                {
                    // Look for malformed key-value pairs
                    for (int i = 0; i < lines.Length; i++)
                    {
                        var line = lines[i].Trim();
                        // Blank and '#' comment lines are skipped. Every line without ':' and
                        // every line ending in ':' that does not start with '-' is listed, which
                        // includes nested mapping keys, hence "possibly".
                        if (!string.IsNullOrEmpty(line) && !line.StartsWith("#"))
                        {
                            // Check for missing colons or invalid key formatting
                            if (
                                !line.Contains(":")
                                || (line.EndsWith(":") && !line.StartsWith("-"))
                            )
                            {
                                errorBuilder.AppendLine(
                                    $"Line {i + 1}: Possibly malformed key-value pair - '{line}'"
                                );
                            }
                        }
                    }
                }
            }
        }
        catch (Exception fileEx)
        {
            // Analysis failures are appended instead of thrown, so the parse error report is
            // always returned.
            errorBuilder.AppendLine($"Could not analyze file content: {fileEx.Message}");
        }

        // Add general YAML structure tips
        errorBuilder.AppendLine();
        errorBuilder.AppendLine("Common YAML issues:");
        errorBuilder.AppendLine("- Use spaces (not tabs) for indentation");
        errorBuilder.AppendLine("- Ensure proper colon (:) syntax after keys");
        errorBuilder.AppendLine("- Check for unmatched quotes or brackets");
        errorBuilder.AppendLine("- Verify consistent indentation levels");

        return errorBuilder.ToString().Trim();
    }

    /// <summary>
    /// Merge environment variables from both Env dictionary and Environment list.
    /// Values in the list override values in the dictionary for same keys.
    /// </summary>
    private Dictionary<string, string> MergeEnvironmentVariables(
        Dictionary<string, string> envDict,
        List<string> envList
    )
    {
        // Copied so the caller's dictionary is never modified.
        var merged = new Dictionary<string, string>(envDict);

        foreach (var envVar in envList)
        {
            // Splits at the first '=' only, so "A=b=c" gives key A with value "b=c". Entries
            // without '=' are dropped, and keys and values are trimmed.
            var parts = envVar.Split('=', 2);
            if (parts.Length == 2)
            {
                merged[parts[0].Trim()] = parts[1].Trim();
            }
        }

        return merged;
    }
}
