using System.Diagnostics;
using Code.Models;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Code.Services;

/// <summary>
/// Keeps mcp.yml as the source of MCP servers and mirrors its enabled entries into Claude Code
/// through the claude CLI, once at startup and after every save.
/// </summary>
public class McpService : IHostedService
{
	private readonly string _ymlConfigPath;
	private readonly string _projectRoot;
	private readonly ILogger<McpService> _logger;
	private McpConfig? _config;
	private DateTime _lastLoaded = DateTime.MinValue;

	private readonly IDeserializer _deserializer;
	private readonly ISerializer _serializer;

	public McpService(ProjectSettingsService projectSettingsService, ILogger<McpService> logger)
	{
		_logger = logger;
		_projectRoot = projectSettingsService.GetProjectRoot();

		// Configuration lives in .cyririo/mcp.yml
		_ymlConfigPath = BrandService.GetConfigFilePath(_projectRoot, "mcp.yml");

		// Keys map between snake_case in YAML and PascalCase properties, e.g. ApiKey ↔ api_key.
		// Unknown keys are ignored instead of throwing.
		_deserializer = new DeserializerBuilder()
			.WithNamingConvention(UnderscoredNamingConvention.Instance)
			.IgnoreUnmatchedProperties()
			.Build();

		_serializer = new SerializerBuilder()
			.WithNamingConvention(UnderscoredNamingConvention.Instance)
			.Build();
	}

	/// <summary>
	/// Ensures the MCP configuration is loaded from .cyririo/mcp.yml
	/// </summary>
	public async Task EnsureConfigLoadedAsync()
	{
		// Skip reloading if the config was loaded less than a minute ago
		if (_config != null)
		{
			// Both this and _lastLoaded use UTC, so local clock changes don't affect the
			// one-minute cache.
			var fileAge = DateTime.UtcNow - _lastLoaded;
			if (fileAge.TotalMinutes < 1)
			{
				return;
			}
		}

		// Reset before reading, so a missing or unreadable file yields an empty config rather than
		// the previous one.
		_config = new McpConfig { Version = "1.0" };

		// Load from mcp.yml
		if (File.Exists(_ymlConfigPath))
		{
			_logger.LogInformation("Loading MCP configuration from: {Path}", _ymlConfigPath);

			try
			{
				var yaml = await File.ReadAllTextAsync(_ymlConfigPath);
				// An empty file deserializes to null, which falls back to the default config.
				_config = _deserializer.Deserialize<McpConfig>(yaml) ?? new McpConfig { Version = "1.0" };
			}
			catch (Exception ex)
			{
				// _lastLoaded is still set below, so a broken file gives an empty config until the
				// one-minute window passes.
				_logger.LogError(ex, "Failed to load mcp.yml configuration");
			}
		}
		else
		{
			_logger.LogInformation("No MCP configuration file found at {Path}", _ymlConfigPath);
		}

		_lastLoaded = DateTime.UtcNow;
		_logger.LogInformation("Loaded {ServerCount} MCP servers from .cyririo/mcp.yml",
			_config.Servers.Count);

		foreach (var server in _config.Servers.Keys)
		{
			var enabled = _config.Servers[server].Enabled;
			_logger.LogInformation("  - {Server}: {Status}", server, enabled ? "enabled" : "disabled");
		}
	}

	/// <summary>
	/// Gets the current MCP configuration (synchronous wrapper for compatibility)
	/// </summary>
	public McpConfig GetConfig()
	{
		// Synchronous wrapper - callers should use EnsureConfigLoadedAsync() when possible
		EnsureConfigLoadedAsync().Wait();
		// _config is non-null here because EnsureConfigLoadedAsync either returns on a cached
		// config or assigns one.
		return _config!;
	}

	/// <summary>
	/// Saves the MCP configuration to .cyririo/mcp.yml and syncs to Claude Code
	/// </summary>
	public async Task SaveConfigAsync(McpConfig config)
	{
		// Ensure directory exists
		var dir = Path.GetDirectoryName(_ymlConfigPath);
		// GetDirectoryName returns null for a root path, so no directory is created then.
		if (dir != null && !Directory.Exists(dir))
		{
			Directory.CreateDirectory(dir);
		}

		// Serialize to YAML
		var yaml = _serializer.Serialize(config);

		// Write to file
		await File.WriteAllTextAsync(_ymlConfigPath, yaml);

		// _config must hold the saved object before syncing, because SyncClaudeConfigAsync reads
		// _config. The reload afterwards replaces it with what is parsed back from the file.
		_logger.LogInformation("Saved MCP configuration to: {Path}", _ymlConfigPath);

		// Update local config
		_config = config;

		// Auto-sync to Claude Code: remove deleted servers and add new ones
		await SyncClaudeConfigAsync();

		// Reload to ensure persisted state matches
		await ReloadConfigAsync();
	}

	/// <summary>
	/// Syncs MCP configuration to Claude Code - removes deleted, adds new servers
	/// </summary>
	private async Task SyncClaudeConfigAsync()
	{
		// Failures are logged, not thrown, so SaveConfigAsync still reloads and startup still
		// completes. Each command also catches its own errors, so one failing server doesn't stop
		// the rest.
		try
		{
			_logger.LogInformation("Syncing MCP configuration to Claude Code");
			_logger.LogInformation("Config has {ServerCount} servers, {EnabledCount} enabled",
				_config!.Servers.Count,
				_config.Servers.Count(s => s.Value.Enabled));

			// Get current servers from claude mcp list
			var currentServers = await GetCurrentClaudeServersAsync();
			_logger.LogInformation("Current Claude local servers: {Servers}", string.Join(", ", currentServers));

			// Remove servers that are in Claude but not in our config (or disabled)
			foreach (var serverName in currentServers)
			{
				// Servers Claude has that are missing from the config or disabled in it are
				// removed.
				if (!_config.Servers.TryGetValue(serverName, out var serverConfig) || !serverConfig.Enabled)
				{
					_logger.LogInformation("Removing server: {Server}", serverName);
					await ExecuteClaudeMcpCommandAsync($"remove {serverName}");
				}
			}

			// Add or update enabled servers from our config
			foreach (var (serverName, serverConfig) in _config.Servers)
			{
				_logger.LogInformation("Processing server: {Server}, Enabled: {Enabled}, Type: {Type}",
					serverName, serverConfig.Enabled, serverConfig.Type);
				if (!serverConfig.Enabled)
				{
					continue; // Skip disabled servers
				}

				// Remove existing version first (to ensure fresh config)
				if (currentServers.Contains(serverName))
				{
					_logger.LogInformation("Re-adding server: {Server}", serverName);
					await ExecuteClaudeMcpCommandAsync($"remove {serverName}");
				}
				else
				{
					_logger.LogInformation("Adding new server: {Server}", serverName);
				}

				// Add the server
				var args = BuildMcpAddCommandArgs(serverName, serverConfig);
				await ExecuteClaudeMcpAsync("mcp", args);
			}

			_logger.LogInformation("MCP configuration synced successfully");
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to sync MCP configuration to Claude Code");
		}
	}

	/// <summary>
	/// Gets list of currently configured MCP servers from Claude
	/// </summary>
	private async Task<HashSet<string>> GetCurrentClaudeServersAsync()
	{
		try
		{
			var startInfo = new ProcessStartInfo
			{
				FileName = "claude",
				ArgumentList = { "mcp", "list" },
				WorkingDirectory = _projectRoot,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true
			};

			using var process = Process.Start(startInfo);
			if (process == null)
			{
				_logger.LogWarning("Failed to start claude mcp list process");
				// An empty set means the sync removes nothing and treats every enabled server as
				// new.
				return new HashSet<string>();
			}

			// Both pipes are read before waiting for exit, so a child filling one redirected pipe
			// can't stall while nothing drains it.
			var outputTask = process.StandardOutput.ReadToEndAsync();
			var errorTask = process.StandardError.ReadToEndAsync();

			await process.WaitForExitAsync();

			var output = await outputTask;
			var error = await errorTask;

			_logger.LogDebug("claude mcp list output: {Output}", output);

			if (process.ExitCode != 0)
			{
				_logger.LogWarning("claude mcp list failed: {Error}", error);
				return new HashSet<string>();
			}

			// Parse output to extract server names
			var servers = new HashSet<string>();
			// TrimEntries also strips a trailing '\r', so CRLF output parses like LF output.
			var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

			// Skip lines starting with "Configured" and take the name of every "name: ..." line
			foreach (var line in lines)
			{
				if (string.IsNullOrWhiteSpace(line) || line.StartsWith("Configured", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}

				// Parse "name: type" format - extract just the name part before first ":"
				var colonIndex = line.IndexOf(':');
				// Only a colon after at least one character counts, so lines with no colon or a
				// leading colon are skipped. "fs: npx server" yields "fs".
				if (colonIndex > 0)
				{
					var serverName = line.Substring(0, colonIndex).Trim();
					servers.Add(serverName);
				}
			}

			_logger.LogDebug("Found {Count} local servers from Claude", servers.Count);
			return servers;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to get current Claude servers");
			return new HashSet<string>();
		}
	}

	/// <summary>
	/// Builds MCP add command arguments
	/// </summary>
	private List<string> BuildMcpAddCommandArgs(string serverName, McpServerConfig config)
	{
		var args = new List<string> { "add" };

		// Add transport option
		var transportType = config.Type.ToLower();
		switch (transportType)
		{
			case "stdio":
				// For stdio, the command becomes the CLI (after --)
				args.AddRange(new[] { "--transport", "stdio", serverName });

				// Add environment variables
				if (config.Env != null && config.Env.Count > 0)
				{
					foreach (var kvp in config.Env)
					{
						args.Add("--env");
						// Each variable is passed as KEY=VALUE after its own --env flag.
						args.Add($"{kvp.Key}={kvp.Value}");
					}
				}

				// Add command separator
				args.Add("--");

				// Add the actual command
				if (!string.IsNullOrEmpty(config.Command))
				{
					args.Add(config.Command);
				}

				// Add command arguments
				if (config.Args != null && config.Args.Length > 0)
				{
					args.AddRange(config.Args);
				}
				break;

			case "http":
				// Url is expected to be set for http and sse servers.
				args.AddRange(new[] { "--transport", "http", serverName, config.Url! });
				// Add headers
				if (config.Headers != null && config.Headers.Count > 0)
				{
					foreach (var kvp in config.Headers)
					{
						args.Add("--header");
						// Headers are passed in "Name: value" form.
						args.Add($"{kvp.Key}: {kvp.Value}");
					}
				}
				break;

			case "sse":
				args.AddRange(new[] { "--transport", "sse", serverName, config.Url! });
				// Add headers
				if (config.Headers != null && config.Headers.Count > 0)
				{
					foreach (var kvp in config.Headers)
					{
						args.Add("--header");
						args.Add($"{kvp.Key}: {kvp.Value}");
					}
				}
				break;
		}

		return args;
	}

	private async Task ExecuteClaudeMcpCommandAsync(string command)
	{
		// The command is split on single spaces, so "remove fs" becomes the arguments "remove" and
		// "fs".
		await ExecuteClaudeMcpAsync("mcp", command.Split(' '));
	}

	/// <summary>
	/// The result is used only for logging. Execution passes ArgumentList, so this quoting never
	/// reaches the process.
	/// </summary>
	private string BuildArgumentsString(string subCommand, List<string> args)
	{
		var parts = new List<string> { subCommand };
		foreach (var arg in args)
		{
			// Quote arguments that contain spaces or special characters
			parts.Add(arg.Contains(' ') ? $"\"{arg}\"" : arg);
		}
		return string.Join(" ", parts);
	}

	private async Task ExecuteClaudeMcpAsync(string subCommand, IEnumerable<string> args)
	{
		try
		{
			var argsList = args.ToList();
			// Hide environment and header values, which may hold secrets
			var loggedArgs = argsList
				.Select((arg, i) => i > 0 && (argsList[i - 1] == "--env" || argsList[i - 1] == "--header") ? "***" : arg)
				.ToList();
			var argumentsString = BuildArgumentsString(subCommand, loggedArgs);
			_logger.LogInformation("Executing: claude {Args} (in {Dir})", argumentsString, _projectRoot);

			var startInfo = new ProcessStartInfo
			{
				FileName = "claude",
				WorkingDirectory = _projectRoot,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true
			};
			// ArgumentList hands each element over as its own argument with no shell parsing, so
			// values containing spaces need no quoting.
			startInfo.ArgumentList.Add(subCommand);
			foreach (var arg in argsList)
			{
				startInfo.ArgumentList.Add(arg);
			}

			using var process = Process.Start(startInfo);
			if (process == null)
			{
				_logger.LogWarning("Failed to start claude mcp process");
				return;
			}

			await process.WaitForExitAsync();

			var output = await process.StandardOutput.ReadToEndAsync();
			var error = await process.StandardError.ReadToEndAsync();

			_logger.LogInformation("Exit code: {ExitCode}", process.ExitCode);
			if (!string.IsNullOrEmpty(output))
			{
				_logger.LogInformation("Output: {Output}", output);
			}
			if (!string.IsNullOrEmpty(error))
			{
				_logger.LogInformation("Error: {Error}", error);
			}

			if (process.ExitCode != 0)
			{
				_logger.LogWarning("claude mcp command failed with exit code {ExitCode}", process.ExitCode);
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to execute claude mcp command");
		}
	}

	/// <summary>
	/// Gets available MCP servers from Claude Code, marking which ones are managed by the app config
	/// </summary>
	public async Task<List<McpServerInfo>> GetAvailableServersFromClaudeAsync()
	{
		try
		{
			_logger.LogInformation("Querying Claude Code for available MCP servers");

			// Run claude mcp list
			var startInfo = new ProcessStartInfo
			{
				FileName = "claude",
				ArgumentList = { "mcp", "list" },
				WorkingDirectory = _projectRoot,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true
			};

			using var process = Process.Start(startInfo);
			if (process == null)
			{
				_logger.LogWarning("Failed to start claude mcp list process");
				return new List<McpServerInfo>();
			}

			var outputTask = process.StandardOutput.ReadToEndAsync();
			var errorTask = process.StandardError.ReadToEndAsync();

			await process.WaitForExitAsync();

			var output = await outputTask;
			var error = await errorTask;

			if (process.ExitCode != 0)
			{
				_logger.LogWarning("claude mcp list failed: {Error}", error);
				return new List<McpServerInfo>();
			}

			// Ensure config is loaded
			await EnsureConfigLoadedAsync();

			// Parse output - extract only server names (left part before ":")
			var servers = new List<McpServerInfo>();
			var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

			// Skip the "Configured:" header and extract only names before ":"
			foreach (var line in lines)
			{
				if (string.IsNullOrWhiteSpace(line) || line.StartsWith("Configured", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}

				// Parse "name: type" format
				var colonIndex = line.IndexOf(':');
				if (colonIndex > 0)
				{
					var name = line.Substring(0, colonIndex).Trim();

					// Check if this server is in our app-managed config
					var isAppManaged = _config!.Servers.ContainsKey(name);

					servers.Add(new McpServerInfo
					{
						Name = name,
						Type = "unknown",
						Enabled = true, // All servers from claude mcp list are active
						Source = isAppManaged ? "app" : "external",
						Config = _config.Servers.GetValueOrDefault(name)
					});
				}
			}

			_logger.LogInformation("Found {ServerCount} MCP servers", servers.Count);
			return servers;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to query Claude Code for MCP servers");
			return new List<McpServerInfo>();
		}
	}

	/// <summary>
	/// Reloads the configuration from storage (mcp.yml)
	/// </summary>
	public async Task ReloadConfigAsync()
	{
		// Clearing _config bypasses the one-minute cache and forces a read from disk.
		_config = null;
		await EnsureConfigLoadedAsync();

		_logger.LogInformation("MCP configuration reloaded");
	}

	/// <summary>
	/// IHostedService StartAsync - called on startup
	/// </summary>
	public async Task StartAsync(CancellationToken cancellationToken)
	{
		_logger.LogInformation("McpService starting - syncing Claude config");
		await EnsureConfigLoadedAsync();
		// With no servers configured, startup leaves Claude's existing servers untouched. Saving a
		// config with no servers removes every listed server instead.
		if (_config != null && _config.Servers.Any())
		{
			await SyncClaudeConfigAsync();
			_logger.LogInformation("Claude MCP config synced on startup");
		}
		else
		{
			_logger.LogInformation("No MCP configuration found, skipping sync");
		}
	}

	/// <summary>
	/// IHostedService StopAsync - called on shutdown
	/// </summary>
	public Task StopAsync(CancellationToken cancellationToken)
	{
		// No cleanup needed - claude mcp manages its own config
		return Task.CompletedTask;
	}
}
