using System.Collections.Concurrent;
using Code.Services.Deploy.Configurations;
using Code.Services.Deploy.Methods;

namespace Code.Services.Deploy;

/// <summary>
/// Holds one deploy method per deployment of deploy.yml, starts/stops them and tells them
/// about finished builds and chats. Status changes go to clients through <see cref="DeploySignalRService"/>.
/// </summary>
public class DeployService : IDisposable
{
    private readonly ConcurrentDictionary<string, DeployMethod> _deployManagers = new();
    private readonly DeploySettingsService _deploySettingsService;
    private readonly Lock _lock = new();
    private readonly ILogger<DeployService> _logger;
    private readonly ProjectSettingsService _projectSettingsService;
    private readonly IServiceProvider _serviceProvider;

    public DeployService(
        ILogger<DeployService> logger,
        DeploySettingsService deploySettingsService,
        ProjectSettingsService projectSettingsService,
        IServiceProvider serviceProvider)
    {
        _logger = logger;
        _deploySettingsService = deploySettingsService;
        _projectSettingsService = projectSettingsService;
        _serviceProvider = serviceProvider;
        LoadDeployConfiguration();
    }

    /// <summary>
    /// Re-reads deploy.yml, recreates the deploy methods and sends the new list to clients.
    /// </summary>
    public void ReloadDeployConfiguration()
    {
        _logger.LogInformation("Reloading deploy configuration due to file change");
        _deploySettingsService.ClearCache();
        LoadDeployConfiguration();
        _ = Task.Run(BroadcastDeployListAsync);
    }

    private void LoadDeployConfiguration()
    {
        using (_lock.EnterScope())
        {
            foreach (var manager in _deployManagers.Values)
            {
                manager.Dispose();
            }

            _deployManagers.Clear();

            Dictionary<string, DeployTypeConfiguration> configurations;
            try
            {
                configurations = _deploySettingsService.GetTypedDeployConfigurations();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load deploy configuration");
                return;
            }

            var projectRoot = _projectSettingsService.GetProjectRoot();
            foreach (var (name, config) in configurations)
            {
                DeployMethod? manager = config switch
                {
                    DockerDeployConfiguration docker => new DockerDeployMethod(name, docker, projectRoot, _logger,
                        OnDeployStatusUpdated, _deploySettingsService, _serviceProvider),
                    DebugDeployConfiguration debug => new DebugDeployMethod(name, debug, projectRoot, _logger,
                        OnDeployStatusUpdated, _deploySettingsService, _serviceProvider),
                    _ => null
                };

                if (manager == null)
                {
                    _logger.LogWarning("No deploy method for deployment '{Name}' of type '{Type}'", name, config.Type);
                    continue;
                }

                _deployManagers[name] = manager;
            }

            _logger.LogInformation("Loaded {Count} deploy methods from deploy.yml", _deployManagers.Count);
        }
    }

    private void OnDeployStatusUpdated(string deployName, DeployMethod deployMethod, string eventType)
    {
        _logger.LogInformation("Deploy {DeployName} status: {EventType} (Running: {IsRunning})",
            deployName, eventType, deployMethod.IsRunning);

        var signalRService = _serviceProvider.GetService<DeploySignalRService>();
        if (signalRService == null)
        {
            _logger.LogWarning("DeploySignalRService not found in service provider");
            return;
        }

        _ = Task.Run(async () =>
        {
            await signalRService.OnDeployStatusUpdated(deployName, deployMethod, eventType);
            await signalRService.BroadcastDeployListAsync();
        });
    }

    private async Task BroadcastDeployListAsync()
    {
        var signalRService = _serviceProvider.GetService<DeploySignalRService>();
        if (signalRService != null)
        {
            await signalRService.BroadcastDeployListAsync();
        }
    }

    /// <summary>
    /// Deploy methods by deployment name.
    /// </summary>
    public IReadOnlyDictionary<string, DeployMethod> GetDeployManagers() => _deployManagers;

    /// <summary>
    /// Common configuration of a deployment, or null when deploy.yml has none for this OS.
    /// </summary>
    public DeployConfiguration? GetDeployConfiguration(string deployName)
    {
        return _deploySettingsService.GetDeployConfigurations().GetValueOrDefault(deployName);
    }

    /// <summary>
    /// Time of the deployment's last start (or of its last output), null when unknown.
    /// </summary>
    public DateTime? GetDeployTime(string deployName)
    {
        return _deployManagers.TryGetValue(deployName, out var manager) ? manager.GetDeployTime() : null;
    }

    /// <summary>
    /// State of a deployment, or null when it has no deploy method.
    /// </summary>
    public DeployInfo? GetActiveDeployment(string deployName)
    {
        if (!_deployManagers.TryGetValue(deployName, out var manager))
        {
            return null;
        }

        return new DeployInfo
        {
            Name = manager.Name,
            IsRunning = manager.IsRunning,
            LastTrigger = manager.LastTrigger
        };
    }

    public void StartDeployPublic(string deployName) => WithManager(deployName, m => m.StartDeploy());

    public void StopDeployPublic(string deployName) => WithManager(deployName, m => m.StopDeploy());

    public void RestartDeployPublic(string deployName) => WithManager(deployName, m => m.RestartDeploy());

    private void WithManager(string deployName, Action<DeployMethod> action)
    {
        if (_deployManagers.TryGetValue(deployName, out var manager))
        {
            action(manager);
        }
        else
        {
            _logger.LogWarning("Deploy manager not found for {DeployName}", deployName);
        }
    }

    /// <summary>
    /// Lets deployments that watch a build restart when it finishes.
    /// </summary>
    public void NotifyDeploysOfBuildCompletion(string buildName, string eventType)
    {
        foreach (var manager in _deployManagers.Values)
        {
            manager.OnBuildCompleted(buildName, eventType);
        }
    }

    /// <summary>
    /// Lets deployments that watch chats restart when a chat finishes.
    /// </summary>
    public void NotifyDeploysOfChatCompletion()
    {
        foreach (var manager in _deployManagers.Values)
        {
            manager.OnChatCompleted();
        }
    }

    public void Dispose()
    {
        foreach (var manager in _deployManagers.Values)
        {
            manager.Dispose();
        }

        _deployManagers.Clear();
    }
}
