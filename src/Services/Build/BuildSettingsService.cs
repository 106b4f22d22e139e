/*
 * Loads build definitions from a build.yml file under the project's config location and keeps the
 * parsed result in memory. It re-reads the file only when its last write time moves past the time
 * recorded at the last successful parse. Every public query goes through GetBuildSettings, so each
 * call first checks the file on disk. A missing or unparsable file yields an empty BuildYml rather
 * than an exception. GetBuildConfigurations turns the raw YAML entries into BuildConfiguration
 * objects with nulls replaced by defaults, and ClearCache forces the next read to parse again.
 */
using System.Text;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Code.Services.Build;

public class BuildSettingsService
{
    private readonly string _buildYmlPath;
    private readonly ILogger<BuildSettingsService> _logger;
    /// <summary>
    /// Parsed settings from the last successful read. It starts non-null but is set to null by a
    /// deleted file or ClearCache, and null means the next call must parse again.
    /// </summary>
    private BuildYml _cachedSettings = new();
    /// <summary>
    /// Last write time of the file when it was parsed. Starting at DateTime.MinValue means the
    /// first check sees any existing file as newer.
    /// </summary>
    private DateTime _lastReadTime = DateTime.MinValue;

    public BuildSettingsService(ILogger<BuildSettingsService> logger, ProjectSettingsService projectSettingsService)
    {
        _logger = logger;
        
        // Always use current working directory for config file paths
        var projectRoot = projectSettingsService.GetProjectRoot();
        // Resolved once here, so the path stays fixed for the service's lifetime even if the
        // project root changes later.
        _buildYmlPath = BrandService.GetConfigFilePath(projectRoot, "build.yml");
    }

    public BuildYml GetBuildSettings()
    {
        if (!File.Exists(_buildYmlPath))
        {
            _logger.LogDebug("Build.yml file not found at {Path}", _buildYmlPath);
            
            // Clear cached settings if file doesn't exist
            if (_cachedSettings != null)
            {
                // Resetting both fields means a recreated file is parsed fresh even if its write
                // time is older than the deleted file's.
                _cachedSettings = null;
                _lastReadTime = DateTime.MinValue;
                _logger.LogDebug("Cleared cached build settings because build.yml file was deleted");
            }
            
            return new BuildYml();
        }

        var fileInfo = new FileInfo(_buildYmlPath);
        // Uses <=, so a file whose write time equals the recorded one is served from cache. For
        // example, a recorded 10:00:00 with the file still at 10:00:00 returns the cached object,
        // while 10:00:05 triggers a reparse.
        if (_cachedSettings != null && fileInfo.LastWriteTime <= _lastReadTime)
        {
            return _cachedSettings;
        }

        try
        {
            var yamlContent = File.ReadAllText(_buildYmlPath, Encoding.UTF8);
            
            // Keys are matched in camelCase and unknown keys are skipped, so extra entries in the
            // YAML don't make the whole parse fail.
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .IgnoreUnmatchedProperties()
                .Build();

            var settings = deserializer.Deserialize<BuildYml>(yamlContent);
            // A null deserialization result is stored as an empty BuildYml so later callers can
            // read Build.Count.
            _cachedSettings = settings ?? new BuildYml();
            _lastReadTime = fileInfo.LastWriteTime;
            
            _logger.LogInformation("Loaded build settings from {Path}: {BuildCount} build configurations", _buildYmlPath, _cachedSettings.Build.Count);
            
            return _cachedSettings;
        }
        catch (Exception ex)
        {
            // On failure neither the cache nor the timestamp changes, so the next call tries to
            // parse the same file again.
            _logger.LogError(ex, "Failed to parse build.yml file at {Path}", _buildYmlPath);
            return new BuildYml();
        }
    }

    public Dictionary<string, BuildConfiguration> GetBuildConfigurations()
    {
        var settings = GetBuildSettings();
        var configurations = new Dictionary<string, BuildConfiguration>();
        
        foreach (var kvp in settings.Build)
        {
            // New BuildConfiguration objects are built on each call. Null lists become empty
            // lists, null strings become empty strings, and Display and Autofix default to always,
            // so consumers can use these members without null checks.
            configurations[kvp.Key] = new BuildConfiguration
            {
                Path = kvp.Value.Path,
                Command = kvp.Value.Command,
                Delay = kvp.Value.Delay,
                Timeout = kvp.Value.Timeout,
                Watch = kvp.Value.Watch,
                Errors = kvp.Value.Errors ?? new List<string>(),
                Warnings = kvp.Value.Warnings ?? new List<string>(),
                CommandOutput = kvp.Value.CommandOutput ?? "",
                Ignore = kvp.Value.Ignore ?? new List<string>(),
                Replacements = kvp.Value.Replacements ?? new List<BuildReplacement>(),
                StopStrings = kvp.Value.StopStrings ?? new List<string>(),
                Prompt = kvp.Value.Prompt ?? "",
                ChatTitle = kvp.Value.ChatTitle ?? "",
                OutputFile = kvp.Value.OutputFile ?? "",
                Display = kvp.Value.Display ?? "always",
                Autofix = kvp.Value.Autofix ?? "always",
                StartSound = kvp.Value.StartSound ?? "",
                EndSound = kvp.Value.EndSound ?? "",
                ErrorSound = kvp.Value.ErrorSound ?? "",
                WarningSound = kvp.Value.WarningSound ?? "",
                SuccessSound = kvp.Value.SuccessSound ?? "",
                SoundVolume = kvp.Value.SoundVolume
            };
        }
        
        return configurations;
    }

    public void ClearCache()
    {
        // Forces the next GetBuildSettings call to reparse the file whatever its write time.
        _cachedSettings = null;
        _lastReadTime = DateTime.MinValue;
        _logger.LogDebug("Cleared build settings cache");
    }

    public bool HasBuildConfigurations()
    {
        var settings = GetBuildSettings();
        return settings.Build.Count > 0;
    }

    public BuildConfiguration GetBuildConfiguration(string name)
    {
        var configurations = GetBuildConfigurations();
        // An unknown name gets a default-constructed BuildConfiguration rather than null.
        return configurations.TryGetValue(name, out var config) ? config : new BuildConfiguration();
    }

    public List<string> GetBuildOrder()
    {
        var settings = GetBuildSettings();
        // The order is the enumeration order of the Build dictionary's keys.
        return settings.Build.Keys.ToList();
    }
}
