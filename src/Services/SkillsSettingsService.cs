using System.Security.Cryptography;
using System.Text;
using Code.Constants;
using Code.Models;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Code.Services;

/// <summary>
/// Reads and writes the skills settings in .cyririo/skills.yml, with MD5-based optimistic locking.
/// </summary>
public class SkillsSettingsService
{
    private readonly string _ymlPath;
    private readonly ILogger<SkillsSettingsService> _logger;
    private readonly IDeserializer _deserializer;
    private readonly ISerializer _serializer;
    /// <summary>
    /// Serializes writes and the browser migration within this instance; reads and the cache do not
    /// take it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private SkillsSettingsResponse? _cached;

    public SkillsSettingsService(ProjectSettingsService projectSettingsService, ILogger<SkillsSettingsService> logger)
    {
        _logger = logger;
        _ymlPath = BrandService.GetConfigFilePath(projectSettingsService.GetProjectRoot(), SkillsConstants.SettingsFileName);

        _deserializer = new DeserializerBuilder()
            .WithNamingConvention(UnderscoredNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        _serializer = new SerializerBuilder()
            .WithNamingConvention(UnderscoredNamingConvention.Instance)
            .Build();
    }

    /// <summary>
    /// Drops the cached settings so the next read loads skills.yml again.
    /// </summary>
    public void ClearCache() => _cached = null;

    /// <summary>
    /// Gets the settings from skills.yml merged with the defaults, and the MD5 of the file ("" when it does not exist).
    /// </summary>
    public async Task<SkillsSettingsResponse> GetSkillsSettingsAsync()
    {
        // Read without the lock. Two first calls may both load the file, and the last assignment
        // wins.
        var cached = _cached;
        if (cached != null)
            return cached;

        var (settings, md5) = await ReadFileAsync();
        cached = new SkillsSettingsResponse { Settings = settings, Md5 = md5 };
        _cached = cached;
        return cached;
    }

    /// <summary>
    /// Writes skills.yml. When expectedMd5 is given and the file changed since, throws InvalidOperationException.
    /// </summary>
    public async Task<SkillsSettingsResponse> WriteSkillsSettingsAsync(SkillsYml settings, string expectedMd5)
    {
        await _lock.WaitAsync();
        try
        {
            // Hashes the bytes on disk, not the cache, so edits made outside this service are
            // detected too. A missing file gives "".
            var currentMd5 = File.Exists(_ymlPath) ? ComputeMd5(await File.ReadAllBytesAsync(_ymlPath)) : string.Empty;
            // An empty expectedMd5 skips the check and overwrites unconditionally.
            if (!string.IsNullOrEmpty(expectedMd5) && expectedMd5 != currentMd5)
            {
                throw new InvalidOperationException("Skills settings were changed by someone else. Reload and try again.".Translate());
            }

            var response = await WriteFileAsync(settings);
            _logger.LogInformation("Saved skills settings to {Path}", _ymlPath);
            return response;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Creates skills.yml from the settings the browser kept in localStorage.
    /// Returns null when the file already exists or there is nothing to migrate.
    /// </summary>
    public async Task<SkillsYml?> InitializeFromBrowserAsync(Dictionary<string, bool> enabledSkills, Dictionary<string, string> colors)
    {
        await _lock.WaitAsync();
        try
        {
            // An existing file always wins over browser data; nothing is overwritten.
            if (File.Exists(_ymlPath))
                return null;

            var names = enabledSkills.Keys.Union(colors.Keys).ToList();
            if (names.Count == 0)
                return null;

            var settings = new SkillsYml();
            foreach (var name in names)
            {
                settings.Skills.Activated[name] = new SkillConfig
                {
                    Enabled = enabledSkills.TryGetValue(name, out var enabled) && enabled,
                    Color = colors.TryGetValue(name, out var color) ? color : "#888888"
                };
            }

            await WriteFileAsync(settings);
            _logger.LogInformation("Migrated {Count} skills settings from the browser to {Path}", names.Count, _ymlPath);
            return settings;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<(SkillsYml Settings, string Md5)> ReadFileAsync()
    {
        var settings = new SkillsYml();
        var md5 = string.Empty;

        if (File.Exists(_ymlPath))
        {
            var bytes = await File.ReadAllBytesAsync(_ymlPath);
            // Hashed before parsing, so an unparsable file still reports its real MD5 and can be
            // overwritten by a write that expects it.
            md5 = ComputeMd5(bytes);
            var yaml = Encoding.UTF8.GetString(bytes);
            try
            {
                settings = _deserializer.Deserialize<SkillsYml>(yaml) ?? new SkillsYml();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to parse {Path}", _ymlPath);
                settings = new SkillsYml();
            }
        }

        // Merge with defaults
        settings.Skills ??= new SkillsSettings();
        // Defaults also apply after a parse failure or a missing file, so callers never see null
        // sections.
        settings.Skills.Version ??= "1.0";
        settings.Skills.Activated ??= new Dictionary<string, SkillConfig>();

        return (settings, md5);
    }

    private async Task<SkillsSettingsResponse> WriteFileAsync(SkillsYml settings)
    {
        var dir = Path.GetDirectoryName(_ymlPath);
        if (dir != null && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        var bytes = Encoding.UTF8.GetBytes(_serializer.Serialize(settings));
        await File.WriteAllBytesAsync(_ymlPath, bytes);

        // The hash comes from the exact bytes written, so it equals what the next read of the file
        // computes.
        var response = new SkillsSettingsResponse { Settings = settings, Md5 = ComputeMd5(bytes) };
        _cached = response;
        return response;
    }

    /// <summary>
    /// 32 lowercase hex characters, compared as plain strings with the value the caller sends.
    /// </summary>
    private static string ComputeMd5(byte[] content) => Convert.ToHexStringLower(MD5.HashData(content));
}
