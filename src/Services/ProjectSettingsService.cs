/*
 * Reads project identity settings from a project.yml file found through BrandService, and resolves
 * the project root and database path from environment variables. At host start, the service
 * creates project.yml when it is missing, using a name derived from the git remote URL. Reads are
 * cached in memory and refreshed only when the file's last-write time moves past the last read. A
 * missing project-path variable makes construction throw, because the constructor calls
 * GetProjectRoot.
 */
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Code.Services;

public class ProjectSettings
{
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Code { get; set; } = "";
}

public static class InstanceDbHelper
{
    /// <summary>
    /// Builds a short suffix from the lowercase first eight hex characters of the SHA-256 of the
    /// UTF-8 path. The same path always yields the same "-xxxxxxxx" suffix, and different paths
    /// very likely yield different ones.
    /// </summary>
    public static string GetInstanceDbSuffix(string mainDbPath)
    {
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(mainDbPath)))[..8].ToLowerInvariant();
        return $"-{hash}";
    }
}

public class ProjectYml
{
    public ProjectSettings Project { get; set; } = new();
}

public class ProjectSettingsService : IHostedService
{
    private readonly ILogger<ProjectSettingsService> _logger;
    private readonly string _projectYmlPath;
    /// <summary>
    /// This cache is set to null by ClearCache. GetProjectSettings then treats it as stale.
    /// </summary>
    private ProjectSettings _cachedSettings = new();
    /// <summary>
    /// MinValue guarantees that the first call reads the file.
    /// </summary>
    private DateTime _lastReadTime = DateTime.MinValue;

    public ProjectSettingsService(ILogger<ProjectSettingsService> logger)
    {
        _logger = logger;

        var projectRoot = GetProjectRoot();
        _projectYmlPath = BrandService.GetConfigFilePath(projectRoot, "project.yml");

        _logger.LogDebug("Using project root: {ProjectRoot}", projectRoot);
    }

    /// <summary>
    /// Only creates project.yml when it is missing. Any later edits to the file are picked up
    /// lazily by GetProjectSettings.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        EnsureProjectYml();
        _logger.LogDebug("ProjectSettingsService started - file monitoring delegated to WrapperFileWatcherService");
        return Task.CompletedTask;
    }

    /// <summary>
    /// An existing file is never overwritten. If no name can be derived, no file is written. Write
    /// errors are logged and do not stop startup.
    /// </summary>
    private void EnsureProjectYml()
    {
        if (File.Exists(_projectYmlPath))
            return;

        try
        {
            var projectName = GetProjectNameFromGit();
            if (string.IsNullOrEmpty(projectName))
                return;

            // The name is written between double quotes without escaping.
            var yamlContent = $"project:\n  name: \"{projectName}\"\n";
            File.WriteAllText(_projectYmlPath, yamlContent, System.Text.Encoding.UTF8);
            _logger.LogInformation("Created project.yml with name '{ProjectName}' at {Path}", projectName, _projectYmlPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to create project.yml at {Path}", _projectYmlPath);
        }
    }

    /// <summary>
    /// The PROJECT_GIT_URL variable takes priority. Otherwise, the method asks git for the origin
    /// remote in the project root. Any failure to start or read the process is swallowed, and null
    /// is returned.
    /// </summary>
    private string? GetProjectNameFromGit()
    {
        var gitUrl = Code.Services.BrandService.GetEnv("PROJECT_GIT_URL");
        if (string.IsNullOrEmpty(gitUrl))
        {
            try
            {
                var projectRoot = GetProjectRoot();
                var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "git",
                    Arguments = "remote get-url origin",
                    WorkingDirectory = projectRoot,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                });
                if (process != null)
                {
                    // Standard output is read to the end before waiting, so the wait cannot block
                    // on a full output pipe. WaitForExit is capped at five seconds, and its result
                    // is ignored.
                    gitUrl = process.StandardOutput.ReadToEnd().Trim();
                    process.WaitForExit(5000);
                }
            }
            catch { }
        }

        if (string.IsNullOrEmpty(gitUrl))
            return null;

        // The last path segment becomes the name, and a trailing ".git" is removed. For example,
        // ".../team/widget.git/" gives "widget". A URL without a slash yields the whole URL.
        var repoName = gitUrl.TrimEnd('/').Split('/').LastOrDefault();
        if (string.IsNullOrEmpty(repoName))
            return null;

        return repoName.EndsWith(".git", StringComparison.OrdinalIgnoreCase)
            ? repoName[..^4]
            : repoName;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogDebug("ProjectSettingsService stopped");
        return Task.CompletedTask;
    }

    /// <summary>
    /// A missing file returns fresh empty settings without touching the cache. YAML keys are read
    /// in camelCase, and unknown keys are ignored.
    /// </summary>
    public ProjectSettings GetProjectSettings()
    {
        if (!File.Exists(_projectYmlPath))
        {
            _logger.LogDebug("Project.yml file not found at {Path}", _projectYmlPath);
            return new ProjectSettings();
        }

        var fileInfo = new FileInfo(_projectYmlPath);
        // The cached copy is reused unless the file was written more than 100 ms after the last
        // recorded write time. After ClearCache, the null cache forces a re-read.
        if (_cachedSettings != null && fileInfo.LastWriteTime <= _lastReadTime.AddMilliseconds(100))
        {
            return _cachedSettings;
        }

        try
        {
            var yamlContent = File.ReadAllText(_projectYmlPath, System.Text.Encoding.UTF8);
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .IgnoreUnmatchedProperties()
                .Build();

            var projectYml = deserializer.Deserialize<Code.Services.ProjectYml>(yamlContent);
            _cachedSettings = projectYml.Project ?? new ProjectSettings();
            // The file's own write time is stored, not the clock time, so the comparison above is
            // between two file timestamps.
            _lastReadTime = fileInfo.LastWriteTime;

            _logger.LogDebug("Loaded project settings from {Path}: Name={Name}, Icon={Icon}",
                _projectYmlPath, _cachedSettings.Name, _cachedSettings.Icon);

            return _cachedSettings;
        }
        catch (Exception ex)
        {
            // A parse failure returns empty settings and leaves the previous cache and timestamp
            // untouched, so the next call tries to parse again.
            _logger.LogError(ex, "Failed to parse project.yml file at {Path}", _projectYmlPath);
            return new ProjectSettings();
        }
    }

    public void ClearCache()
    {
        _cachedSettings = null;
        _lastReadTime = DateTime.MinValue;
        _logger.LogDebug("Cleared project settings cache");
    }

    /// <summary>
    /// An empty or missing name falls back to a fixed default name. The icon and code URL fall back
    /// to "".
    /// </summary>
    public string GetProjectName()
    {
        var settings = GetProjectSettings() ?? new ProjectSettings();
        return string.IsNullOrEmpty(settings.Name) ? "MelreVex" : settings.Name;
    }

    public string GetProjectIcon()
    {
        var settings = GetProjectSettings() ?? new ProjectSettings();
        return string.IsNullOrEmpty(settings.Icon) ? "" : settings.Icon;
    }

    public string GetProjectCodeUrl()
    {
        var settings = GetProjectSettings() ?? new ProjectSettings();
        return string.IsNullOrEmpty(settings.Code) ? "" : settings.Code;
    }

    /// <summary>
    /// The DATABASE variable overrides the default path, which is project.db inside the brand's
    /// folder. A value containing '=' is treated as a connection string and returned as is. Any
    /// other relative path is resolved against the project root.
    /// </summary>
    public string GetDatabasePath()
    {
        var databasePath = BrandService.GetEnv("DATABASE");
        var dbPath = !string.IsNullOrEmpty(databasePath)
            ? databasePath
            : $"{BrandService.Current.CurrentBrand.FolderName}/project.db";

        if (dbPath.Contains('='))
        {
            return dbPath;
        }

        if (!Path.IsPathRooted(dbPath))
        {
            var projectRoot = GetProjectRoot();
            dbPath = Path.Combine(projectRoot, dbPath);
        }

        return dbPath;
    }

    /// <summary>
    /// Throws InvalidOperationException when the project-path variable is unset or empty. The
    /// message names the variable with the brand's environment prefix.
    /// </summary>
    public string GetProjectRoot()
    {
        var projectPath = Code.Services.BrandService.GetEnv("PROJECT_PATH");

        if (string.IsNullOrEmpty(projectPath))
        {
            throw new InvalidOperationException($"{BrandService.Current.CurrentBrand.EnvPrefix}_CODE_PROJECT_PATH environment variable must be set");
        }

        return projectPath;
    }
}
