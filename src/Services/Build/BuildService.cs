/*
 * Holds the set of configured builds and the config-file validation builds, with one manager
 * object per build, and routes their status events to SignalR clients and deploys. Loading reads
 * build.yml through the settings service and keeps builds in the settings' build order. It then
 * disposes and recreates every build manager, recreates validation managers for config files that
 * exist, and triggers all validations. Managers report back through OnBuildStatusUpdated and
 * OnValidationBuildStatusUpdated, which push updates on background tasks; finished or failed
 * builds also notify the deploy service. The public trigger and query methods look managers up by
 * build name or by config file name.
 */
using System.Collections.Concurrent;
using Code.Services.Deploy;
using Microsoft.Extensions.Logging;

namespace Code.Services.Build;

public class BuildService : BackgroundService
{
    private readonly string _buildConfigPath;
    private readonly BuildSettingsService _buildSettingsService;
    private readonly ILogger<BuildService> _logger;
    private readonly ProjectSettingsService _projectSettingsService;
    private readonly IServiceProvider _serviceProvider;
    private readonly SourceService _sourceService;

    /// <summary>
    /// Plain dictionary of configurations in build order, cleared and refilled by each load. Only
    /// ReloadBuildConfiguration takes _buildLock around that, and GetBuildConfigurations hands out
    /// this same instance.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, BuildConfiguration> _buildConfigurations = new();
    /// <summary>
    /// Serialises configuration reloads so two reloads cannot interleave their clearing and
    /// refilling.
    /// </summary>
    private readonly System.Threading.Lock _buildLock = new();

    /// <summary>
    /// Keyed by build name; concurrent because triggers and queries can run while a reload removes
    /// and adds managers.
    /// </summary>
    private readonly ConcurrentDictionary<string, BuildManager> _buildManagers = new();

    /// <summary>
    /// Keyed by config file name, which is also the name each validation manager is given.
    /// </summary>
    private readonly ConcurrentDictionary<string, ValidationBuildManager> _validationBuildManagers = new();

    public BuildService(
        ILogger<BuildService> logger,
        BuildSettingsService buildSettingsService,
        ProjectSettingsService projectSettingsService,
        IServiceProvider serviceProvider,
        SourceService sourceService)
    {
        this._logger = logger;
        this._buildSettingsService = buildSettingsService;
        this._projectSettingsService = projectSettingsService;
        this._serviceProvider = serviceProvider;
        this._sourceService = sourceService;

        // Both paths come from the project root. The build directory is created up front (a no-op
        // if it exists), and configuration is loaded before the hosted service starts running.
        var projectRoot = projectSettingsService.GetProjectRoot();
        this._buildConfigPath = BrandService.GetConfigFilePath(projectRoot, "build.yml");
        var buildDirectory = BrandService.GetConfigFilePath(projectRoot, "build");
        Directory.CreateDirectory(buildDirectory);

        this.LoadBuildConfiguration();
    }

    public void ReloadBuildConfiguration()
    {
        // The whole reload runs under the lock; the broadcast below is only queued on the thread
        // pool and not awaited, so the lock is not held while clients are notified.
        using (this._buildLock.EnterScope())
        {
            this._logger.LogInformation("Reloading build configuration due to file change");
            this.LoadBuildConfigurationInternal();

            // Broadcast updated build list to SignalR clients
            _ = Task.Run(async () =>
            {
                // Small delay to ensure configurations are fully reloaded
                await Task.Delay(200);
                // Errors are caught inside the task because nothing awaits it to observe them.
                try
                {
                    // Resolved on each use rather than injected; if it is not registered, the
                    // broadcast is skipped without logging.
                    var buildSignalRService = this._serviceProvider.GetService<BuildSignalRService>();
                    if (buildSignalRService != null)
                    {
                        await buildSignalRService.BroadcastBuildListAsync();
                        this._logger.LogInformation("Broadcasted build list update after configuration reload");
                    }
                }
                catch (Exception ex)
                {
                    this._logger.LogError(ex, "Failed to broadcast build list after configuration reload");
                }
            });
        }
    }

    private void LoadBuildConfiguration()
    {
        // The constructor path takes no lock, unlike ReloadBuildConfiguration.
        this.LoadBuildConfigurationInternal();
    }

    private void LoadBuildConfigurationInternal()
    {
        try
        {
            // With no build.yml, every build manager is disposed and removed, leaving no builds;
            // validation managers are left untouched in this branch.
            if (!File.Exists(this._buildConfigPath))
            {
                this._logger.LogWarning("Build configuration file not found at {Path}", this._buildConfigPath);
                this._buildConfigurations.Clear();
                foreach (var buildManager in this._buildManagers.Values)
                {
                    buildManager.Dispose();
                }

                this._buildManagers.Clear();
                return;
            }

            // Parse build.yml using BuildSettingsService which uses YamlDotNet
            var allBuilds = this._buildSettingsService.GetBuildConfigurations();
            // Cleared only after GetBuildConfigurations has returned, so an exception there leaves
            // the previous configurations in place.
            this._buildConfigurations.Clear();

            // Get build order from the settings file (preserves dependency order)
            var buildOrder = this._buildSettingsService.GetBuildOrder();

            // Add builds from settings in build order (this defines build sequence)
            foreach (var buildName in buildOrder)
            {
                // Only names that appear both in the build order and in the parsed builds are
                // kept; a parsed build absent from the order list is not loaded.
                if (allBuilds.TryGetValue(buildName, out var config))
                {
                    this._buildConfigurations[buildName] = config;
                    this._logger.LogDebug(
                        "Loaded build configuration '{Name}': Path={Path}, Command={Command}, Delay={Delay}s, Timeout={Timeout}s",
                        buildName, config.Path, config.Command, config.Delay, config.Timeout);
                }
            }

            // Recreate build managers for all builds
            this.CreateBuildManagers();

            // Create validation build managers for config files
            this.CreateValidationBuildManagers();

            // Trigger all validation builds to ensure proper startup
            // This protects against race conditions between build service initialization and schema updater
            this.TriggerAllValidationBuilds();

            this._logger.LogInformation(
                "Loaded {Count} build configurations from build.yml using YamlDotNet parser in dependency order",
                this._buildConfigurations.Count);
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed, so construction and reload never throw; state
            // then reflects only the steps finished before the failure.
            this._logger.LogError(ex, "Failed to load build configuration");
        }
    }

    private void CreateBuildManagers()
    {
        // Every existing manager is disposed and replaced, even for builds whose configuration did
        // not change, so nothing held inside a manager carries over a reload.
        var projectRoot = this._projectSettingsService.GetProjectRoot();

        // Clear existing build managers
        var oldKeys = new List<string>(this._buildManagers.Keys);
        // Iterates a copy of the keys and removes each one with TryRemove, so only the call that
        // actually removed a manager disposes it.
        foreach (var key in oldKeys)
        {
            if (this._buildManagers.TryRemove(key, out var oldManager))
            {
                oldManager.Dispose();
                this._logger.LogDebug("Disposed build manager for " + key);
            }
        }

        // Create new build managers for all builds
        foreach (var kvp in this._buildConfigurations)
        {
            var buildName = kvp.Key;
            var config = kvp.Value;

            // GetRequiredService throws if the logger type is not registered; the catch in
            // LoadBuildConfigurationInternal then logs it.
            var buildParserLogger = this._serviceProvider.GetRequiredService<ILogger<BuildParser>>();
            var gitIgnoreParserLogger = this._serviceProvider.GetRequiredService<ILogger<GitIgnoreParser>>();
            // Each manager gets this service and the OnBuildStatusUpdated callback, through which
            // it reports status changes as event type strings.
            var buildManager = new BuildManager(
                buildName,
                config,
                projectRoot,
                this._logger,
                this.OnBuildStatusUpdated,
                buildParserLogger,
                gitIgnoreParserLogger,
                this,
                this._sourceService,
                config.Replacements // Pass replacements
            );

            this._buildManagers.TryAdd(buildName, buildManager);
            this._logger.LogDebug("Created new build manager for " + buildName);
        }

        this._logger.LogDebug($"Build managers count: {this._buildManagers.Count}");
    }

    private void OnBuildStatusUpdated(string buildName, BuildManager buildManager, string eventType)
    {
        // Called by a build manager on each status change. The SignalR work is queued to a
        // background task, while the deploy notification below runs synchronously on the caller's
        // thread.
        this._logger.LogInformation(
            "Build {BuildName} status: {EventType} (Running: {IsRunning})",
            buildName, eventType, buildManager.IsRunning);

        try
        {
            var buildSignalRService = this._serviceProvider.GetService<BuildSignalRService>();
            if (buildSignalRService != null)
            {
                // Not awaited, so the reporting manager is not held up by client delivery.
                _ = Task.Run(async () =>
                {
                    // Send individual build status update first
                    await buildSignalRService.OnBuildStatusUpdated(buildName, buildManager, eventType);

                    // Also send updated build list - this ensures new builds appear in the UI immediately
                    // and not just after the next build list refresh interval
                    // Send updated build list AFTER the event is processed
                    // For completion/success events, don't send if still running
                    if (!buildManager.IsRunning)
                    {
                        // The list is rebroadcast only for the three terminal event types and only
                        // once the manager no longer reports running; the 500 ms wait comes first
                        // so the list shows the finished state.
                        if (eventType == "buildCompleted" || eventType == "buildCompletedWithWarnings" ||
                            eventType == "buildFailed")
                        {
                            // Small delay to ensure the build state is fully updated
                            await Task.Delay(500);
                            await buildSignalRService.BroadcastBuildListAsync();
                        }
                    }
                });
            }
            else
            {
                this._logger.LogWarning("BuildSignalRService not found in service provider");
            }
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Could not broadcast build status update for " + buildName);
        }

        // Notify deploys of build completion
        if (eventType == "buildCompleted" || eventType == "buildCompletedWithWarnings" || eventType == "buildFailed")
        {
            // The same three terminal events, checked here regardless of IsRunning, tell
            // DeployService which build finished and how.
            this._logger.LogInformation(
                "Build {BuildName} completed, notifying deploys",
                buildName);
            try
            {
                // Resolved per call; if it is missing, the notification is only logged as a
                // warning.
                var deployService = this._serviceProvider.GetService<DeployService>();
                if (deployService is not null)
                {
                    this._logger.LogInformation(
                        "Notifying deploys of build completion for {BuildName}",
                        buildName);
                    deployService.NotifyDeploysOfBuildCompletion(buildName, eventType);
                }
                else
                {
                    this._logger.LogWarning(
                        "DeployService not found for build {BuildName}",
                        buildName);
                }
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "Failed to notify deploys of build completion for {BuildName}", buildName);
            }
        }
    }

    /// <summary>
    ///     Get all build managers
    /// </summary>
    public IReadOnlyDictionary<string, BuildManager> GetBuildManagers()
    {
        // Returns the live concurrent dictionary as a read-only view, so callers see managers
        // added or removed by later reloads.
        return this._buildManagers;
    }

    /// <summary>
    ///     Get all validation build managers
    /// </summary>
    public IReadOnlyDictionary<string, ValidationBuildManager> GetValidationBuildManagers()
    {
        return this._validationBuildManagers;
    }

    /// <summary>
    ///     Trigger a specific build
    /// </summary>
    public void TriggerBuildPublic(string buildName)
    {
        // An unknown name is logged and ignored rather than thrown.
        if (this._buildManagers.TryGetValue(buildName, out var buildManager))
        {
            buildManager.TriggerBuild();
        }
        else
        {
            this._logger.LogWarning("Build manager not found for " + buildName);
        }
    }

    /// <summary>
    ///     Trigger a rebuild (clean + build) for a specific build
    /// </summary>
    public void TriggerRebuildPublic(string buildName)
    {
        // The log records whether the name was found before the rebuild is attempted.
        this._logger.LogInformation("TriggerRebuildPublic: build={BuildName}, found={Found}",
            buildName, this._buildManagers.ContainsKey(buildName));

        if (this._buildManagers.TryGetValue(buildName, out var buildManager))
        {
            buildManager.TriggerRebuild();
        }
        else
        {
            this._logger.LogWarning("Build manager not found for " + buildName);
        }
    }

    /// <summary>
    ///     Trigger a validation build for a config file
    /// </summary>
    public void TriggerValidationBuild(string configFileName)
    {
        // A missing manager is created on demand. Creation can still be skipped when
        // ConfigValidationService is absent or the file does not exist, hence the second lookup.
        if (this._validationBuildManagers.TryGetValue(configFileName, out var manager))
        {
            this._logger.LogInformation("Triggering validation build for {ConfigFile}", configFileName);
            manager.TriggerValidation();
        }
        else
        {
            this._logger.LogDebug("No validation build manager for {ConfigFile}, creating and triggering", configFileName);
            // Create the validation build manager on demand if it doesn't exist
            this.CreateValidationBuildManager(configFileName);
            if (this._validationBuildManagers.TryGetValue(configFileName, out var newManager))
            {
                newManager.TriggerValidation();
            }
        }
    }

    /// <summary>
    ///     Set the parent chat ID for an active build (for tracking in chat history)
    /// </summary>
    public void SetBuildParentChatId(string buildName, int? parentChatId)
    {
        // An unknown build name is ignored without logging.
        if (this._buildManagers.TryGetValue(buildName, out var buildManager))
        {
            buildManager.SetParentChatId(parentChatId);
        }
    }

    /// <summary>
    ///     Execute a Prompt build with chat transcript
    ///     Delegates to ChatBuildService which handles the actual execution
    /// </summary>
    public async Task ExecuteChatBuildPublic(string buildName, BuildConfiguration config, string chatTranscriptPath,
        int? parentChatId = null)
    {
        // Passes CancellationToken.None, so the awaited execution cannot be cancelled through this
        // call.
        var chatBuildService = this._serviceProvider.GetService<ChatBuildService>();
        if (chatBuildService == null)
        {
            this._logger.LogError("ChatBuildService not found in service provider for build {BuildName}", buildName);
            return;
        }

        await chatBuildService.ExecutePromptBuildAsync(buildName, config, chatTranscriptPath, parentChatId,
            CancellationToken.None);
    }

    /// <summary>
    ///     Update the chat transcript path for an active build
    /// </summary>
    public void SetBuildChatTranscriptPath(string buildName, string? transcriptPath)
    {
        if (this._buildManagers.TryGetValue(buildName, out var buildManager))
        {
            buildManager.SetCurrentChatTranscriptPath(transcriptPath);
        }
    }

    /// <summary>
    ///     Get list of currently active builds
    /// </summary>
    public Dictionary<string, BuildInfo> GetActiveBuilds()
    {
        // Builds fresh BuildInfo snapshots on each call, each with a newly created
        // CancellationTokenSource; changing them does not affect the managers.
        var result = new Dictionary<string, BuildInfo>();
        foreach (var kvp in this._buildManagers)
        {
            result[kvp.Key] = new BuildInfo
            {
                Name = kvp.Value.Name,
                IsRunning = kvp.Value.IsRunning,
                LastTrigger = kvp.Value.LastTrigger,
                CancellationTokenSource = new CancellationTokenSource()
            };
        }

        return result;
    }

    /// <summary>
    ///     Get active build info by name
    /// </summary>
    public BuildInfo? GetActiveBuild(string buildName)
    {
        if (this._buildManagers.TryGetValue(buildName, out var buildManager))
        {
            return new BuildInfo
            {
                Name = buildManager.Name,
                IsRunning = buildManager.IsRunning,
                LastTrigger = buildManager.LastTrigger,
                CancellationTokenSource = new CancellationTokenSource()
            };
        }

        return null;
    }

    /// <summary>
    ///     Get all build configurations
    /// </summary>
    public Dictionary<string, BuildConfiguration> GetBuildConfigurations()
    {
        // Returns the live dictionary rather than a copy, so callers see it cleared and refilled
        // by reloads.
        return this._buildConfigurations;
    }

    /// <summary>
    ///     Get build configuration by name
    /// </summary>
    public BuildConfiguration? GetBuildConfiguration(string buildName)
    {
        // Returns null for an unknown name.
        this._buildConfigurations.TryGetValue(buildName, out var config);
        return config;
    }

    /// <summary>
    ///     Create validation build managers for config files
    /// </summary>
    private void CreateValidationBuildManagers()
    {
        var projectRoot = this._projectSettingsService.GetProjectRoot();
        var configValidationService = this._serviceProvider.GetService<ConfigValidationService>();

        // Clear existing validation build managers
        this._validationBuildManagers.Clear();

        // Existing validation managers are dropped before this availability check, so without
        // ConfigValidationService none remain.
        if (configValidationService == null)
        {
            this._logger.LogWarning("ConfigValidationService not available, skipping validation builds");
            return;
        }

        // CreateValidationBuildManager repeats the file existence check, so it is also safe to
        // call directly from TriggerValidationBuild.
        var validationDefinitions = ConfigValidationBuildProvider.GetAllDefinitions(projectRoot);
        foreach (var definition in validationDefinitions)
        {
            // Only create validation builds for files that exist
            var configPath = BrandService.GetConfigFilePath(projectRoot, definition.ConfigFileName);
            if (File.Exists(configPath))
            {
                this.CreateValidationBuildManager(definition.ConfigFileName);
            }
        }
    }

    /// <summary>
    ///     Create a single validation build manager on demand
    /// </summary>
    private void CreateValidationBuildManager(string configFileName)
    {
        var projectRoot = this._projectSettingsService.GetProjectRoot();
        var configValidationService = this._serviceProvider.GetService<ConfigValidationService>();

        if (configValidationService == null)
        {
            return;
        }

        // Only create validation builds for files that exist
        var configPath = BrandService.GetConfigFilePath(projectRoot, configFileName);
        if (!File.Exists(configPath))
        {
            return;
        }

        // Check if we already have one for this file
        if (this._validationBuildManagers.ContainsKey(configFileName))
        {
            return;
        }

        // The config file name serves both as the manager's name and as the file it validates.
        var manager = new ValidationBuildManager(
            configFileName,
            configFileName,
            configValidationService,
            projectRoot,
            this.OnValidationBuildStatusUpdated,
            this._logger
        );

        // If another thread added a manager for this file after the ContainsKey check, TryAdd
        // fails and this manager is not stored.
        this._validationBuildManagers.TryAdd(configFileName, manager);
        this._logger.LogDebug("Created validation build manager for {ConfigFile}", configFileName);
    }

    /// <summary>
    ///     Handle validation build status updates
    /// </summary>
    private void OnValidationBuildStatusUpdated(string buildName, ValidationBuildManager manager, string eventType)
    {
        // Validation results only refresh the build list; unlike regular builds, they do not
        // notify deploys.
        this._logger.LogInformation("Validation build {Name} status: {EventType}", buildName, eventType);

        try
        {
            var buildSignalRService = this._serviceProvider.GetService<BuildSignalRService>();
            if (buildSignalRService != null)
            {
                _ = Task.Run(async () =>
                {
                    await buildSignalRService.BroadcastBuildListAsync();
                });
            }
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Could not broadcast validation build status for {Name}", buildName);
        }
    }

    /// <summary>
    ///     Trigger all validation builds
    ///     This protects against race conditions between build service initialization
    ///     and config loading, changes, or schema updates
    /// </summary>
    private void TriggerAllValidationBuilds()
    {
        // Each trigger has its own try block, so one failing validation does not stop the rest.
        foreach (var kvp in this._validationBuildManagers)
        {
            try
            {
                kvp.Value.TriggerValidation();
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "Failed to trigger validation build for {ConfigFile}", kvp.Key);
            }
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        this._logger.LogInformation("BuildService started - BuildManagers handle their own file watching");

        // The loop only keeps the hosted service alive; building and file watching happen inside
        // the managers.
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(1000, stoppingToken);
        }

        // Clean up build managers
        foreach (var buildManager in this._buildManagers.Values)
        {
            buildManager.Dispose();
        }

        this._logger.LogInformation("BuildService stopped");
    }

    /// <summary>
    ///     Dispose resources
    /// </summary>
    public override void Dispose()
    {
        // Build managers are disposed, while validation managers are only removed from the
        // dictionary.
        foreach (var buildManager in this._buildManagers.Values)
        {
            buildManager.Dispose();
        }

        this._validationBuildManagers.Clear();

        base.Dispose();
    }
}

public class BuildSettings
{
    /// <summary>
    /// Build configurations keyed by build name.
    /// </summary>
    public Dictionary<string, BuildConfiguration> Build { get; set; } = new();
}
