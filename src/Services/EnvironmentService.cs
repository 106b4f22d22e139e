using System.Text;
using System.Text.RegularExpressions;
using Code.Models;
using Microsoft.Extensions.Logging;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Code.Services;

/// <summary>
/// Reads and writes the project's environments file (&lt;project&gt;/&lt;brand folder&gt;/environments.yml).
/// An environment is a named list of variables that are set on the Claude Code process of a chat:
/// <code>
/// environments:
///   default:
///     variables:
///       - ANTHROPIC_BASE_URL=https://api.example.com   # literal value
///       - ANTHROPIC_AUTH_TOKEN=$MY_TOKEN               # value of the system variable MY_TOKEN
///       - HTTPS_PROXY=${CORP_PROXY}                    # same, braced form
///       - ANTHROPIC_API_KEY                            # pass the system variable ANTHROPIC_API_KEY through
///       - ANTHROPIC_API_KEY=                           # explicitly empty
/// </code>
/// The file is re-read whenever its last write time or size changes.
/// </summary>
public class EnvironmentService
{
    public const string EnvironmentsFileName = "environments.yml";

    /// <summary>
    /// Anchored at both ends, so the whole value must be the reference: "$HOME" and "${HOME}"
    /// match, while "$HOME/bin" and "$1" stay literal text.
    /// </summary>
    private static readonly Regex SystemReferenceRegex =
        new(@"^\$(?:\{(?<name>[A-Za-z_][A-Za-z0-9_]*)\}|(?<name>[A-Za-z_][A-Za-z0-9_]*))$", RegexOptions.Compiled);

    private readonly ILogger<EnvironmentService> _logger;
    private readonly ProjectSettingsService _projectSettingsService;
    /// <summary>
    /// Load and Save both rewrite the cache fields, so every path that touches them runs under this
    /// lock.
    /// </summary>
    private readonly Lock _lock = new();

    private EnvironmentsYml? _cached;
    private string? _cachedPath;
    private DateTime _cachedWriteTimeUtc;
    /// <summary>
    /// -1 never equals a real file length, so a file that appears after a miss is always parsed.
    /// </summary>
    private long _cachedLength = -1;

    public EnvironmentService(ILogger<EnvironmentService> logger, ProjectSettingsService projectSettingsService)
    {
        _logger = logger;
        _projectSettingsService = projectSettingsService;
    }

    /// <summary>Full path of environments.yml in the project's brand config folder.</summary>
    public string GetEnvironmentsFilePath() =>
        BrandService.GetConfigFilePath(_projectSettingsService.GetProjectRoot(), EnvironmentsFileName);

    /// <summary>All environments in file order.</summary>
    public List<EnvironmentDto> GetAllEnvironments()
    {
        lock (_lock)
        {
            return Load().Environments
                .Select(kv => ToDto(kv.Key, kv.Value))
                .ToList();
        }
    }

    /// <summary>One environment by name (exact match first, then case-insensitive), or null.</summary>
    public EnvironmentDto? GetEnvironment(string name)
    {
        lock (_lock)
        {
            var yml = Load();
            var key = FindKey(yml, name);
            return key == null ? null : ToDto(key, yml.Environments[key]);
        }
    }

    public bool HasEnvironments()
    {
        lock (_lock)
        {
            return Load().HasEnvironments();
        }
    }

    /// <summary>
    /// Creates the environment or replaces its variables, then writes the file.
    /// Blank entries are dropped; the others are stored trimmed, as given ("NAME=value", "NAME=$SYSTEM_VAR", "NAME").
    /// </summary>
    public void CreateOrUpdateEnvironment(string name, IEnumerable<string> variables)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Environment name is required", nameof(name));
        }

        // Null variables give an empty list, so the environment is saved with no variables.
        var cleaned = (variables ?? [])
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v.Trim())
            .ToList();

        lock (_lock)
        {
            var yml = LoadForWrite();
            // An existing key keeps its stored casing, so saving "Default" replaces "default"
            // instead of adding a second entry.
            var key = FindKey(yml, name.Trim()) ?? name.Trim();
            yml.AddEnvironment(key, new EnvironmentConfig { Variables = cleaned });
            Save(yml);
            _logger.LogInformation("Saved environment {EnvironmentName} with {Count} variables", key, cleaned.Count);
        }
    }

    /// <summary>Removes the environment and writes the file. Throws <see cref="KeyNotFoundException"/> if it does not exist.</summary>
    public void DeleteEnvironment(string name)
    {
        lock (_lock)
        {
            var yml = LoadForWrite();
            var key = FindKey(yml, name)
                      ?? throw new KeyNotFoundException($"Environment '{name}' not found");
            yml.RemoveEnvironment(key);
            Save(yml);
            _logger.LogInformation("Deleted environment {EnvironmentName}", key);
        }
    }

    /// <summary>
    /// The environment's variables as name → value, with references to system environment variables
    /// ("$NAME", "${NAME}", or a bare "NAME") replaced by their values from this process's environment.
    /// References to unset system variables are skipped (an earlier entry with the same name stays).
    /// Otherwise later entries win over earlier ones with the same name.
    /// An unknown environment gives an empty dictionary. A new dictionary is returned on every call.
    /// </summary>
    public Dictionary<string, string> ResolveVariables(string environmentName)
    {
        var result = new Dictionary<string, string>();
        if (string.IsNullOrEmpty(environmentName))
        {
            return result;
        }

        List<string> variables;
        lock (_lock)
        {
            var yml = Load();
            var key = FindKey(yml, environmentName);
            if (key == null)
            {
                _logger.LogDebug("Environment {EnvironmentName} not found in {Path}", environmentName, _cachedPath);
                return result;
            }

            // The list is copied under the lock so the system variable lookups below run without
            // holding it.
            variables = yml.Environments[key].Variables.ToList();
        }

        foreach (var entry in variables)
        {
            var variable = ParseVariable(entry);
            if (variable == null)
            {
                continue;
            }

            if (variable.IsSystemReference)
            {
                // Value is normally "$NAME", but a bare entry such as "MY-VAR" gives "$MY-VAR",
                // which the regex rejects, so the lookup falls back to the entry's own name.
                var referenceName = GetReferenceName(variable.Value) ?? variable.Name;
                var systemValue = Environment.GetEnvironmentVariable(referenceName);
                if (systemValue == null)
                {
                    _logger.LogDebug(
                        "System variable {Reference} referenced by {Name} in environment {EnvironmentName} is not set",
                        referenceName, variable.Name, environmentName);
                    // Nothing is written here, so an earlier entry with the same name keeps its
                    // value.
                    continue;
                }

                result[variable.Name] = systemValue;
            }
            else
            {
                result[variable.Name] = variable.Value;
            }
        }

        return result;
    }

    /// <summary>
    /// Parses one entry of an environment's variable list. Returns null for blank lines, comments ("# ...")
    /// and entries without a name ("=value").
    /// </summary>
    public static EnvironmentVariableDto? ParseVariable(string? entry)
    {
        if (string.IsNullOrWhiteSpace(entry))
        {
            return null;
        }

        var text = entry.Trim();
        if (text.StartsWith('#'))
        {
            return null;
        }

        var equalsIndex = text.IndexOf('=');
        if (equalsIndex < 0)
        {
            // Bare reference: "NAME", "$NAME" or "${NAME}" passes the system variable through.
            var referenceName = GetReferenceName(text) ?? text;
            // Bare entries that contain whitespace, such as "not a var", are dropped.
            if (string.IsNullOrWhiteSpace(referenceName) || referenceName.Any(char.IsWhiteSpace))
            {
                return null;
            }

            return new EnvironmentVariableDto
            {
                Name = referenceName,
                Value = "$" + referenceName,
                IsSystemReference = true
            };
        }

        // The split is at the first '=', so "A=B=C" gives name "A" and value "B=C".
        var name = text[..equalsIndex].Trim();
        if (name.Length == 0)
        {
            return null;
        }

        // Quotes are removed before the reference check, so "'$HOME'" still counts as a reference.
        // "NAME=" gives an empty literal value.
        var value = Unquote(text[(equalsIndex + 1)..].Trim());
        return new EnvironmentVariableDto
        {
            Name = name,
            Value = value,
            IsSystemReference = GetReferenceName(value) != null
        };
    }

    /// <summary>"$NAME" or "${NAME}" → NAME; anything else → null.</summary>
    private static string? GetReferenceName(string value)
    {
        var match = SystemReferenceRegex.Match(value);
        return match.Success ? match.Groups["name"].Value : null;
    }

    private static string Unquote(string value)
    {
        // A lone quote character is kept as it is, and a value of two quotes becomes empty.
        if (value.Length >= 2 &&
            ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')))
        {
            return value[1..^1];
        }

        return value;
    }

    /// <summary>
    /// Comments and entries that cannot be parsed are left out of the DTO but stay in the file.
    /// </summary>
    private static EnvironmentDto ToDto(string name, EnvironmentConfig config) => new()
    {
        Name = name,
        Variables = config.Variables
            .Select(ParseVariable)
            .Where(v => v != null)
            .Cast<EnvironmentVariableDto>()
            .ToList()
    };

    private static string? FindKey(EnvironmentsYml yml, string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        if (yml.Environments.ContainsKey(name))
        {
            return name;
        }

        // If several keys differ only in case, the first one in dictionary order wins.
        return yml.Environments.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The parsed file (cached until it changes). A missing or unreadable file gives no environments.</summary>
    private EnvironmentsYml Load()
    {
        var path = GetEnvironmentsFilePath();
        var fileInfo = new FileInfo(path);
        if (!fileInfo.Exists)
        {
            Cache(path, new EnvironmentsYml(), DateTime.MinValue, -1);
            return _cached!;
        }

        // The path is compared as well because the project root, and with it the file, can change
        // between calls.
        if (_cached != null && _cachedPath == path &&
            fileInfo.LastWriteTimeUtc == _cachedWriteTimeUtc && fileInfo.Length == _cachedLength)
        {
            return _cached;
        }

        try
        {
            var yml = Parse(File.ReadAllText(path, Encoding.UTF8));
            Cache(path, yml, fileInfo.LastWriteTimeUtc, fileInfo.Length);
            _logger.LogDebug("Loaded {Count} environments from {Path}", yml.Environments.Count, path);
            return yml;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read {Path}", path);
            // Do not cache: a fixed file is picked up on the next call.
            _cached = null;
            return new EnvironmentsYml();
        }
    }

    /// <summary>Like <see cref="Load"/>, but refuses to go on when the existing file cannot be parsed, so it is not overwritten.</summary>
    private EnvironmentsYml LoadForWrite()
    {
        // This reads the file directly rather than through the cache, so a write starts from the
        // current contents. A parse failure throws here instead of replacing the file with only
        // the edited environment.
        var path = GetEnvironmentsFilePath();
        if (!File.Exists(path))
        {
            return new EnvironmentsYml();
        }

        try
        {
            return Parse(File.ReadAllText(path, Encoding.UTF8));
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"{path} cannot be parsed; fix it before changing environments: {ex.Message}", ex);
        }
    }

    private static EnvironmentsYml Parse(string yaml)
    {
        var deserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        var yml = string.IsNullOrWhiteSpace(yaml) ? null : deserializer.Deserialize<EnvironmentsYml?>(yaml);
        yml ??= new EnvironmentsYml();
        yml.Environments ??= new Dictionary<string, EnvironmentConfig>();

        // The keys are copied because assigning into the dictionary while enumerating its Keys
        // would throw.
        foreach (var key in yml.Environments.Keys.ToList())
        {
            // An environment written as "name:" with no body deserializes to null and becomes an
            // empty config.
            var config = yml.Environments[key] ?? new EnvironmentConfig();
            config.Variables = (config.Variables ?? []).Where(v => v != null).ToList();
            yml.Environments[key] = config;
        }

        return yml;
    }

    private void Save(EnvironmentsYml yml)
    {
        var path = GetEnvironmentsFilePath();
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var serializer = new SerializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();
        var yaml = serializer.Serialize(yml);

        // Writing to a temporary file and then moving it over the target means readers never see a
        // half-written file.
        var tempPath = path + ".tmp";
        // UTF8Encoding(false) writes no byte order mark.
        File.WriteAllText(tempPath, yaml, new UTF8Encoding(false));
        File.Move(tempPath, path, overwrite: true);

        var fileInfo = new FileInfo(path);
        // Caching what was just written, with the new time and size, saves a reparse on the next
        // Load.
        Cache(path, yml, fileInfo.LastWriteTimeUtc, fileInfo.Length);
    }

    private void Cache(string path, EnvironmentsYml yml, DateTime writeTimeUtc, long length)
    {
        _cached = yml;
        _cachedPath = path;
        _cachedWriteTimeUtc = writeTimeUtc;
        _cachedLength = length;
    }
}
