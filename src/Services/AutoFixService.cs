using Code.Data;
using Code.DTOs;
using Code.Models;
using Code.Services.Build;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.SignalR;
using Code.Hubs;
using Code.Services.ClaudeCode;
using Code.Services;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System;

namespace Code.Services;

/// <summary>
/// Polls builds on a timer. When automation is on and no instance is running, it queues the log of
/// the first build with issues into the most recent chat. At most one build is handled per pass.
/// </summary>
public class AutoFixService : BackgroundService
{
    private readonly ChatService _chatService;
    private readonly ClaudeCodeInstanceManager _claudeCodeInstanceManager;
    private readonly SettingsService _settingsService;
    private readonly IHubContext<SvelteChatHub> _hubContext;
    private readonly ILogger<AutoFixService> _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly System.Timers.Timer _timer;

	public AutoFixService(ChatService chatService, ClaudeCodeInstanceManager claudeCodeInstanceManager,
		SettingsService settingsService, IHubContext<SvelteChatHub> hubContext,
		ILogger<AutoFixService> logger, IServiceScopeFactory scopeFactory)
	{
		_chatService = chatService;
		_claudeCodeInstanceManager = claudeCodeInstanceManager;
		_settingsService = settingsService;
		_hubContext = hubContext;
		_logger = logger;
		_scopeFactory = scopeFactory;

		// Initialize timer but don't start it yet
		_timer = new System.Timers.Timer();
		_timer.Elapsed += OnTimerElapsed;
		// AutoReset keeps Elapsed firing every interval. ConfigureTimerAsync sets the interval
		// before Start, so the 100 ms System.Timers.Timer default never applies.
		_timer.AutoReset = true;
	}

	/// <summary>
	/// The timer is started once here and runs until StopAsync. After that, only SetEnabledAsync
	/// changes its interval.
	/// </summary>
	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		_logger.LogInformation("AutoFixService started");

		// Configure timer with initial settings
		await ConfigureTimerAsync();

		// Start the timer - it will run until cancelled
		_timer.Start();

		// Wait for cancellation
		while (!stoppingToken.IsCancellationRequested)
		{
			await Task.Delay(1000, stoppingToken); // Check for cancellation every second
		}

		_logger.LogInformation("AutoFixService stopped");
	}

	/// <summary>
	/// Elapsed handlers cannot be awaited, so this is async void. The catch must stay: an exception
	/// leaving an async void method is rethrown on the thread pool and ends the process.
	/// </summary>
	private async void OnTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
	{
		try
		{
			// Check if automation mode is enabled
			var isEnabled = await IsAutomationEnabled();
			if (!isEnabled)
			{
				return; // Skip processing if automation is disabled
			}

			await ProcessBuildsWithIssuesAsync();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error in automation timer callback");
		}
	}

	/// <summary>
	/// While automation is off, the timer still ticks every 1000 ms and each tick returns early. A
	/// mode switched on through settings alone is therefore seen within about a second.
	/// GetAutoFixSettings never sets TimerIntervalMs, so it keeps its AutoFixSettings default, and
	/// that value must be above zero for the timer to accept it.
	/// </summary>
	private async Task ConfigureTimerAsync()
	{
		var isEnabled = await IsAutomationEnabled();
		var settings = await GetAutoFixSettings();

		// Always execute but with different intervals - active vs inactive
		_timer.Interval = isEnabled ? settings.TimerIntervalMs : 1000; // 1 second when inactive
		_logger.LogInformation("Timer configured with {Interval}ms interval (automation enabled: {Enabled})",
			_timer.Interval, isEnabled);
	}


	/// <summary>
	/// The timer is stopped before base.StopAsync, so no new tick starts while the host waits for
	/// ExecuteAsync. A tick already running is not awaited.
	/// </summary>
	public override async Task StopAsync(CancellationToken cancellationToken)
	{
		_logger.LogInformation("Stopping AutomateService");
		_timer?.Stop();
		_timer?.Dispose();
		await base.StopAsync(cancellationToken);
	}

	/// <summary>
	/// A missing setting and a failed read both count as disabled, so an error never switches
	/// automation on.
	/// </summary>
	private async Task<bool> IsAutomationEnabled()
	{
		try
		{
			return await _settingsService.GetBoolSettingAsync("autoFixMode", false);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to check automation mode, defaulting to false");
			return false;
		}
	}

	/// <summary>
	/// Only IsEnabled and MaxConcurrentAutomationChats are set. Every other field, TimerIntervalMs
	/// included, keeps its AutoFixSettings default.
	/// </summary>
	private async Task<AutoFixSettings> GetAutoFixSettings()
	{
		// For now we'll use a simple settings object
		return new AutoFixSettings
		{
			IsEnabled = await IsAutomationEnabled(),
			MaxConcurrentAutomationChats = 1,
			EnabledByDefault = false
		};
	}

	/// <summary>
	/// Only chats whose process is really running count. Entries left behind by dead processes do
	/// not block autofix.
	/// </summary>
	private Task<bool> HasActiveClaudeCodeInstancesAsync()
	{
		var activeChatIds = _claudeCodeInstanceManager.GetActiveChatIds().ToList();

		int activeInstances = 0;
		foreach (var chatId in activeChatIds)
		{
			// Check if the process is actually running
			var isProcessRunning = IsProcessActuallyRunning(chatId);

			if (isProcessRunning)
			{
				activeInstances++;
			}
		}

		return Task.FromResult(activeInstances > 0);
	}

	private bool IsProcessActuallyRunning(int chatId)
	{
		try
		{
			// Use the ClaudeCodeInstanceManager's authoritative process state
			return _claudeCodeInstanceManager.IsProcessActuallyRunning(chatId);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error checking if process is actually running for chat {ChatId}", chatId);
			// Treating a failed check as not running keeps one broken entry from holding back
			// autofix on every tick.
			return false; // Assume not running on error
		}
	}

	/// <summary>
	/// One pass picks at most one build. The whole pass is skipped while any instance runs, so a
	/// new log is never queued while a chat is still working.
	/// </summary>
	private async Task ProcessBuildsWithIssuesAsync()
	{
		try
		{
			// Check if any Claude Code instance is generating - PREVENT GENERATION CONFLICTS
			var hasActiveInstances = await HasActiveClaudeCodeInstancesAsync();
			if (hasActiveInstances)
			{
				return;
			}

			// Get builds in UI order (approximate UI sorting) - designed to catch issues progressively
			var builds = await GetBuildsInUIOrderAsync();

			BuildDto? suitableBuild = null;

			// Find first suitable build in UI order
			foreach (var build in builds)
			{
				// A build without an Autofix value behaves as "always".
				var fixMode = build.Autofix ?? "always";
				// The mode only filters; the build still needs errors or warnings below to be
				// picked. For example, mode "errors" with 0 errors and 5 warnings is skipped.
				var shouldParticipate = ShouldParticipateInAutofix(fixMode, build.ErrorCount, build.WarningCount);

				// Skip if build doesn't participate in autofix based on mode and error/warning counts
				if (!shouldParticipate)
				{
					continue;
				}

				// Skip builds that are currently running or waiting
				if (build.IsRunning || build.IsWaitingForDelay)
				{
					continue;
				}

				// Skip if any parent build is still running or waiting in watch mode
				if (AreDependentBuildsStillActive(build.Name))
				{
					continue;
				}

				// Find build with issues that matches autofix requirements
				if ((build.ErrorCount > 0 || build.WarningCount > 0))
				{
					suitableBuild = build;
					// A later build is reached only when every earlier one is filtered out above.
					// A duplicate skip after selection does not move on to the next build.
					break; // Process one build at a time in UI order
				}
			}

			// Errors take precedence. A build with 2 errors and 7 warnings gets only the error
			// log; its warnings are sent once its error count reads 0.
			if (suitableBuild != null)
			{
				// Prioritize errors first, then warnings if no errors exist
				if (suitableBuild.ErrorCount > 0)
				{
					await CreateErrorAutomationChatAsync(suitableBuild);
				}
				else if (suitableBuild.WarningCount > 0)
				{
					await CreateWarningAutomationChatAsync(suitableBuild);
				}
			}
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to process builds with issues");
		}
	}

	/// <summary>
	/// The order follows BuildSettingsService.GetBuildOrder. Names there without a matching build
	/// are ignored, and unlisted builds follow in configuration order. Without that service, builds
	/// are ordered by name. Any failure yields an empty list, so the pass does nothing.
	/// </summary>
	private async Task<List<BuildDto>> GetBuildsInUIOrderAsync()
	{
		try
		{
			// Get builds from BuildService
			var buildList = await GetBuildListAsync();

			using var scope = _scopeFactory.CreateScope();
			var buildSettingsService = scope.ServiceProvider.GetService<BuildSettingsService>();

			if (buildSettingsService != null)
			{
				// Get the build order from settings (same as BuildController does)
				var buildOrder = buildSettingsService.GetBuildOrder();

				// Create ordered list of builds based on UI order
				var orderedBuilds = new List<BuildDto>();

				// First add builds that are defined in the order list
				foreach (var buildName in buildOrder)
				{
					var build = buildList.Builds.FirstOrDefault(b => b.Name == buildName);
					if (build != null)
					{
						orderedBuilds.Add(build);
					}
				}

				// Then add any builds not in the order list (fallback)
				var missingBuilds = buildList.Builds.Where(b => !orderedBuilds.Contains(b));
				orderedBuilds.AddRange(missingBuilds);

				return orderedBuilds;
			}
			else
			{
				// Fallback to alphabetical order
				return buildList.Builds.OrderBy(b => b.Name).ToList();
			}
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to get builds in UI order");
			return new List<BuildDto>();
		}
	}

	/// <summary>
	/// Both services must resolve, otherwise the list is empty. A build whose DTO cannot be created
	/// is left out rather than failing the whole list.
	/// </summary>
	private async Task<BuildListDto> GetBuildListAsync()
	{
		using var scope = _scopeFactory.CreateScope();
		var buildService = scope.ServiceProvider.GetService<BuildService>();
		var buildSettingsService = scope.ServiceProvider.GetService<BuildSettingsService>();

		if (buildService != null && buildSettingsService != null)
		{
			var builds = new List<BuildDto>();
			var buildConfigs = buildService.GetBuildConfigurations();

			foreach (var buildName in buildConfigs.Keys)
			{
				var buildDto = await GetBuildDtoAsync(buildName, buildService);
				if (buildDto != null)
				{
					builds.Add(buildDto);
				}
			}

			return new BuildListDto
			{
				Builds = builds,
				TotalCount = builds.Count,
				RunningCount = builds.Count(b => b.IsRunning),
			};
		}

		return new BuildListDto { Builds = new List<BuildDto>() };
	}

	/// <summary>
	/// Returns true only when a watched parent build is running or waiting for its delay. Each of
	/// these returns false, so the build is not held back: a missing service, an unknown build, a
	/// parent without a manager, or an exception.
	/// </summary>
	private bool AreDependentBuildsStillActive(string buildName)
	{
		try
		{
			// Get the BuildService directly
			using var scope = _scopeFactory.CreateScope();
			var buildService = scope.ServiceProvider.GetService<BuildService>();

			if (buildService == null)
			{
				_logger.LogWarning("BuildService not available for dependency check");
				return false;
			}

			// Get build manager to check for parents
			var buildManagers = buildService.GetBuildManagers();
			if (!buildManagers.TryGetValue(buildName, out var buildManager))
			{
				_logger.LogDebug("Build manager not found for {BuildName}", buildName);
				return false;
			}

			// Check if this build watches any other build
			if (!buildManager.HasParentBuildInWatch())
			{
				_logger.LogDebug("Build {BuildName} does not watch other builds", buildName);
				return false;
			}

			// Check each parent build for this build manager
			var parentBuildNames = buildManager.GetParentBuildNames();
			foreach (var parentBuildName in parentBuildNames)
			{
				if (buildManagers.TryGetValue(parentBuildName, out var parentBuildManager))
				{
					if (parentBuildManager.IsRunning || parentBuildManager.IsWaitingForDelay)
					{
						_logger.LogInformation("Build {BuildName} is waiting for parent build {ParentBuildName} (Running: {IsRunning}, Waiting: {IsWaiting})",
							buildName, parentBuildName, parentBuildManager.IsRunning, parentBuildManager.IsWaitingForDelay);
						return true;
					}
				}
			}

			return false;
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Error checking dependent build status for {BuildName}", buildName);
			return false;
		}
	}

	/// <summary>
	/// Error and warning counts come only from files on disk, which are read only when the build is
	/// idle or unknown; a running build keeps zero counts. Returns null when the build has no
	/// configuration or creation fails.
	/// </summary>
	private async Task<BuildDto?> GetBuildDtoAsync(string buildName, BuildService buildService)
	{
		try
		{
			var buildInfo = buildService.GetActiveBuild(buildName);
			var buildConfig = buildService.GetBuildConfiguration(buildName);

			if (buildConfig == null)
				return null;

			var buildDto = new BuildDto
			{
				Name = buildName,
				Status = buildInfo?.IsRunning == true ? "Running" : "Idle",
				IsRunning = buildInfo?.IsRunning ?? false,
				LastTrigger = buildInfo?.LastTrigger ?? DateTime.MinValue,
				StartTime = buildInfo?.IsRunning == true ? buildInfo.LastTrigger : null,
				EndTime = buildInfo?.IsRunning == false ? buildInfo.LastTrigger : null,
				Display = buildConfig?.Display ?? "always",
				Autofix = buildConfig?.Autofix ?? "always"
			};

			// Load from disk if not running
			if (buildInfo?.IsRunning == false || buildInfo == null)
			{
				await LoadBuildResultsAsync(buildDto);
			}

			if (buildDto.StartTime != null && buildDto.EndTime != null)
			{
				buildDto.Duration = (long)(buildDto.EndTime.Value - buildDto.StartTime.Value).TotalMilliseconds;
			}

			return buildDto;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error creating BuildDto for {BuildName}", buildName);
			return null;
		}
	}

	/// <summary>
	/// Each file starts with a header line followed by the messages. For example, "3
	/// errors\nA\nB\nC" gives ErrorCount 3 and Errors "A\nB\nC". The header needs the plural
	/// suffix, so "1 error" is not recognised. In that case the whole file becomes the text and the
	/// count stays 0, which keeps the build out of selection. A missing file leaves both count and
	/// text unset.
	/// </summary>
	private async Task LoadBuildResultsAsync(BuildDto buildDto)
	{
		try
		{
			using var scope = _scopeFactory.CreateScope();
			var projectSettingsService = scope.ServiceProvider.GetRequiredService<ProjectSettingsService>();
			var projectRoot = projectSettingsService.GetProjectRoot();
			// Result files live in the brand folder's "build" path. For a build named app, the
			// errors file is <projectRoot>/<FolderName>/build/app.errors.txt.
			var buildSaveFolder = BrandService.GetConfigFilePath(projectRoot, "build");

			var errorsFile = Path.Combine(buildSaveFolder, $"{buildDto.Name}.errors.txt");
			var warningsFile = Path.Combine(buildSaveFolder, $"{buildDto.Name}.warnings.txt");
			var outputFile = Path.Combine(buildSaveFolder, $"{buildDto.Name}.output.txt");

			// Parse errors from file
			if (File.Exists(errorsFile))
			{
				var errorsContent = await File.ReadAllTextAsync(errorsFile);
				// Splitting on '\n' with empty entries removed drops blank lines. Lines from
				// "\r\n" files keep a trailing '\r'; only the header line is trimmed.
				var errorLines = errorsContent.Split('\n', StringSplitOptions.RemoveEmptyEntries);
				if (errorLines.Length > 0)
				{
					var firstLine = errorLines[0].Trim();
					// Extract error count from "X errors" line
					if (firstLine.EndsWith(" errors"))
					{
						// A header ending in " errors" with a non-numeric prefix is still dropped
						// from the text, while the count stays 0.
						if (int.TryParse(firstLine.Replace(" errors", ""), out int errorCount))
						{
							buildDto.ErrorCount = errorCount;
						}
						buildDto.Errors = string.Join('\n', errorLines.Skip(1)); // Skip first line
					}
					else
					{
						buildDto.Errors = errorsContent;
					}
				}
				else
				{
					buildDto.Errors = string.Empty;
				}
			}

			// Parse warnings from file
			if (File.Exists(warningsFile))
			{
				var warningsContent = await File.ReadAllTextAsync(warningsFile);
				var warningLines = warningsContent.Split('\n', StringSplitOptions.RemoveEmptyEntries);
				if (warningLines.Length > 0)
				{
					var firstLine = warningLines[0].Trim();
					// Extract warning count from "X warnings" line
					if (firstLine.EndsWith(" warnings"))
					{
						if (int.TryParse(firstLine.Replace(" warnings", ""), out int warningCount))
						{
							buildDto.WarningCount = warningCount;
						}
						buildDto.Warnings = string.Join('\n', warningLines.Skip(1)); // Skip first line
					}
					else
					{
						buildDto.Warnings = warningsContent;
					}
				}
				else
				{
					buildDto.Warnings = string.Empty;
				}
			}

			// Load output - should contain the full output
			if (File.Exists(outputFile))
			{
				buildDto.Output = await File.ReadAllTextAsync(outputFile);
			}

			// Errors outrank warnings, and warnings outrank plain output. Text alone, without a
			// parsed count, is enough to set each status.
			if (buildDto.ErrorCount > 0 || !string.IsNullOrEmpty(buildDto.Errors))
			{
				buildDto.Status = "Failed";
			}
			else if (buildDto.WarningCount > 0 || !string.IsNullOrEmpty(buildDto.Warnings))
			{
				buildDto.Status = "Warning";
			}
			else if (!string.IsNullOrEmpty(buildDto.Output))
			{
				buildDto.Status = "Success";
			}
			else
			{
				buildDto.Status = "Idle";
			}
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Error loading build results for {BuildName}", buildDto.Name);
		}
	}

	/// <summary>
	/// Returns the chat id the log was queued to, or -1 when there is no chat or the same errors
	/// are already there. Clients get autofixChatCreated before the enqueue, so they are notified
	/// even if enqueueing then fails.
	/// </summary>
	private async Task<int> CreateErrorAutomationChatAsync(BuildDto build)
	{
		// Simple message with error content and instructions for Claude Code
		var errorMessage = $@"```build.log
{build.Errors}
```";

		// Get the last active chat (most recent chat with activity)
		var chatId = GetLastActiveChatId();

		if (!chatId.HasValue)
		{
			_logger.LogWarning("No active chat found for automated error fix");
			return -1;
		}

		// Check if the last messages already contain similar error content to prevent duplicates
		if (_chatService.HasSimilarContentInRecentMessages(chatId.Value, build.Errors, isWarning: false))
		{
			// Each pass re-reads the same files. Without this check, an unchanged error log would
			// be queued again on every tick while the chat is idle.
			_logger.LogInformation("Skipping duplicate error automation - same errors already in chat {ChatId}", chatId);
			return -1;
		}

		// Add message to existing chat
		_logger.LogInformation("Adding automated error fix to existing chat {ChatId}", chatId);

		// Broadcast notification that automated error chat was created
		await _hubContext.Clients.All.SendAsync("autofixChatCreated", new
		{
			chatId = chatId.Value,
			buildName = build.Name,
			type = "errors"
		});

		try
		{
			using var scope = _scopeFactory.CreateScope();
			var messageQueue = scope.ServiceProvider.GetService<MessageQueueProcessingService>();
			var eventBroadcastService = scope.ServiceProvider.GetService<EventBroadcastService>();

			if (messageQueue != null)
			{
				await messageQueue.EnqueueMessageForceQueueAsync(chatId.Value, errorMessage, string.Empty);

				// Broadcast the MessageQueued event (not processing started - Claude should be idle)
				var queuedMessages = await messageQueue.GetQueuedMessagesAsync(chatId.Value);
				await eventBroadcastService!.BroadcastQueuedMessagesUpdateAsync(chatId.Value, queuedMessages);
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to enqueue automation message for chat {ChatId}", chatId);
		}

		return chatId.Value;
	}




	/// <summary>
	/// Relies on GetChatList listing the most recent chat first. An empty list or an exception
	/// returns null.
	/// </summary>
	private int? GetLastActiveChatId()
	{
		try
		{
			// Get the first (most recent) chat from the chat list
			var chatList = _chatService.GetChatList();
			if (chatList == null || !chatList.Any())
			{
				_logger.LogWarning("No chats found in database");
				return null;
			}

			var lastChat = chatList.First();
			_logger.LogInformation("Found last active chat {ChatId}: {Title}", lastChat.Id, lastChat.Title);

			return lastChat.Id;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to get last active chat");
			return null;
		}
	}

	/// <summary>
	/// Same flow as the error path, except that an instruction line is appended to the log and the
	/// notification type is "warnings".
	/// </summary>
	private async Task<int> CreateWarningAutomationChatAsync(BuildDto build)
	{
		// Simple message with warning content and instructions for Claude Code
		var warningMessage = $@"```build.log
{build.Warnings}
```

fix warnings, don't ignore them";

		// Get the last active chat (most recent chat with activity)
		var chatId = GetLastActiveChatId();

		if (!chatId.HasValue)
		{
			_logger.LogWarning("No active chat found for automated warning fix");
			return -1;
		}

		// Check if the last messages already contain similar warning content to prevent duplicates
		if (_chatService.HasSimilarContentInRecentMessages(chatId.Value, build.Warnings, isWarning: true))
		{
			_logger.LogInformation("Skipping duplicate warning automation - same warnings already in chat {ChatId}", chatId);
			return -1;
		}

		// Add message to existing chat
		_logger.LogInformation("Adding automated warning fix to existing chat {ChatId}", chatId);

		// Broadcast notification that automated warning chat was created
		await _hubContext.Clients.All.SendAsync("autofixChatCreated", new
		{
			chatId = chatId.Value,
			buildName = build.Name,
			type = "warnings"
		});

		try
		{
			using var scope = _scopeFactory.CreateScope();
			var messageQueue = scope.ServiceProvider.GetService<MessageQueueProcessingService>();
			var eventBroadcastService = scope.ServiceProvider.GetService<EventBroadcastService>();

			if (messageQueue != null)
			{
				await messageQueue.EnqueueMessageForceQueueAsync(chatId.Value, warningMessage, string.Empty);

				// Broadcast the MessageQueued event (not processing started - Claude should be idle)
				var queuedMessages = await messageQueue.GetQueuedMessagesAsync(chatId.Value);
				await eventBroadcastService!.BroadcastQueuedMessagesUpdateAsync(chatId.Value, queuedMessages);
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to enqueue automation message for chat {ChatId}", chatId);
		}

		return chatId.Value;
	}

	/// <summary>
	/// A chat counts as automated only when its title ends with "[automated]". A missing chat or a
	/// failed lookup counts as not automated.
	/// </summary>
	private Task<bool> IsAutomationChatAsync(int chatId)
	{
		try
		{
			var chat = _chatService.GetChatById(chatId);
			if (chat == null) return Task.FromResult(false);

			// Automation chats have an [automated] suffix in the title
			return Task.FromResult(chat.Title.EndsWith("[automated]"));
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to check if chat {ChatId} is an automation chat", chatId);
			return Task.FromResult(false);
		}
	}

	/// <summary>
	/// The setting is saved first, so the next tick's IsAutomationEnabled check agrees with the new
	/// interval. When enabling, one pass runs before this method returns, independent of the timer.
	/// </summary>
	public async Task SetEnabledAsync(bool enabled)
	{
		await _settingsService.SetSettingAsync("autoFixMode", enabled);

		// Update timer interval immediately - no restart needed for Elapsed event
		var settings = await GetAutoFixSettings();
		// Must match ConfigureTimerAsync: 1000 ms while disabled. Setting Interval on a running
		// System.Timers.Timer restarts its count, so the next tick is a full interval away.
		_timer.Interval = enabled ? settings.TimerIntervalMs : 1000;

		// Broadcast automation status change to all clients
		await _hubContext.Clients.All.SendAsync("autofixStatusChanged", enabled);

		// If enabling automation, immediately check for ready builds
		if (enabled)
		{
			_logger.LogInformation("Automation enabled - triggering immediate processing");
			await ProcessBuildsWithIssuesAsync();
		}

		_logger.LogInformation("Automation mode set to: {Enabled}, timer interval: {Interval}ms",
			enabled, _timer.Interval);
	}

	public async Task<bool> GetStatusAsync()
	{
		return await IsAutomationEnabled();
	}

	public async Task ManualTriggerProcessing()
	{
		await ProcessBuildsWithIssuesAsync();
	}

	public Task<int> ManuallyTriggerCompletedChatCheck()
	{
		// This method is a placeholder for manual testing or admin functions
		return Task.FromResult(0);
	}

	/// <summary>
	/// Only chats marked automated by their title are stopped. A failure on one chat is logged and
	/// the rest are still stopped.
	/// </summary>
	public async Task StopAllAutomationInstancesAsync()
	{
		var activeChatIds = _claudeCodeInstanceManager.GetActiveChatIds().ToList();
		foreach (var chatId in activeChatIds)
		{
			var isAutomationChat = await IsAutomationChatAsync(chatId);

			if (isAutomationChat)
			{
				try
				{
					await _claudeCodeInstanceManager.StopInstanceAsync(chatId);
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "Failed to stop automation chat instance {ChatId}", chatId);
				}
			}
		}
	}

	// Clean up stale instances that don't represent active Claude processes
	public Task<string> ForceCleanupStaleInstancesAsync()
	{
		// ToList takes a snapshot, so removing instances inside the loop does not change what is
		// being enumerated.
		var activeInstances = _claudeCodeInstanceManager.GetActiveChatIds().ToList();
		int cleanedUp = 0;
		int deadProcesses = 0;

		foreach (var chatId in activeInstances)
		{
			var chat = _chatService.GetChatById(chatId);
			// A deleted chat counts as stale, and a live chat with a dead process counts as dead;
			// each instance is counted once. With one deleted chat and two dead processes, the
			// result reads "Cleaned up 1 stale + 2 dead process instances".
			var actuallyRunning = IsProcessActuallyRunning(chatId);

			// If chat no longer exists, remove instance
			if (chat == null)
			{
				try
				{
					_claudeCodeInstanceManager.RemoveInstance(chatId);
					cleanedUp++;
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "Failed to remove stale instance for chat {ChatId}", chatId);
				}
				continue;
			}

			// If chat exists but process is dead, remove instance
			if (!actuallyRunning)
			{
				try
				{
					_claudeCodeInstanceManager.RemoveInstance(chatId);
					deadProcesses++;
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "Failed to remove dead process instance for chat {ChatId}", chatId);
				}
			}
		}

		return Task.FromResult($"Cleaned up {cleanedUp} stale + {deadProcesses} dead process instances");
	}

	/// <summary>
	/// "warnings" also admits builds with errors, "errors" needs at least one error, and unknown
	/// values act as "always". For example, with 0 errors and 4 warnings, "errors" gives false and
	/// "warnings" gives true.
	/// </summary>
	private static bool ShouldParticipateInAutofix(string mode, int errorCount, int warningCount)
	{
		return mode switch
		{
			"never" => false,
			"errors" => errorCount > 0,
			"warnings" => errorCount > 0 || warningCount > 0,
			"always" => true,
			_ => true // Default to "always" for unknown values
		};
	}
}
