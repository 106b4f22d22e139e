/*
 * Builds DeployDto snapshots of deployments and broadcasts them to every SignalR client of
 * SvelteChatHub, either one deployment at a time under "deployStatusUpdate" or as a full list
 * under "deployListUpdate". Each snapshot combines the running state from a DeployMethod, the last
 * trigger time and configuration from DeployService, and the type and last parse time from
 * DeploySettingsService. For deployments that are not running it also adds the text of a
 * per-deployment log file. Both public methods log any exception instead of rethrowing it, so a
 * failed broadcast never reaches the caller.
 */
using System.Text;
using Code.DTOs;
using Code.Hubs;
using Code.Services.Deploy.Configurations;
using Code.Services.Deploy.Methods;
using Microsoft.AspNetCore.SignalR;

namespace Code.Services.Deploy;

/// <summary>
/// Service for broadcasting deploy status updates via SignalR
/// </summary>
public class DeploySignalRService
{
    private readonly DeployService _deployService;
    private readonly DeploySettingsService _deploySettingsService;
    private readonly IHubContext<SvelteChatHub> _hubContext;
    private readonly ILogger<DeploySignalRService> _logger;
    private readonly ProjectSettingsService _projectSettingsService;
    /// <summary>
    /// Used only by BroadcastDeployListAsync, which resolves DeployService and
    /// DeploySettingsService from it at call time.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public DeploySignalRService(
        IHubContext<SvelteChatHub> hubContext,
        ILogger<DeploySignalRService> logger,
        IServiceProvider serviceProvider,
        ProjectSettingsService projectSettingsService,
        DeployService deployService,
        DeploySettingsService deploySettingsService
    )
    {
        _hubContext = hubContext;
        _logger = logger;
        _serviceProvider = serviceProvider;
        _projectSettingsService = projectSettingsService;
        _deployService = deployService;
        _deploySettingsService = deploySettingsService;
    }

    /// <summary>
    /// Broadcast deploy status update to all connected clients
    /// </summary>
    public async Task OnDeployStatusUpdated(
        string deployName,
        DeployMethod deployMethod,
        string eventType
    )
    {
        // Failures in building the DTO or in sending are logged here and swallowed, so the caller
        // sees no error.
        try
        {
            _logger.LogDebug(
                "Broadcasting deploy status update: {DeployName}, {EventType}",
                deployName,
                eventType
            );

            var deployDto = await CreateDeployDtoAsync(deployName, deployMethod);

            _logger.LogInformation(
                "SignalR update for {DeployName}: Status={Status}, IsRunning={IsRunning}, URL={Url}, Type={Type}",
                deployDto.Name,
                deployDto.Status,
                deployDto.IsRunning,
                deployDto.Url,
                deployDto.Type
            );

            var update = new DeployStatusUpdateDto
            {
                Deploy = deployDto,
                EventType = eventType,
            };

            // The event name is the key clients subscribe to; renaming it here silently stops
            // their updates.
            await _hubContext.Clients.All.SendAsync("deployStatusUpdate", update);

            _logger.LogDebug(
                "Deploy status update broadcasted successfully for {DeployName}",
                deployName
            );
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error broadcasting deploy status update for {DeployName}",
                deployName
            );
        }
    }

    /// <summary>
    /// Builds one snapshot; the running branch skips the log file read, so a running deploy never
    /// carries previous output.
    /// </summary>
    private async Task<DeployDto> CreateDeployDtoAsync(string deployName, DeployMethod deployMethod)
    {
        var lastTrigger = _deployService.GetDeployTime(deployName);
        // A deployment that was never triggered falls back to the last successful YAML parse time,
        // which is UTC. If nothing has parsed yet, or the cache was cleared or the file deleted,
        // that time is MinValue, so the current UTC time is used instead.
        if (!lastTrigger.HasValue)
        {
            var lastParsingTime = _deploySettingsService.GetLastParsingTime();
            lastTrigger = lastParsingTime != DateTime.MinValue ? lastParsingTime : DateTime.UtcNow;
        }

        // Get deployment configuration for URL and sound settings
        var deployConfig = _deployService.GetDeployConfiguration(deployName);
        _logger.LogDebug(
            "CreateDeployDto for {DeployName}: Config exists={ConfigExists}, Config null={ConfigNull}",
            deployName,
            deployConfig != null,
            deployConfig == null
        );

        // StartTime and EndTime both come from the same lastTrigger; IsRunning decides which of
        // the two is set and which is null. Status starts as Running or Idle and may be refined by
        // LoadDeployResultsAsync.
        var deployDto = new DeployDto
        {
            Name = deployName,
            Status = deployMethod.IsRunning ? "Running" : "Idle",
            IsRunning = deployMethod.IsRunning,
            LastTrigger = lastTrigger.Value,
            StartTime = deployMethod.IsRunning ? lastTrigger : null,
            EndTime = deployMethod.IsRunning ? null : lastTrigger,
            Type = _deploySettingsService.GetDeployType(deployName),
            Url = GetDeployUrl(deployName, deployConfig),
            StartSound = deployConfig?.StartSound ?? "",
            EndSound = deployConfig?.EndSound ?? "",
            SoundVolume = deployConfig?.SoundVolume ?? 1.0,
        };

        // Load previous deploy results when the deploy is not running
        if (!deployMethod.IsRunning)
        {
            await LoadDeployResultsAsync(deployDto);
        }

        if (deployDto is { StartTime: not null, EndTime: not null })
        {
            deployDto.Duration = (long)(
                deployDto.EndTime.Value - deployDto.StartTime.Value
            ).TotalMilliseconds;
        }

        return deployDto;
    }

    /// <summary>
    /// Reads the whole log file as Output. Since it is only called for non-running deploys, Status
    /// ends as Stopped when that output has text and Idle otherwise. Any read error is logged as a
    /// warning and the status set earlier stays.
    /// </summary>
    private async Task LoadDeployResultsAsync(DeployDto deployDto)
    {
        try
        {
            // Try to load from deploy log files
            var projectRoot = _projectSettingsService.GetProjectRoot();
            var deployLogsDir = BrandService.GetConfigFilePath(projectRoot, "deploy");
            // The deployment name is used directly as the file name, so "api" reads "api.log"
            // inside the deploy directory under the configured root.
            var logFile = Path.Combine(deployLogsDir, $"{deployDto.Name}.log");

            if (File.Exists(logFile))
            {
                deployDto.Output = await File.ReadAllTextAsync(logFile, Encoding.UTF8);
            }

            // Set status depending on whether previous output exists
            if (!string.IsNullOrEmpty(deployDto.Output))
            {
                deployDto.Status = deployDto.IsRunning ? "Running" : "Stopped";
            }
            else
            {
                deployDto.Status = deployDto.IsRunning ? "Running" : "Idle";
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Error loading deploy results for {DeployName}",
                deployDto.Name
            );
        }
    }

    /// <summary>
    /// Debug deploys return their configured Url as is. Docker deploys derive a URL from the typed
    /// configuration, and every other case returns an empty string.
    /// </summary>
    private string GetDeployUrl(string deployName, DeployConfiguration deployConfig)
    {
        if (deployConfig == null)
        {
            _logger.LogDebug(
                "Deploy config is null for {DeployName}, returning empty URL",
                deployName
            );
            return string.Empty;
        }

        var deployType = _deploySettingsService.GetDeployType(deployName);
        _logger.LogDebug(
            "Getting URL for {DeployName}, type: {DeployType}, config URL: {ConfigUrl}",
            deployName,
            deployType,
            deployConfig.Url
        );

        switch (deployType.ToLowerInvariant())
        {
            case "debug":
                // For debug deploys, check if URL is configured
                var debugUrl = deployConfig.Url ?? string.Empty;
                _logger.LogDebug("Debug deploy {DeployName} URL: {Url}", deployName, debugUrl);
                return debugUrl;

            // This needs a typed Docker configuration with a non-empty Host and at least one port
            // mapping. The typed lookup skips deployments for another OS, so such a deploy gets an
            // empty URL.
            case "docker":
                // For Docker deploys, check if we have port mappings and construct URL
                if (_deploySettingsService.GetTypedDeployConfiguration(deployName)
                        is DockerDeployConfiguration dockerConfig
                    && !string.IsNullOrEmpty(dockerConfig.Host)
                    && (dockerConfig.PortMappings?.Count > 0))
                {
                    // The match is on the mapping key by substring, so "8080" also matches through
                    // "80". The first match in dictionary order wins.
                    var webPortMapping = dockerConfig.PortMappings.FirstOrDefault(kvp =>
                        kvp.Key.Contains("80") || kvp.Key.Contains("http")
                        || kvp.Key.Contains("web")
                    );
                    // FirstOrDefault on a dictionary yields a default pair with a null Value when
                    // nothing matches, which is what this test detects.
                    if (webPortMapping.Value != null)
                    {
                        var baseHost = dockerConfig.Host.Trim();
                        if (
                            !baseHost.StartsWith("http://")
                            && !baseHost.StartsWith("https://")
                        )
                        {
                            baseHost = $"http://{baseHost}";
                        }
                        baseHost = baseHost.TrimEnd('/');
                        var dockerUrl = $"{baseHost}:{webPortMapping.Value}";
                        _logger.LogDebug(
                            "Docker deploy {DeployName} URL: {Url}",
                            deployName,
                            dockerUrl
                        );
                        return dockerUrl;
                    }
                }
                // Leaving the switch falls through to the empty-URL return, as do unknown types.
                break;
        }

        _logger.LogDebug(
            "No URL configured for {DeployName} of type {DeployType}",
            deployName,
            deployType
        );
        return string.Empty;
    }

    /// <summary>
    /// Broadcast full deploy list to all clients in YAML order
    /// </summary>
    public async Task BroadcastDeployListAsync()
    {
        try
        {
            _logger.LogDebug("Broadcasting deploy list");

            var deployments = new List<DeployDto>();

            // If DeployService cannot be resolved, nothing is broadcast. If the settings service
            // is missing, the order falls back to the manager dictionary's keys.
            var deployService = _serviceProvider.GetService<DeployService>();
            var deploySettingsService = _serviceProvider.GetService<DeploySettingsService>();

            if (deployService == null)
            {
                _logger.LogWarning("DeployService not found in service provider");
                return;
            }

            var deployManagers = deployService.GetDeployManagers();

            // Get deployment order from YAML file
            var deployOrder =
                deploySettingsService?.GetDeployOrder() ?? deployManagers.Keys.ToList();

            // Process deployments in the order specified in YAML file
            foreach (var deployName in deployOrder)
            {
                // Names in the YAML order that have no manager are skipped. When the settings
                // service is present, managers whose names are absent from the YAML are left out
                // of the list.
                if (deployManagers.TryGetValue(deployName, out var deploy))
                {
                    var deployDto = await CreateDeployDtoAsync(deployName, deploy);
                    deployments.Add(deployDto);
                }
            }

            // Include parsing error information
            var deployListDto = new DeployListDto
            {
                Deploys = deployments,
                TotalCount = deployments.Count,
                RunningCount = deployments.Count(d => d.IsRunning),
                ParsingError = deploySettingsService?.HasParsingError() == true
                    ? deploySettingsService.GetParsingError()
                    : null,
                ParsingErrorTime = deploySettingsService?.HasParsingError() == true
                    ? deploySettingsService.GetParsingErrorTime()
                    : null,
            };

            // Log what we're sending
            _logger.LogInformation(
                "Broadcasting deployListUpdate with {Count} deploys, HasParsingError: {HasError}",
                deployListDto.TotalCount,
                deployListDto.ParsingError != null
            );

            // The payload carries the parsing error text and its local timestamp only while
            // HasParsingError is true; otherwise both are null. Clients therefore get the error
            // even when the deploy list is empty because parsing failed.
            await _hubContext.Clients.All.SendAsync("deployListUpdate", deployListDto);

            _logger.LogDebug(
                "Deploy list broadcasted successfully: {Count} deploys",
                deployListDto.TotalCount
            );
        }
        catch (Exception ex)
        {
            // As with single updates, the error is logged and not rethrown.
            _logger.LogError(ex, "Error broadcasting deploy list");
        }
    }
}
