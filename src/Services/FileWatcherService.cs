/*
 * Watches the project's config directory for *.yml and *.parser files, and the project and skills
 * repositories for any file change, and turns file-system events into settings reloads, validation
 * builds and SignalR broadcasts to all clients. The constructor starts the repository watchers at
 * once and subscribes one handler per config event; ExecuteAsync later creates the two
 * config-directory watchers and waits until the host stops. Config events are delayed briefly and
 * routed by HandleFileChange, by file name, to one of five events. Repository events resolve a
 * path relative to the repo root, send a per-file git status after 50 ms, then clear the git cache
 * and send a full-status notice after 500 ms.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Code.Hubs;
using Code.Services.Build;
using Code.Services.Deploy;

namespace Code.Services;

/// <summary>
/// Pairs one FileSystemWatcher with the repository label, root path and GitService used to report
/// status for it; disposing it disposes only the watcher, not the GitService.
/// </summary>
public class RepoWatcher : IDisposable
{
    /// <summary>
    /// Sent to clients as the "repository" field; set to "project" or "skills" by
    /// StartRepoWatchers.
    /// </summary>
    public string RepoName { get; set; } = "";
    public FileSystemWatcher? Watcher { get; set; }
    /// <summary>
    /// Base against which every event path is made relative before being passed to GitService and
    /// broadcast.
    /// </summary>
    public string RootPath { get; set; } = "";
    /// <summary>
    /// Built per repository by CreateGitServiceForPath and always set in AddRepoWatcher's
    /// initializer, which is why null! is used as the default.
    /// </summary>
    public GitService GitService { get; set; } = null!;

    public void Dispose()
    {
        Watcher?.Dispose();
    }
}

public class FileWatcherService : BackgroundService
{
    /// <summary>
    /// Raised only by HandleFileChange, with the file name exactly as the watcher reported it, not
    /// lowercased.
    /// </summary>
    public event ConfigurationFileChangedHandler? OnProjectYmlChanged;
    public event ConfigurationFileChangedHandler? OnBuildYmlChanged;
    public event ConfigurationFileChangedHandler? OnDeployYmlChanged;
    public event ConfigurationFileChangedHandler? OnSkillsYmlChanged;
    /// <summary>
    /// Shared by hooks.yml, mcp.yml, environments.yml and providers.yml, which get a validation
    /// build but no reload.
    /// </summary>
    public event ConfigurationFileChangedHandler? OnConfigFileChanged;

    private readonly IHubContext<SvelteChatHub> _hubContext;
    private readonly ILogger<FileWatcherService> _logger;
    private readonly ProjectSettingsService _projectSettingsService;
    private readonly BuildService _buildService;
    /// <summary>
    /// Filled only by AddRepoWatcher when a watcher is created without error, and disposed at the
    /// end of ExecuteAsync.
    /// </summary>
    private readonly List<RepoWatcher> _repoWatchers = new();

    /// <summary>
    /// settingsService, deployService and skillsSettingsService are not stored in fields; only the
    /// handler lambdas below capture them. Repository watchers start here, so git status broadcasts
    /// can begin before ExecuteAsync runs.
    /// </summary>
    public FileWatcherService(
        ILogger<FileWatcherService> logger,
        ProjectSettingsService projectSettingsService,
        SettingsService settingsService,
        BuildService buildService,
        DeployService deployService,
        IHubContext<SvelteChatHub> hubContext,
        IServiceProvider serviceProvider,
        SkillsSettingsService skillsSettingsService)
    {
        _logger = logger;
        _projectSettingsService = projectSettingsService;
        _hubContext = hubContext;
        _buildService = buildService;
        // Runs before the handlers below are subscribed; the events those handlers listen to are
        // raised only from the config watchers that ExecuteAsync creates later.
        StartRepoWatchers(serviceProvider);

        OnProjectYmlChanged += fileName =>
        {
            _logger.LogInformation("Project settings automatically updated due to project.yml change");
            settingsService.RefreshProjectSettings();
        };

        OnBuildYmlChanged += fileName =>
        {
            _logger.LogInformation("Build settings automatically updated due to build.yml change");
            buildService.ReloadBuildConfiguration();
            // The reload runs synchronously on the event thread; the validation build is queued
            // 300 ms later on the thread pool, and nothing observes exceptions from that
            // continuation.
            _ = Task.Delay(300).ContinueWith(_ => buildService.TriggerValidationBuild("build.yml"));
        };

        OnDeployYmlChanged += fileName =>
        {
            _logger.LogInformation("Deploy settings automatically updated due to deploy.yml change");
            deployService.ReloadDeployConfiguration();
        };

        // Being async, this handler returns to HandleFileChange at its first await, so the
        // broadcast and the validation build finish later.
        OnSkillsYmlChanged += async fileName =>
        {
            _logger.LogInformation("Skills settings automatically updated due to skills.yml change");

            // Clear cache first
            skillsSettingsService.ClearCache();

            // Broadcast settings changed event with new MD5
            await Task.Delay(50);
            // A failure to reload settings or to send is only logged; the validation build below
            // is still scheduled either way.
            try
            {
                var settings = await skillsSettingsService.GetSkillsSettingsAsync();
                // Carries the Md5 of the freshly loaded settings plus a UTC timestamp.
                await _hubContext.Clients.All.SendAsync("skillsSettingsChanged", new
                {
                    md5 = settings.Md5,
                    timestamp = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to broadcast skills settings change");
            }

            // Trigger validation build
            _ = Task.Delay(300).ContinueWith(_ => buildService.TriggerValidationBuild("skills.yml"));
        };

        // The changed file's own name is passed to the validation build, for example "mcp.yml".
        OnConfigFileChanged += fileName =>
        {
            _logger.LogInformation("Config file changed, triggering validation build for {FileName}", fileName);
            _ = Task.Delay(300).ContinueWith(_ => buildService.TriggerValidationBuild(fileName));
        };
    }

    /// <summary>
    /// Creates the config-directory watchers; when the derived config path is empty it returns at
    /// once and no config or parser events are ever raised.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var configPath = BrandService.GetConfigDirectory(_projectSettingsService.GetProjectRoot());

        if (string.IsNullOrEmpty(configPath))
        {
            return;
        }

        // FileSystemWatcher's constructor throws for a directory that does not exist, so the
        // directory is created first.
        if (!Directory.Exists(configPath))
        {
            Directory.CreateDirectory(configPath);
            _logger.LogInformation("Created {Folder} directory at {Path}", BrandService.Current.CurrentBrand.FolderName, configPath);
        }

        // Watches only top-level *.yml files; Changed and Created share one handler, and every
        // path ends in HandleFileChange.
        var fileWatcher = new FileSystemWatcher(configPath)
        {
            Filter = "*.yml",
            EnableRaisingEvents = true,
            IncludeSubdirectories = false
        };

        fileWatcher.Changed += OnFileChanged;
        fileWatcher.Created += OnFileChanged;
        fileWatcher.Deleted += OnFileDeleted;
        fileWatcher.Renamed += OnFileRenamed;

        _logger.LogInformation("WrapperFileWatcherService started watching {Path} for *.yml files", configPath);

        // A second watcher on the same directory for *.parser files; these bypass HandleFileChange
        // and go straight to a validation build.
        var parserWatcher = new FileSystemWatcher(configPath)
        {
            Filter = "*.parser",
            EnableRaisingEvents = true,
            IncludeSubdirectories = false
        };

        parserWatcher.Changed += OnParserFileChanged;
        parserWatcher.Created += OnParserFileChanged;
        parserWatcher.Deleted += OnParserFileDeleted;
        parserWatcher.Renamed += OnParserFileRenamed;

        _logger.LogInformation("Parser file watcher started watching {Path} for *.parser files", configPath);

        // Keeps the method, and the local watchers, alive; Task.Delay with the token ends the wait
        // early when the host stops.
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(1000, stoppingToken);
        }

        fileWatcher.Dispose();

        foreach (var watcher in _repoWatchers)
        {
            watcher?.Dispose();
        }
    }

    /// <summary>
    /// Fires for both creation and modification; after 100 ms it starts a validation build named
    /// after the file. The try covers only scheduling, not the delayed build.
    /// </summary>
    private void OnParserFileChanged(object sender, FileSystemEventArgs e)
    {
        try
        {
            _logger.LogInformation("Parser file changed: {Name}", e.Name);

            _ = Task.Delay(100).ContinueWith(_ =>
            {
                _buildService.TriggerValidationBuild(e.Name);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling parser file change for {Name}", e.Name);
        }
    }

    /// <summary>
    /// A deleted parser file still gets a validation build under its old name.
    /// </summary>
    private void OnParserFileDeleted(object sender, FileSystemEventArgs e)
    {
        try
        {
            _logger.LogInformation("Parser file deleted: {Name}", e.Name);

            _ = Task.Delay(100).ContinueWith(_ =>
            {
                _buildService.TriggerValidationBuild(e.Name);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling parser file deletion for {Name}", e.Name);
        }
    }

    /// <summary>
    /// Starts two builds in one continuation, first for the new name and then for the old one.
    /// </summary>
    private void OnParserFileRenamed(object sender, RenamedEventArgs e)
    {
        try
        {
            _logger.LogInformation("Parser file renamed from {OldName} to {Name}", e.OldName, e.Name);

            _ = Task.Delay(100).ContinueWith(_ =>
            {
                _buildService.TriggerValidationBuild(e.Name);
                _buildService.TriggerValidationBuild(e.OldName);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling parser file rename");
        }
    }

    /// <summary>
    /// The project root is always watched; .claude/skills is checked once here, so a skills folder
    /// created after construction gets no watcher.
    /// </summary>
    private void StartRepoWatchers(IServiceProvider serviceProvider)
    {
        // Start watcher for the main project repository
        var projectRoot = _projectSettingsService.GetProjectRoot();
        var projectGitService = CreateGitServiceForPath(projectRoot, serviceProvider);
        AddRepoWatcher("project", projectRoot, projectGitService);

        // Start watcher for the .claude/skills repository
        var skillsPath = Path.Combine(projectRoot, ".claude", "skills");
        if (Directory.Exists(skillsPath))
        {
            var skillsGitService = CreateGitServiceForPath(skillsPath, serviceProvider);
            AddRepoWatcher("skills", skillsPath, skillsGitService);
        }
        else
        {
            _logger.LogWarning("Skills repository not found at {Path}, skipping watcher", skillsPath);
        }
    }

    /// <summary>
    /// Builds a GitService outside the container for one repository path. The in-memory source is
    /// added after the app configuration, so its RepositoryPath overrides any existing value; every
    /// other setting comes through unchanged.
    /// </summary>
    private GitService CreateGitServiceForPath(string repoPath, IServiceProvider serviceProvider)
    {
        var logger = serviceProvider.GetRequiredService<ILogger<GitService>>();
        var workspaceService = serviceProvider.GetRequiredService<WorkspaceService>();
        var configuration = serviceProvider.GetRequiredService<IConfiguration>();

        var configBuilder = new ConfigurationBuilder()
            .AddConfiguration(configuration)
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["RepositoryPath"] = repoPath
            });
        var config = configBuilder.Build();

        var projectSettingsService = serviceProvider.GetRequiredService<ProjectSettingsService>();
        var gitService = new GitService(logger, workspaceService, config, projectSettingsService, BrandService.Current);
        return gitService;
    }

    /// <summary>
    /// Watches every file under rootPath recursively for name, size and last-write changes. If
    /// creating the watcher throws, for example on a missing root, the error is logged and the
    /// repository is not added to _repoWatchers.
    /// </summary>
    private void AddRepoWatcher(string repoName, string rootPath, GitService gitService)
    {
        try
        {
            var watcher = new FileSystemWatcher(rootPath)
            {
                Filter = "*.*",
                EnableRaisingEvents = true,
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };

            var repoWatcher = new RepoWatcher
            {
                RepoName = repoName,
                Watcher = watcher,
                RootPath = rootPath,
                GitService = gitService
            };

            // Each lambda captures this repository's RepoWatcher so handlers know which root and
            // GitService to use; the sender is ignored.
            watcher.Changed += (sender, e) => OnRepoFileChanged(repoWatcher, e);
            watcher.Created += (sender, e) => OnRepoFileChanged(repoWatcher, e);
            watcher.Deleted += (sender, e) => OnRepoFileChanged(repoWatcher, e);
            watcher.Renamed += (sender, e) => OnRepoFileRenamed(repoWatcher, e);

            _repoWatchers.Add(repoWatcher);

            _logger.LogInformation("Repo file watcher started for {Repo} monitoring {Path} for git status updates", repoName, rootPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start file watcher for repo {Repo}", repoName);
        }
    }

    /// <summary>
    /// Handles Created and Changed for *.yml; with subdirectories off, e.Name is a bare file name
    /// such as "build.yml". Routing waits 100 ms on the thread pool.
    /// </summary>
    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        try
        {
            _logger.LogInformation("File system event detected: {EventType} for {Name}", e.ChangeType, e.Name);

            _ = Task.Delay(100).ContinueWith(_ =>
            {
                HandleFileChange(e.Name);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling file change for {Name}", e.Name);
        }
    }

    /// <summary>
    /// A deletion follows the same route as a change, so deleting project.yml still raises
    /// OnProjectYmlChanged and a refresh.
    /// </summary>
    private void OnFileDeleted(object sender, FileSystemEventArgs e)
    {
        try
        {
            _logger.LogDebug("File deleted: {Name}", e.Name);

            _ = Task.Delay(100).ContinueWith(_ =>
            {
                HandleFileChange(e.Name);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling file deletion for {Name}", e.Name);
        }
    }

    /// <summary>
    /// Unlike change and delete, a rename is routed at once with no delay. Renaming build.yml to
    /// build.yml.bak sends "build.yml.bak" to the ignored default case and "build.yml" to
    /// OnBuildYmlChanged.
    /// </summary>
    private void OnFileRenamed(object sender, RenamedEventArgs e)
    {
        try
        {
            _logger.LogDebug("File renamed from {OldName} to {Name}", e.OldName, e.Name);
            HandleFileChange(e.Name);
            HandleFileChange(e.OldName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling file rename from {OldName} to {Name}", e.OldName, e.Name);
        }
    }

    /// <summary>
    /// Never awaits at its own level: it starts two thread-pool tasks and returns. Each event
    /// yields both broadcasts with no merging, so a burst of three saves sends six messages.
    /// </summary>
    private async void OnRepoFileChanged(RepoWatcher repoWatcher, FileSystemEventArgs e)
    {
        try
        {
            // With root /repo and FullPath /repo/src/a.cs this gives src/a.cs, the path used both
            // for the git lookup and in the message.
            var relativePath = Path.GetRelativePath(repoWatcher.RootPath, e.FullPath);

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(50);

                    // A null result is sent as a null fileStatus and logged as "clean".
                    var fileStatus = await repoWatcher.GitService.GetStatusForFileAsync(relativePath);

                    // changeType is the lowercased WatcherChangeTypes name, such as "changed",
                    // "created" or "deleted".
                    await _hubContext.Clients.All.SendAsync("gitFileStatusUpdated", new
                    {
                        type = "gitFileStatusUpdated",
                        repository = repoWatcher.RepoName,
                        timestamp = DateTime.UtcNow,
                        reason = "fileSystemChange",
                        filePath = relativePath,
                        changeType = e.ChangeType.ToString().ToLowerInvariant(),
                        fileStatus = fileStatus != null ? new
                        {
                            path = fileStatus.Path,
                            status = fileStatus.Status,
                            staged = fileStatus.Staged
                        } : null
                    });

                    _logger.LogDebug("Immediate git file status update sent for {Repo}: {Path}, Status: {Status}",
                        repoWatcher.RepoName, relativePath, fileStatus?.Status ?? "clean");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error getting/broadcasting immediate file status for {Repo} {Path}", repoWatcher.RepoName, relativePath);
                }
            });

            _ = Task.Run(async () =>
            {
                try
                {
                    // Runs 450 ms after the per-file lookup's delay, so the per-file message
                    // normally arrives first.
                    await Task.Delay(500);

                    // The cache is cleared before gitStatusUpdated goes out, so a status request
                    // made after the message follows the invalidation.
                    repoWatcher.GitService.InvalidateCache();
                    await _hubContext.Clients.All.SendAsync("gitStatusUpdated", new
                    {
                        type = "gitStatusUpdated",
                        repository = repoWatcher.RepoName,
                        timestamp = DateTime.UtcNow,
                        reason = "fileSystemChange",
                        filePath = relativePath,
                        changeType = e.ChangeType.ToString().ToLowerInvariant()
                    });

                    _logger.LogDebug("Full git status update broadcast for {Repo} file system change: {Path}",
                        repoWatcher.RepoName, relativePath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error broadcasting git status update for {Repo} file system change", repoWatcher.RepoName);
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling repo file change for {Repo}", repoWatcher.RepoName);
        }
    }

    /// <summary>
    /// Same two-stage pattern as OnRepoFileChanged, but both the new and old relative paths are
    /// looked up and sent, with changeType fixed to "renamed".
    /// </summary>
    private async void OnRepoFileRenamed(RepoWatcher repoWatcher, RenamedEventArgs e)
    {
        try
        {
            var relativePath = Path.GetRelativePath(repoWatcher.RootPath, e.FullPath);
            var oldRelativePath = Path.GetRelativePath(repoWatcher.RootPath, e.OldFullPath);

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(50);

                    // The two lookups run one after the other; either may be null and is then sent
                    // as null.
                    var newFileStatus = await repoWatcher.GitService.GetStatusForFileAsync(relativePath);
                    var oldFileStatus = await repoWatcher.GitService.GetStatusForFileAsync(oldRelativePath);

                    await _hubContext.Clients.All.SendAsync("gitFileStatusUpdated", new
                    {
                        type = "gitFileStatusUpdated",
                        repository = repoWatcher.RepoName,
                        timestamp = DateTime.UtcNow,
                        reason = "fileSystemChange",
                        filePath = relativePath,
                        oldFilePath = oldRelativePath,
                        changeType = "renamed",
                        fileStatus = newFileStatus != null ? new
                        {
                            path = newFileStatus.Path,
                            status = newFileStatus.Status,
                            staged = newFileStatus.Staged
                        } : null,
                        oldFileStatus = oldFileStatus != null ? new
                        {
                            path = oldFileStatus.Path,
                            status = oldFileStatus.Status,
                            staged = oldFileStatus.Staged
                        } : null
                    });

                    _logger.LogDebug("Immediate git file status update sent for {Repo} rename: {OldPath} -> {NewPath}",
                        repoWatcher.RepoName, oldRelativePath, relativePath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error getting/broadcasting immediate file status for {Repo} rename", repoWatcher.RepoName);
                }
            });

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(500);

                    repoWatcher.GitService.InvalidateCache();
                    await _hubContext.Clients.All.SendAsync("gitStatusUpdated", new
                    {
                        type = "gitStatusUpdated",
                        repository = repoWatcher.RepoName,
                        timestamp = DateTime.UtcNow,
                        reason = "fileSystemChange",
                        filePath = relativePath,
                        oldFilePath = oldRelativePath,
                        changeType = "renamed"
                    });

                    // Logs the absolute paths, while the broadcast carries the relative ones.
                    _logger.LogDebug("Full git status update broadcast for {Repo} file rename: {OldPath} -> {NewPath}",
                        repoWatcher.RepoName, e.OldFullPath, e.FullPath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error broadcasting git status update for {Repo} file rename", repoWatcher.RepoName);
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling repo file rename for {Repo}", repoWatcher.RepoName);
        }
    }

    /// <summary>
    /// Null or empty names are ignored, which covers a Renamed event with no old name. Matching
    /// lowercases the name, so "Build.YML" matches "build.yml", yet the event receives the original
    /// "Build.YML".
    /// </summary>
    private void HandleFileChange(string? fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            return;

        switch (fileName.ToLowerInvariant())
        {
            case "project.yml":
                _logger.LogInformation("project.yml changed, triggering automatic reload");
                OnProjectYmlChanged?.Invoke(fileName);
                break;

            case "build.yml":
                _logger.LogInformation("build.yml changed, triggering automatic reload");
                OnBuildYmlChanged?.Invoke(fileName);
                break;

            case "deploy.yml":
                _logger.LogInformation("deploy.yml changed, triggering automatic reload");
                OnDeployYmlChanged?.Invoke(fileName);
                break;

            case "skills.yml":
                _logger.LogInformation("skills.yml changed, triggering automatic reload");
                OnSkillsYmlChanged?.Invoke(fileName);
                break;

            // These four names share OnConfigFileChanged, which runs only a validation build and
            // no reload.
            case "hooks.yml":
            case "mcp.yml":
            case "environments.yml":
            case "providers.yml":
                _logger.LogInformation("{FileName} changed, triggering validation build", fileName);
                OnConfigFileChanged?.Invoke(fileName);
                break;

            // Any other *.yml name is only logged at debug level.
            default:
                _logger.LogDebug("Ignoring change to unsupported file: {Name}", fileName);
                break;
        }
    }
}
