/*
 * Keeps user settings in a database table of text values tagged with a type, backed by a fixed
 * table of defaults that decides which keys are loaded and what they fall back to. The first read
 * fills an in-memory cache under a lock and inserts any default rows that are missing. Each write
 * goes straight to the database and then drops the cache, so the next read reloads everything.
 * GetAllSettings returns a copy of the cache with the project name and icon from project settings
 * laid over it. When neither gives an icon, it takes one from an environment variable.
 */
using Code.Data;
using Code.Data.NHibernate;
using NHibernate.Linq;
using System.Linq.Expressions;

namespace Code.Services;

public class SettingsService
{
    /// <summary>
    /// Only these keys are loaded from the database and kept in the cache, and each value's runtime
    /// type is the fallback when a stored row can't be parsed. The volumes are doubles, so they are
    /// stored with the "double" tag.
    /// </summary>
    private static readonly Dictionary<string, object> DefaultSettings = new()
    {
        ["thinkingIntensity"] = "think",
        ["autoFixMode"] = false,
        ["messageFiltering"] = true,
        ["highlightJsTheme"] = "github",
        ["serverSideSounds"] = false,
        ["soundMuted"] = false,
        ["masterSoundVolume"] = 0.7,
        ["messageSoundVolume"] = 0.7,
        ["notificationSoundVolume"] = 0.7,
        ["completeSoundVolume"] = 0.7,
        ["errorSoundVolume"] = 0.7,
        ["commitSoundVolume"] = 0.7,
        ["showTodoList"] = true,
        ["showMessageSource"] = false,
        ["showMessageTokens"] = false,
        ["iconPath"] = "",
        ["projectName"] = "",
        ["whisperModel"] = "small",
        ["language"] = "en",
        ["autoDetectLanguage"] = true,
        ["theme"] = "dark",
        ["kanbanBoardTransparent"] = false,
        ["hooksEnabled"] = true,
        ["enforceEnglishResponses"] = false,
        ["userPromptSuffix"] = "",
        ["selectedEnvironment"] = "",
        ["selectedSkill"] = "",
        ["showEnabledSkillsOnly"] = false,
        ["compactChatLayout"] = true,
        ["doubleEnterSubmit"] = false,
        ["simplifiedUi"] = false,
        ["commitConfettiOn"] = true
    };

    private readonly ILogger<SettingsService> _logger;
    private readonly ProjectSettingsService _projectSettingsService;
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Null whenever _cacheInitialized is false; both are changed only while _cacheLock is held.
    /// </summary>
    private Dictionary<string, object>? _cachedSettings;
    private bool _cacheInitialized = false;
    private readonly Lock _cacheLock = new();

    public SettingsService(ILogger<SettingsService> logger, IServiceScopeFactory scopeFactory, ProjectSettingsService projectSettingsService)
    {
        _logger = logger;
        _scopeFactory = scopeFactory;
        _projectSettingsService = projectSettingsService;
        // NO INITIALIZATION - will be lazy-loaded on first access
    }

    /// <summary>
    /// The database load runs inside the lock, so concurrent first readers wait for one load
    /// instead of each inserting default rows.
    /// </summary>
    private void EnsureCacheInitialized()
    {
        lock (_cacheLock)
        {
            if (_cacheInitialized)
                return;

            _logger.LogDebug("Initializing settings cache");
            _cachedSettings = LoadSettingsFromDatabase();
            _cacheInitialized = true;
            _logger.LogDebug("Settings cache initialized with {Count} settings", _cachedSettings.Count);
        }
    }

    /// <summary>
    /// Clears only memory; the next reader triggers a full reload from the database.
    /// </summary>
    private void InvalidateCache()
    {
        lock (_cacheLock)
        {
            _logger.LogDebug("Invalidating settings cache");
            _cacheInitialized = false;
            _cachedSettings = null;
        }
    }

    /// <summary>
    /// Reads every row once, then walks the default keys; rows whose key isn't a default are
    /// ignored. Missing defaults are queued as inserts and written by the single SaveChanges at the
    /// end.
    /// </summary>
    private Dictionary<string, object> LoadSettingsFromDatabase()
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            var allSettings = new Dictionary<string, object>();

            // Load from database
            var dbSettings = context.Settings.ToList();

            // Apply defaults and database values
            foreach (var kvp in DefaultSettings)
            {
                // Exact, case-sensitive key match against the rows already loaded.
                var dbSetting = dbSettings.FirstOrDefault(s => s.Key == kvp.Key);

                if (dbSetting != null)
                {
                    // Parse value based on type from database
                    allSettings[kvp.Key] = ParseSettingValue(dbSetting.Value, dbSetting.ValueType, kvp.Value);
                }
                else
                {
                    // Use default value and create in database
                    allSettings[kvp.Key] = kvp.Value;
                    // Create missing setting in database (but don't call SetSettingAsync to avoid recursion)
                    CreateDefaultSetting(context, kvp.Key, kvp.Value);
                }
            }

            // Save any new default settings to the database
            context.SaveChanges();

            return allSettings;
        }
    }

    /// <summary>
    /// The cache can be invalidated between EnsureCacheInitialized and taking the lock again, hence
    /// the null check inside.
    /// </summary>
    public Dictionary<string, object> GetAllSettings()
    {
        EnsureCacheInitialized();

        lock (_cacheLock)
        {
            if (_cachedSettings == null)
            {
                _logger.LogWarning("Settings cache is null, re-initializing");
                _cachedSettings = LoadSettingsFromDatabase();
                _cacheInitialized = true;
            }

            // Create a copy to avoid modifying the cached dictionary
            var settings = new Dictionary<string, object>(_cachedSettings);

            // Always clear cache to ensure fresh data when settings are requested
            _projectSettingsService.ClearCache();
            // Project settings are re-read on every call, so edits to project.yml show up without
            // invalidating this cache.
            var projectSettings = _projectSettingsService.GetProjectSettings();
            // Overrides apply only to the returned copy and are never written back to the
            // database.
            if (!string.IsNullOrEmpty(projectSettings.Name))
            {
                settings["projectName"] = projectSettings.Name;
                _logger.LogInformation("Applied project name from project.yml: {ProjectName}", projectSettings.Name);
            }

            // Prefer the icon from project.yml over the database and environment
            if (!string.IsNullOrEmpty(projectSettings.Icon))
            {
                settings["iconPath"] = projectSettings.Icon;
                _logger.LogInformation("Applied project icon from project.yml: {IconPath}", projectSettings.Icon);
            }
            // Apply icon path from environment variable if none is set yet
            else if (string.IsNullOrEmpty(settings["iconPath"] as string))
            {
                // Consulted only when neither project.yml nor the stored value supplies an icon.
                var iconPath = Environment.GetEnvironmentVariable("CLAUDE_CODE_ICON_PATH");
                if (!string.IsNullOrEmpty(iconPath))
                {
                    // The save runs on another thread and is not awaited; it waits for _cacheLock,
                    // which is released once this method returns, and then invalidates the cache.
                    settings["iconPath"] = iconPath;
                    // Also save it to the database for future use
                    Task.Run(async () => await SetSettingAsync("iconPath", iconPath));
                    _logger.LogInformation("Loaded icon path from environment: {IconPath}", iconPath);
                }
            }
            else
            {
                _logger.LogInformation("Icon path already set in settings: {IconPath}", settings["iconPath"]);
            }

            return settings;
        }
    }

    /// <summary>
    /// Completes synchronously. The cache always holds every default key, so a key that reaches the
    /// fallback is missing from the defaults too. The result is then null, even for a key saved
    /// through SetSettingAsync.
    /// </summary>
    public Task<object?> GetSettingAsync(string key)
    {
        EnsureCacheInitialized();

        lock (_cacheLock)
        {
            if (_cachedSettings == null)
            {
                _cachedSettings = LoadSettingsFromDatabase();
                _cacheInitialized = true;
            }
            if (_cachedSettings.TryGetValue(key, out var value))
                return Task.FromResult<object?>(value);
        }

        return Task.FromResult<object?>(DefaultSettings.GetValueOrDefault(key));
    }
    
    /// <summary>
    /// Stored bools come back as bool values whose text "True"/"False" ParseBoolValue accepts; a
    /// null setting gives defaultValue.
    /// </summary>
    public async Task<bool> GetBoolSettingAsync(string key, bool defaultValue = false)
    {
        var value = await GetSettingAsync(key);
        return ParseBoolValue(value?.ToString(), defaultValue);
    }
    
    /// <summary>
    /// Reads from a dictionary already taken from GetAllSettings, avoiding another lock and cache
    /// lookup per key.
    /// </summary>
    public bool GetBoolSetting(string key, Dictionary<string, object> allSettings, bool defaultValue = false)
    {
        if (allSettings.TryGetValue(key, out var value))
        {
            return ParseBoolValue(value?.ToString(), defaultValue);
        }
        return defaultValue;
    }

    /// <summary>
    /// The database is written before the cache is dropped, so a read in between still sees the old
    /// value.
    /// </summary>
    public async Task SetSettingAsync(string key, object value)
    {
        EnsureCacheInitialized(); // the first load writes the default rows: an insert of one here would race with it
        var (context, scope) = CreateContext();
        using (scope)
        {
            _logger.LogInformation("Setting {Key} = {Value} in database", key, value);

            // First, save to database
            var setting = await context.Settings.FirstOrDefaultAsync(s => s.Key == key);

            // Doubles and floats are written with the invariant culture so ParseSettingValue reads
            // them back the same way in any locale: 0.5 is stored as "0.5". This must stay in step
            // with CreateDefaultSetting.
            var stringValue = value switch
            {
                string s => s,
                bool b => b.ToString(),
                int i => i.ToString(),
                double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
                float f => f.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _ => value.ToString() ?? string.Empty
            };

            // Floats share the "double" tag; any other type, for example long, is tagged "string"
            // and loads back as text.
            var valueType = value.GetType().Name.ToLower() switch
            {
                "string" => "string",
                "boolean" => "bool",
                "int32" => "int",
                "double" => "double",
                "single" => "double",
                _ => "string"
            };

            // A new row gets CreatedAt and an existing one gets UpdatedAt, both in UTC.
            if (setting == null)
            {
                setting = new DatabaseSetting
                {
                    Key = key,
                    Value = stringValue,
                    ValueType = valueType,
                    CreatedAt = DateTime.UtcNow
                };
                context.Add(setting);
                _logger.LogInformation("Created new database setting: {Key} = {Value} (Type: {ValueType})",
                    key, stringValue, valueType);
            }
            else
            {
                var oldValue = setting.Value;
                setting.Value = stringValue;
                setting.ValueType = valueType;
                setting.UpdatedAt = DateTime.UtcNow;
                context.Update(setting);
                _logger.LogInformation("Updated existing database setting: {Key} = {OldValue} -> {NewValue} (Type: {ValueType})",
                    key, oldValue, stringValue, valueType);
            }

            await context.SaveChangesAsync();
            _logger.LogInformation("Successfully saved setting to database: {Key} = {Value}", key, value);

            // Invalidate cache to force reload on next access
            InvalidateCache();
            _logger.LogDebug("Cache invalidated due to setting update: {Key}", key);
        }
    }

    /// <summary>
    /// "Message" and "message" both map to "messageSoundVolume". Result does not block because
    /// GetSettingAsync completes synchronously. A non-double or null value, such as an unknown
    /// sound name, yields 0.5, not the 0.7 default.
    /// </summary>
    public double GetSoundVolume(string soundName)
    {
        var volumeKey = $"{soundName.ToLower()}SoundVolume";
        var volume = GetSettingAsync(volumeKey).Result;
        return volume is double d ? d : 0.5;
    }

    /// <summary>
    /// Only drops the database cache; project values are already re-read on each GetAllSettings.
    /// </summary>
    public void RefreshProjectSettings()
    {
        // Project settings are in project.yml, not relevant for database settings cache
        // But keep method for compatibility
        InvalidateCache();
        _logger.LogDebug("Project settings refresh requested - cache invalidated");
    }
    
    public void RefreshCache()
    {
        InvalidateCache();
        _logger.LogInformation("Settings cache manually refreshed");
    }

    /// <summary>
    /// The bounds are inclusive, so 0 and 1 are accepted; the key is built the same way as in
    /// GetSoundVolume.
    /// </summary>
    public async Task SetSoundVolume(string soundName, double volume)
    {
        if (volume < 0 || volume > 1)
        {
            throw new ArgumentException("Volume must be between 0 and 1", nameof(volume));
        }

        var volumeKey = $"{soundName.ToLower()}SoundVolume";
        await SetSettingAsync(volumeKey, volume);
    }

    /// <summary>
    /// Only adds the row to the context; the caller's SaveChanges writes it, and that call is
    /// outside this try. A failure here is logged and skipped, so the key still gets its default in
    /// memory.
    /// </summary>
    private void CreateDefaultSetting(CodeDbContext context, string key, object value)
    {
        try
        {
            // Check if setting already exists to avoid conflicts
            var existingSetting = context.Settings.FirstOrDefault(s => s.Key == key);
            if (existingSetting != null)
            {
                _logger.LogDebug("Setting {Key} already exists in database", key);
                return;
            }

            var stringValue = value switch
            {
                string s => s,
                bool b => b.ToString(),
                int i => i.ToString(),
                double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
                float f => f.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _ => value.ToString() ?? string.Empty
            };

            var valueType = value.GetType().Name.ToLower() switch
            {
                "string" => "string",
                "boolean" => "bool",
                "int32" => "int",
                "double" => "double",
                "single" => "double",
                _ => "string"
            };

            context.Add(new DatabaseSetting
            {
                Key = key,
                Value = stringValue,
                ValueType = valueType,
                CreatedAt = DateTime.UtcNow
            });

            _logger.LogInformation("Successfully created default setting {Key} = {Value}", key, stringValue);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to create default setting {Key}", key);
            // Don't fail initialization if some default settings can't be created
        }
    }

    /// <summary>
    /// An unparseable int or double, or an unknown tag, gives the default, so a "double" row
    /// holding "abc" loads as 0.7. A "bool" tag on a key whose default isn't a bool makes the cast
    /// throw, and the catch returns the default.
    /// </summary>
    private static object ParseSettingValue(string value, string valueType, object defaultValue)
    {
        try
        {
            return valueType switch
            {
                "string" => value,
                "bool" => ParseBoolValue(value, (bool)defaultValue),
                "int" => int.TryParse(value, out var intVal) ? intVal : defaultValue,
                "double" => double.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out var doubleVal) ? doubleVal : defaultValue,
                _ => defaultValue
            };
        }
        catch
        {
            return defaultValue;
        }
    }
    
    /// <summary>
    /// Trimmed and case-insensitive, so " Yes " gives true and "maybe" gives defaultValue; null or
    /// blank also gives defaultValue.
    /// </summary>
    private static bool ParseBoolValue(string? value, bool defaultValue)
    {
        if (string.IsNullOrWhiteSpace(value))
            return defaultValue;
            
        var normalized = value.Trim().ToLowerInvariant();
        return normalized switch
        {
            "true" or "yes" or "1" or "t" or "y" => true,
            "false" or "no" or "0" or "f" or "n" => false,
            _ => bool.TryParse(value, out var result) ? result : defaultValue
        };
    }

    /// <summary>
    /// The caller must dispose the scope, which also disposes the context; each call gets its own
    /// context.
    /// </summary>
    private (CodeDbContext context, IServiceScope scope) CreateContext()
    {
        var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
        return (context, scope);
    }

    /// <summary>
    /// A bool key saved as text under the "string" tag comes back as a string, which is why
    /// non-bool values are parsed here.
    /// </summary>
    public async Task<bool> GetHooksEnabledAsync()
    {
        var value = await GetSettingAsync("hooksEnabled");
        return value is bool b ? b : ParseBoolValue(value?.ToString(), true); // Default to enabled
    }

    public async Task SetHooksEnabledAsync(bool enabled)
    {
        await SetSettingAsync("hooksEnabled", enabled);
        _logger.LogInformation("Hooks {State} by user", enabled ? "enabled" : "disabled");
    }

    /// <summary>
    /// The true fallback applies only to a missing or unparseable value; an untouched setting reads
    /// false from DefaultSettings.
    /// </summary>
    public async Task<bool> GetEnforceEnglishResponsesAsync()
    {
        var value = await GetSettingAsync("enforceEnglishResponses");
        return value is bool b ? b : ParseBoolValue(value?.ToString(), true); // Default to enabled
    }

    /// <summary>
    /// SetSettingAsync already invalidates the cache, so the next read sees the new value.
    /// </summary>
    public async Task SetEnforceEnglishResponsesAsync(bool enabled)
    {
        await SetSettingAsync("enforceEnglishResponses", enabled);
        _logger.LogInformation("Enforce English responses {State} by user", enabled ? "enabled" : "disabled");
    }
}
