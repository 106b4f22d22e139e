/*
 * Loads hook rules from a YAML file under the project root, caches them for one minute, and
 * answers queries about them: which sections and matchers exist, which hooks sit under a matcher,
 * and whether a tool call hits a deny rule. EnsureConfigLoadedAsync runs before every read, and
 * the synchronous getters block on it. Saving writes the YAML and then builds a JSON hooks object,
 * in which deny rules run this program's own executable with "--hook". That object goes to
 * ClaudeLocalSettingsService with a language setting, and the file is then reloaded. On host start
 * the same sync runs if either section has entries.
 */
using YamlDotNet.Serialization;
using Code.Models;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using System.Diagnostics;

namespace Code.Services;

public class HooksService : IHostedService
{
	/// <summary>
	/// GetSections reports these names, and the matcher lookups accept exactly these two, returning
	/// empty results for any other name.
	/// </summary>
	private static readonly string[] SupportedSections = ["PreToolUse", "UserPromptSubmit"];
	private readonly string _configPath;
	private readonly ILogger<HooksService> _logger;
	private readonly SettingsService _settingsService;
	private readonly ClaudeLocalSettingsService _claudeSettings;
	/// <summary>
	/// A null value means nothing is loaded yet; together with _lastLoaded it drives the one-minute
	/// cache.
	/// </summary>
	private HooksConfig? _config;
	private DateTime _lastLoaded = DateTime.MinValue;
	/// <summary>
	/// Built once and reused by SaveConfigAsync, while a new deserializer is built on each load.
	/// </summary>
	private readonly ISerializer _serializer;

	public HooksService(ProjectSettingsService projectSettingsService, ILogger<HooksService> logger, SettingsService settingsService, ClaudeLocalSettingsService claudeSettings)
	{
		_logger = logger;
		_settingsService = settingsService;
		_claudeSettings = claudeSettings;
		var projectRoot = projectSettingsService.GetProjectRoot();
		// The path is resolved once, at construction.
		_configPath = BrandService.GetConfigFilePath(projectRoot, "hooks.yml");
		_serializer = new SerializerBuilder().Build();
	}

	public async Task EnsureConfigLoadedAsync()
	{
		// A config loaded 59 seconds ago is returned as is, while one loaded 60 seconds ago is
		// read again from disk; ReloadConfigAsync sets _config to null to skip this window.
		if (_config != null && (DateTime.UtcNow - _lastLoaded).TotalMinutes < 1)
		{
			return;
		}

		_logger.LogInformation("Loading hooks configuration from: {Path}", _configPath);

		// A missing file counts as an empty config and also starts the one-minute window, so a
		// file created within that minute is not seen until the window ends.
		if (!File.Exists(_configPath))
		{
			_logger.LogDebug("Hooks configuration file not found: {Path}", _configPath);
			_logger.LogDebug("Creating empty configuration");
			_config = new HooksConfig();
			_lastLoaded = DateTime.UtcNow;
			return;
		}

		try
		{
			var yml = await File.ReadAllTextAsync(_configPath);
			// Unknown keys in the YAML are skipped instead of failing the whole load.
			var deserializer = new DeserializerBuilder()
				.IgnoreUnmatchedProperties()
				.Build();

			_config = deserializer.Deserialize<HooksConfig>(yml);
			_lastLoaded = DateTime.UtcNow;

			_logger.LogInformation("Loaded hooks config");

			if (_config.PreToolUse?.Count > 0)
			{
				_logger.LogInformation("  PreToolUse: {Count} matchers", _config.PreToolUse.Count);
			}

			if (_config.UserPromptSubmit?.Count > 0)
			{
				_logger.LogInformation("  UserPromptSubmit: {Count} matchers", _config.UserPromptSubmit.Count);
			}
		}
		catch (Exception ex)
		{
			// Any read or parse error replaces the config with an empty one for the next minute,
			// so earlier rules are dropped and not kept.
			_logger.LogError(ex, "Failed to load hooks configuration");
			_logger.LogError("Error: {Message}", ex.Message);
			_config = new HooksConfig();
			_lastLoaded = DateTime.UtcNow;
		}
	}

	public async Task<HookDefinition?> CheckToolAsync(string toolName, HookRequest request)
	{
		await EnsureConfigLoadedAsync();

		// Only the PreToolUse section is checked, and the tool name must be one of its keys.
		if (!_config!.PreToolUse.TryGetValue(toolName, out var definitions))
		{
			return null;
		}

		// Only "deny" definitions can block here; "execute" definitions matter only when the
		// config is synced out.
		var hookedDefinitions = definitions.Where(definition => definition.Type == "deny");

		foreach (var definition in hookedDefinitions)
		{
			// For Bash, the first deny definition matching the command wins. Regex patterns are
			// case-insensitive, and plain patterns are case-insensitive substring tests, so "rm
			// -rf" matches "sudo RM -RF /tmp". A missing command never matches a plain pattern but
			// is tested as "" against a regex.
			if (toolName == "Bash")
			{
				var command = request.ToolInput?.GetValueOrDefault("command")?.ToString();
				var isMatch = definition.Regex
					? Regex.IsMatch(command ?? "", definition.Pattern ?? "", RegexOptions.IgnoreCase)
					: command?.IndexOf(definition.Pattern ?? "", StringComparison.OrdinalIgnoreCase) >= 0;

				if (!isMatch)
				{
					continue;
				}

				return definition;
			}
			else
			{
				// Every other tool is denied only by the literal pattern ".*", compared as a
				// string and never run as a regex, so any other pattern never blocks a non-Bash
				// tool.
				if (definition.Pattern == ".*")
				{
					return definition;
				}
			}
		}

		return null;
	}

	public HooksConfig GetConfig()
	{
		// Returns the cached instance itself, so changes made to it are seen by CheckToolAsync
		// until the next reload.
		EnsureConfigLoadedAsync().Wait();
		return _config!;
	}

	public List<string> GetSections()
	{
		return SupportedSections.ToList();
	}

	public List<string> GetMatchersForSection(string sectionName)
	{
		EnsureConfigLoadedAsync().Wait();

		Dictionary<string, List<HookDefinition>>? section = sectionName switch
		{
			"PreToolUse" => _config!.PreToolUse,
			"UserPromptSubmit" => _config!.UserPromptSubmit,
			_ => null
		};

		// An unknown section name or an absent section dictionary gives an empty list.
		return section?.Keys.ToList() ?? new List<string>();
	}

	public List<HookDefinition> GetHooksForMatcher(string sectionName, string matcher)
	{
		EnsureConfigLoadedAsync().Wait();

		Dictionary<string, List<HookDefinition>>? section = sectionName switch
		{
			"PreToolUse" => _config!.PreToolUse,
			"UserPromptSubmit" => _config!.UserPromptSubmit,
			_ => null
		};

		// On a hit the list stored in the config is returned, not a copy.
		if (section == null || !section.TryGetValue(matcher, out var hooks))
		{
			return new List<HookDefinition>();
		}

		return hooks;
	}

	public async Task SaveConfigAsync(HooksConfig config)
	{
		var directory = Path.GetDirectoryName(_configPath);
		if (directory != null && !Directory.Exists(directory))
		{
			Directory.CreateDirectory(directory);
		}

		// The YAML is written first, then synced, then reloaded, so the cache ends up matching the
		// file just written rather than the object passed in.
		var yaml = _serializer.Serialize(config);
		await File.WriteAllTextAsync(_configPath, yaml);

		_logger.LogInformation("Saved hooks configuration to: {Path}", _configPath);

		// Sync errors are logged inside SyncClaudeConfigAsync and not rethrown, so the reload
		// still runs.
		await SyncClaudeConfigAsync(config);

		await ReloadConfigAsync();
	}

	private async Task SyncClaudeConfigAsync(HooksConfig config)
	{
		try
		{
			var executablePath = GetExecutablePath();
			var hooks = BuildHooksJObject(config, executablePath);

			var englishOnly = await _settingsService.GetBoolSettingAsync("enforceEnglishResponses", false);
			// When the "enforceEnglishResponses" setting is true, the language is "english";
			// otherwise null is passed on.
			var language = englishOnly ? "english" : null;

			await _claudeSettings.UpdateHooksAndLanguageAsync(hooks, language);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to sync Claude configuration");
		}
	}

	/// <summary>
	/// Produces {"PreToolUse":[{matcher, hooks:[{type:"command", command}]}],
	/// "UserPromptSubmit":[...]}, and treats a null section as empty.
	/// </summary>
	private JObject BuildHooksJObject(HooksConfig config, string executablePath)
	{
		var hooks = new JObject();

		var preToolUseArray = new JArray();
		foreach (var (matcher, defs) in config.PreToolUse ?? new Dictionary<string, List<HookDefinition>>())
		{
			var matcherObj = BuildMatcherHooks(matcher, defs, executablePath);
			if (matcherObj != null)
			{
				preToolUseArray.Add(matcherObj);
				_logger.LogInformation("  Added PreToolUse hook for: {Matcher}", matcher);
			}
		}

		// This entry is appended after the configured matchers even when the config is empty, so a
		// configured "AskUserQuestion" matcher yields a second entry.
		preToolUseArray.Add(new JObject
		{
			["matcher"] = "AskUserQuestion",
			["hooks"] = new JArray
			{
				new JObject
				{
					["type"] = "command",
					["command"] = executablePath + " --hook"
				}
			}
		});
		_logger.LogInformation("  Added PreToolUse hook for: AskUserQuestion (resume with answers)");

		hooks["PreToolUse"] = preToolUseArray;

		var userPromptArray = new JArray();
		foreach (var (matcher, defs) in config.UserPromptSubmit ?? new Dictionary<string, List<HookDefinition>>())
		{
			var matcherObj = BuildMatcherHooks(matcher, defs, executablePath);
			if (matcherObj != null)
			{
				userPromptArray.Add(matcherObj);
				_logger.LogInformation("  Added UserPromptSubmit hook for: {Matcher}", matcher);
			}
		}
		hooks["UserPromptSubmit"] = userPromptArray;

		return hooks;
	}

	/// <summary>
	/// Every deny hook maps to the same self-invocation, and the set keeps one entry per distinct
	/// command: two deny hooks plus an execute hook running "lint.sh" give two entries. Other types
	/// and execute hooks without a command are skipped, and if none remain, null drops the matcher.
	/// </summary>
	private JObject? BuildMatcherHooks(string matcher, List<HookDefinition> hooks, string executablePath)
	{
		var hooksArray = new JArray();
		var addedHooks = new HashSet<string>();

		foreach (var hook in hooks)
		{
			string? cmd = null;
			if (hook.Type == "execute" && !string.IsNullOrEmpty(hook.Command))
			{
				cmd = hook.Command;
			}
			else if (hook.Type == "deny")
			{
				cmd = executablePath + " --hook";
			}

			if (!string.IsNullOrEmpty(cmd) && addedHooks.Add(cmd))
			{
				hooksArray.Add(new JObject
				{
					["type"] = "command",
					["command"] = cmd
				});
			}
		}

		if (hooksArray.Count == 0)
		{
			return null;
		}

		var result = new JObject
		{
			["hooks"] = hooksArray
		};

		// A "*" matcher is written with no "matcher" key at all.
		if (matcher != "*")
		{
			result["matcher"] = matcher;
		}

		return result;
	}

	/// <summary>
	/// Looks beside the running process for the dll and then the binary, then repeats the same
	/// order in AppContext.BaseDirectory, or in the current directory if that is empty. As a last
	/// resort it returns a bare "dotnet MelreVex.dll" that resolves against the working directory
	/// of whatever runs the hook. Found paths are quoted so spaces survive in the command.
	/// </summary>
	private string GetExecutablePath()
	{
		var currentProcess = Process.GetCurrentProcess();
		var processPath = currentProcess.MainModule?.FileName;

		_logger.LogInformation("Current process path: {ProcessPath}", processPath ?? "NULL");

		if (!string.IsNullOrEmpty(processPath))
		{
			var processDir = Path.GetDirectoryName(processPath);
			var dllPath = Path.Combine(processDir ?? "", "MelreVex.dll");

			if (File.Exists(dllPath))
			{
				_logger.LogInformation("Using dotnet MelreVex.dll from: {Dir}", processDir);
				// When both files exist, the dll is chosen and run through dotnet.
				return $"dotnet \"{dllPath}\"";
			}

			var binaryPath = Path.Combine(processDir ?? "", "MelreVex");
			if (File.Exists(binaryPath))
			{
				var fullPath = Path.GetFullPath(binaryPath);
				_logger.LogInformation("Found MelreVex binary next to process: {FullPath}", fullPath);
				return $"\"{fullPath}\"";
			}
		}

		string currentDir;
		try
		{
			currentDir = AppContext.BaseDirectory;
			_logger.LogInformation("Using AppContext.BaseDirectory: {Dir}", currentDir);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Could not determine current directory, falling back to PATH");
			return "dotnet MelreVex.dll";
		}

		if (string.IsNullOrEmpty(currentDir))
		{
			currentDir = Directory.GetCurrentDirectory();
		}

		_logger.LogInformation("Searching for MelreVex in directory: {Dir}", currentDir);

		var localDllPath = Path.Combine(currentDir, "MelreVex.dll");
		if (File.Exists(localDllPath))
		{
			_logger.LogInformation("Found MelreVex.dll: {Path}", localDllPath);
			return $"dotnet \"{localDllPath}\"";
		}

		var localBinaryPath = Path.Combine(currentDir, "MelreVex");
		if (File.Exists(localBinaryPath))
		{
			var fullPath = Path.GetFullPath(localBinaryPath);
			_logger.LogInformation("Found MelreVex binary: {FullPath}", fullPath);
			return $"\"{fullPath}\"";
		}

		_logger.LogWarning("MelreVex not found, using dotnet MelreVex.dll from PATH");
		return "dotnet MelreVex.dll";
	}

	public async Task ReloadConfigAsync()
	{
		_config = null;
		await EnsureConfigLoadedAsync();
		_logger.LogInformation("Hooks configuration reloaded");
	}

	public async Task StartAsync(CancellationToken cancellationToken)
	{
		_logger.LogInformation("HooksService starting - syncing Claude config");

		await EnsureConfigLoadedAsync();

		// When both sections are empty, nothing is synced, so the AskUserQuestion hook is not
		// written until a save.
		if (_config?.PreToolUse?.Count > 0 || _config?.UserPromptSubmit?.Count > 0)
		{
			await SyncClaudeConfigAsync(_config);
			_logger.LogInformation("Claude config synced on startup");
		}
		else
		{
			_logger.LogInformation("No hooks configuration found, skipping Claude config sync");
		}
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		return Task.CompletedTask;
	}
}
