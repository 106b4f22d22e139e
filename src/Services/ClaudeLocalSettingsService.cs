/*
 * Keeps the project's .claude/settings.local.json in step with the app. It reads the file as a
 * JSON object, changes only the "hooks" and "language" keys, and writes the whole object back.
 * Each update method takes the same one-slot semaphore, then loads, edits and saves. Two updates
 * on one instance therefore cannot interleave and drop each other's change. Any other keys in the
 * file are written back as they were read.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Code.Services;

public class ClaudeLocalSettingsService
{
    private readonly string _settingsPath;
    private readonly ILogger<ClaudeLocalSettingsService> _logger;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public ClaudeLocalSettingsService(
        ProjectSettingsService projectSettingsService,
        ILogger<ClaudeLocalSettingsService> logger)
    {
        _logger = logger;

        var projectRoot = projectSettingsService.GetProjectRoot();
        // The path is fixed when the service is built, so a later change of project root is not
        // seen by this instance.
        _settingsPath = Path.Combine(projectRoot, ".claude", "settings.local.json");
    }

    /// <summary>
    /// Returns an empty object when the file is missing or its JSON deserializes to null, so
    /// callers can always index into the result. Malformed JSON is not caught and its exception
    /// reaches the caller. Reads do not take the write lock.
    /// </summary>
    public async Task<JObject> GetSettingsAsync()
    {
        if (File.Exists(_settingsPath))
        {
            var json = await File.ReadAllTextAsync(_settingsPath);
            return JsonConvert.DeserializeObject<JObject>(json) ?? new JObject();
        }

        return new JObject();
    }

    /// <summary>
    /// Creates the .claude folder on first save, then replaces the file with indented JSON. Callers
    /// hold the write lock around the read, edit and save.
    /// </summary>
    private async Task SaveSettingsAsync(JObject settings)
    {
        var directory = Path.GetDirectoryName(_settingsPath);

        if (directory != null && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
        await File.WriteAllTextAsync(_settingsPath, json);
        _logger.LogInformation("Saved Claude local settings to: {Path}", _settingsPath);
    }

    public async Task UpdateHooksAsync(JObject hooks)
    {
        await _writeLock.WaitAsync();
        try
        {
            var settings = await GetSettingsAsync();

            // A null or empty hooks object removes the key instead of writing an empty "hooks"
            // object.
            if (hooks == null || !hooks.HasValues)
            {
                settings.Remove("hooks");
            }
            else
            {
                settings["hooks"] = hooks;
            }

            await SaveSettingsAsync(settings);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task UpdateLanguageAsync(string? language)
    {
        await _writeLock.WaitAsync();
        try
        {
            var settings = await GetSettingsAsync();

            // A null or empty language removes the key, so the file never stores an empty string.
            if (string.IsNullOrEmpty(language))
            {
                settings.Remove("language");
            }
            else
            {
                settings["language"] = language;
            }

            await SaveSettingsAsync(settings);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Applies both edits under one lock hold and one write, so the file never holds one change
    /// without the other.
    /// </summary>
    public async Task UpdateHooksAndLanguageAsync(JObject hooks, string? language)
    {
        await _writeLock.WaitAsync();
        try
        {
            var settings = await GetSettingsAsync();

            if (hooks == null || !hooks.HasValues)
            {
                settings.Remove("hooks");
            }
            else
            {
                settings["hooks"] = hooks;
            }

            if (string.IsNullOrEmpty(language))
            {
                settings.Remove("language");
            }
            else
            {
                settings["language"] = language;
            }

            await SaveSettingsAsync(settings);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
