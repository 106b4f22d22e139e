using Microsoft.AspNetCore.SignalR;
using Code.Hubs;
using Code.DTOs;
using Code.Services;
using System.Text;

namespace Code.Services.Build;

public class BuildSignalRService
{
    private readonly IHubContext<SvelteChatHub> _hubContext;
    private readonly ProjectSettingsService _projectSettingsService;
    private readonly IServiceProvider _serviceProvider;

    public BuildSignalRService(IHubContext<SvelteChatHub> hubContext, IServiceProvider serviceProvider, ProjectSettingsService projectSettingsService)
    {
        _hubContext = hubContext;
        _serviceProvider = serviceProvider;
        _projectSettingsService = projectSettingsService;
    }

    /// <summary>
    /// Sends the full state of one build to every client. Any failure is swallowed so the caller is
    /// not interrupted.
    /// </summary>
    public async Task OnBuildStatusUpdated(string buildName, BuildManager buildManager, string eventType)
    {
        try
        {
            // Create the build DTO
            var buildDto = await CreateBuildDtoAsync(buildName, buildManager);
            
            // Create the status update DTO
            var statusUpdate = new BuildStatusUpdateDto
            {
                Build = buildDto,
                EventType = eventType
            };

            // Broadcast to all connected clients
            await _hubContext.Clients.All.SendAsync("buildStatusUpdate", statusUpdate);
        }
        catch
        {
            // Ignore errors in build status updates
            // Build status updates are not critical for main functionality
        }
    }

    private async Task<BuildDto> CreateBuildDtoAsync(string buildName, BuildManager buildManager)
    {
        // StartTime and EndTime both come from LastTrigger. It is the start while running and the
        // end once idle, so only one of them is set here.
        var buildDto = new BuildDto
        {
            Name = buildName,
            Status = buildManager.IsRunning ? "Running" : "Idle",
            IsRunning = buildManager.IsRunning,
            IsWaitingForDelay = buildManager.IsWaitingForDelay,
            LastTrigger = buildManager.LastTrigger,
            StartTime = buildManager.IsRunning ? buildManager.LastTrigger : null,
            EndTime = buildManager.IsRunning ? null : buildManager.LastTrigger
        };

        // Get build configuration
        var config = buildManager.GetBuildConfiguration();
        
        // Include chat ID for chat builds
        if (buildManager.IsRunning && config?.IsChatBuild == true)
        {
            // This is only reached while running, so an idle build never carries a chat ID.
            buildDto.ChatId = config.ChatId;
        }

        // Include display mode from config
        buildDto.Display = config?.Display ?? "always";
        
        // Include autofix mode from config
        buildDto.Autofix = config?.Autofix ?? "always";
        
        // Include sound settings from config
        buildDto.StartSound = config?.StartSound ?? "";
        buildDto.EndSound = config?.EndSound ?? "";
        buildDto.ErrorSound = config?.ErrorSound ?? "";
        buildDto.WarningSound = config?.WarningSound ?? "";
        buildDto.SuccessSound = config?.SuccessSound ?? "";
        // Without a configuration the volume is full (1.0) and all sound names are empty.
        buildDto.SoundVolume = config?.SoundVolume ?? 1.0;

        // If build is not running, try to read the build results from files
        if (!buildManager.IsRunning)
        {
            // Idle builds take errors, warnings, output and final status from the files in the
            // build folder.
            await LoadBuildResultsAsync(buildDto);
        }
        else
        {
            // Reset build results when build starts so all clients see fresh output
            buildDto.ErrorCount = 0;
            buildDto.WarningCount = 0;
            buildDto.Errors = string.Empty;
            buildDto.Warnings = string.Empty;
            buildDto.Output = string.Empty;
        }

        // Calculate duration if possible
        if (buildDto.StartTime.HasValue && buildDto.EndTime.HasValue)
        {
            buildDto.Duration = (long)(buildDto.EndTime.Value - buildDto.StartTime.Value).TotalMilliseconds;
        }

        return buildDto;
    }

    /// <summary>
    /// Validation builds have no delay, no sounds, display "warnings" and autofix "never". While
    /// running, their results stay at the DTO defaults.
    /// </summary>
    private async Task<BuildDto> CreateValidationBuildDtoAsync(string buildName, ValidationBuildManager validationManager)
    {
        var buildDto = new BuildDto
        {
            Name = buildName,
            Status = validationManager.IsRunning ? "Running" : "Idle",
            IsRunning = validationManager.IsRunning,
            IsWaitingForDelay = false, // Validation builds don't have delay
            LastTrigger = validationManager.LastTrigger,
            // Set display mode to "warnings" for validation builds
            Display = "warnings",
            Autofix = "never"
        };

        // If build is not running, try to read the build results from files
        if (!validationManager.IsRunning)
        {
            await LoadBuildResultsAsync(buildDto);
        }

        return buildDto;
    }

    /// <summary>
    /// Reads &lt;name&gt;.errors.txt, &lt;name&gt;.warnings.txt and &lt;name&gt;.output.txt from
    /// the build folder. A missing file leaves its fields untouched. Any exception is swallowed,
    /// leaving the DTO filled as far as it got.
    /// </summary>
    private async Task LoadBuildResultsAsync(BuildDto buildDto)
    {
        try
        {
            // Check if we have build results available
            var projectRoot = _projectSettingsService.GetProjectRoot();
            var buildPath = BrandService.GetConfigFilePath(projectRoot, "build");
            var errorsFile = Path.Combine(buildPath, $"{buildDto.Name}.errors.txt");
            var warningsFile = Path.Combine(buildPath, $"{buildDto.Name}.warnings.txt");
            var outputFile = Path.Combine(buildPath, $"{buildDto.Name}.output.txt");

            if (File.Exists(errorsFile))
            {
                var content = await File.ReadAllTextAsync(errorsFile, Encoding.UTF8);
                
                // Splitting on '\n' keeps any '\r'. The header is trimmed but detail lines are
                // not. Blank lines are dropped, so a file of only newlines counts as empty.
                var lines = content.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length > 0)
                {
                    var firstLine = lines[0].Trim();
                    // For example, "3 errors\nA\nB" gives ErrorCount 3 and Errors "A\nB". "1
                    // error" does not match the suffix, so the whole text is kept and the count is
                    // not set. An unparsable number still drops the header but leaves the count as
                    // it was.
                    if (firstLine.EndsWith(" errors"))
                    {
                        // First line format: "X errors" where X is the count
                        if (int.TryParse(firstLine.Replace(" errors", ""), out var errorCount))
                        {
                            buildDto.ErrorCount = errorCount;
                        }
                        
                        // Remove the first header line, leave only error details
                        buildDto.Errors = string.Join('\n', lines.Skip(1));
                    }
                    else
                    {
                        // Fallback: if no clear header, keep all content
                        buildDto.Errors = content;
                    }
                }
                else
                {
                    buildDto.Errors = string.Empty;
                }
            }

            if (File.Exists(warningsFile))
            {
                var content = await File.ReadAllTextAsync(warningsFile, Encoding.UTF8);
                
                var lines = content.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length > 0)
                {
                    var firstLine = lines[0].Trim();
                    // Same header rule as errors, e.g. "2 warnings\nW" gives WarningCount 2 and
                    // Warnings "W".
                    if (firstLine.EndsWith(" warnings"))
                    {
                        // First line format: "X warnings" where X is the count
                        if (int.TryParse(firstLine.Replace(" warnings", ""), out var warningCount))
                        {
                            buildDto.WarningCount = warningCount;
                        }
                        
                        // Remove the first header line, leave only warning details
                        buildDto.Warnings = string.Join('\n', lines.Skip(1));
                    }
                    else
                    {
                        // Fallback: if no clear header, keep all content
                        buildDto.Warnings = content;
                    }
                }
                else
                {
                    buildDto.Warnings = string.Empty;
                }
            }

            if (File.Exists(outputFile))
            {
                buildDto.Output = await File.ReadAllTextAsync(outputFile, Encoding.UTF8);
            }

            // Determine final status based on results
            if (buildDto.ErrorCount > 0 || !string.IsNullOrEmpty(buildDto.Errors))
            {
                // Errors outrank warnings, which outrank output. "0 errors" with no detail lines
                // is not a failure. A missing or empty output file with no errors or warnings
                // leaves the build Idle.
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
        catch
        {
            // Ignore errors in loading build results
            // Build results are not critical for main functionality
        }
    }

    public async Task BroadcastBuildListAsync()
    {
        try
        {
            var builds = new List<BuildDto>();
            
            // Get current build managers
            var buildService = _serviceProvider.GetService<BuildService>();
            var buildSettingsService = _serviceProvider.GetService<BuildSettingsService>();
            
            // Services are resolved on each call. Without a BuildService nothing is broadcast.
            if (buildService == null) return;
            
            var buildManagers = buildService.GetBuildManagers();
            // Validation builds are added before the configured builds.
            var validationManagers = buildService.GetValidationBuildManagers();
            
            // Include validation builds first
            foreach (var kvp in validationManagers)
            {
                var buildDto = await CreateValidationBuildDtoAsync(kvp.Key, kvp.Value);
                builds.Add(buildDto);
            }
            
            // Get the build order from configuration
            var buildOrder = buildSettingsService?.GetBuildOrder() ?? buildManagers.Keys.ToList();
            
            // Create builds in the configured order
            foreach (var buildName in buildOrder)
            {
                // Without the settings service, manager keys give the order. Configured names
                // without a manager are skipped, and managers whose names are not configured are
                // left out.
                if (buildManagers.TryGetValue(buildName, out var buildManager))
                {
                    var buildDto = await CreateBuildDtoAsync(buildName, buildManager);
                    builds.Add(buildDto);
                }
            }

            // Both counts include validation builds.
            var buildListDto = new BuildListDto
            {
                Builds = builds,
                TotalCount = builds.Count,
                RunningCount = builds.Count(b => b.IsRunning)
            };

            await _hubContext.Clients.All.SendAsync("buildListUpdate", buildListDto);
        }
        catch
        {
            // Ignore errors in broadcasting build list
            // Build list broadcasting is not critical for main functionality
        }
    }
}
