/*
 * Exposes deployment control and status over HTTP. Read endpoints build DeployDto objects from
 * three sources: the parsed deploy settings, the running state held by DeployService, and output
 * saved to disk. The start, stop and restart endpoints pass the name straight to DeployService.
 * The list endpoint runs GetDeployDtosAsync, which filters configured deployments by host OS and
 * calls GetDeployDtoAsync for each name; that method calls LoadDeployResultsAsync to fill in
 * output and refine the status. Every public action catches exceptions and answers 500 with the
 * exception message as "error".
 */
using Code.DTOs;
using Code.Hubs;
using Code.Services;
using Code.Services.Deploy;
using Code.Services.Deploy.Methods;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;

namespace Code.Controllers;

[ApiController]
[Route("api/[controller]")]
public class DeployController : ControllerBase
{
    private readonly DeployService _deployService;
    private readonly DeploySettingsService _deploySettingsService;
    private readonly ProjectSettingsService _projectSettingsService;
    private readonly ILogger<DeployController> _logger;

    public DeployController(DeployService deployService, IHubContext<SvelteChatHub> hubContext, ILogger<DeployController> logger, ProjectSettingsService projectSettingsService, DeploySettingsService deploySettingsService)
    {
        _deployService = deployService;
        _logger = logger;
        _deploySettingsService = deploySettingsService;
        _projectSettingsService = projectSettingsService;
    }

    /// <summary>
    /// Get deploy status for all deployments
    /// </summary>
    [HttpGet("status")]
    public async Task<IActionResult> GetDeployStatus()
    {
        try
        {
            _logger.LogDebug("DeployController.GetDeployStatus called");
            var deploys = await GetDeployDtosAsync();
            
            // ParsingError and ParsingErrorTime are both null unless the settings service reports
            // a parsing error, so clients can test either field; the deploy list is still returned
            // alongside a parsing error.
            var result = new DeployListDto
            {
                Deploys = deploys,
                TotalCount = deploys.Count,
                RunningCount = deploys.Count(d => d.IsRunning),
                ParsingError = _deploySettingsService.HasParsingError() ? _deploySettingsService.GetParsingError() : null,
                ParsingErrorTime = _deploySettingsService.HasParsingError() ? _deploySettingsService.GetParsingErrorTime() : null
            };
            
            _logger.LogDebug("Deploy status retrieved successfully: {Count} deploys, {Running} running, HasParsingError: {HasError}", 
                result.TotalCount, result.RunningCount, result.ParsingError != null);
            
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting deploy status in DeployController");
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Get deploy status for specific deployment
    /// </summary>
    [HttpGet("status/{deployName}")]
    public async Task<IActionResult> GetDeployStatusByName(string deployName)
    {
        try
        {
            // GetDeployDtoAsync returns null both for an unknown name and when building the DTO
            // threw (it catches internally), so either case answers 404 here. Unlike the list
            // endpoint, this lookup does not filter by host OS.
            var deployDto = await GetDeployDtoAsync(deployName);
            if (deployDto == null)
            {
                return NotFound(new { error = Extensions.Translate("Deploy '{name}' not found", null, new Dictionary<string, string> { ["name"] = deployName }) });
            }
            
            return Ok(deployDto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting deploy status for {DeployName}", deployName);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Start specific deployment
    /// </summary>
    [HttpPost("start/{deployName}")]
    public IActionResult StartDeploy(string deployName)
    {
        try
        {
            _logger.LogInformation("Starting deploy {DeployName} via API", deployName);
            // The success message is returned whenever StartDeployPublic returns without throwing;
            // a thrown exception becomes a 500 instead.
            _deployService.StartDeployPublic(deployName);
            return Ok(new { message = Extensions.Translate("Deploy '{deployName}' started successfully", null, new Dictionary<string, string> { ["deployName"] = deployName }) });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error starting deploy {DeployName}", deployName);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Stop specific deployment
    /// </summary>
    [HttpPost("stop/{deployName}")]
    public IActionResult StopDeploy(string deployName)
    {
        try
        {
            _logger.LogInformation("Stopping deploy {DeployName} via API", deployName);
            // Same contract as StartDeploy: no exception means a 200 with the translated "stopped"
            // message.
            _deployService.StopDeployPublic(deployName);
            return Ok(new { message = Extensions.Translate("Deploy '{deployName}' stopped successfully", null, new Dictionary<string, string> { ["deployName"] = deployName }) });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping deploy {DeployName}", deployName);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Restart specific deployment
    /// </summary>
    [HttpPost("restart/{deployName}")]
    public IActionResult RestartDeploy(string deployName)
    {
        try
        {
            _logger.LogInformation("Restarting deploy {DeployName} via API", deployName);
            // Same contract as StartDeploy: no exception means a 200 with the translated
            // "restarted" message.
            _deployService.RestartDeployPublic(deployName);
            return Ok(new { message = Extensions.Translate("Deploy '{deployName}' restarted successfully", null, new Dictionary<string, string> { ["deployName"] = deployName }) });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error restarting deploy {DeployName}", deployName);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Get deploy output for specific deployment
    /// </summary>
    [HttpGet("output/{deployName}")]
    public async Task<IActionResult> GetDeployOutput(string deployName)
    {
        try
        {
            var deployManagers = _deployService.GetDeployManagers();
            // The lookup goes through DeployService's manager dictionary keyed by deploy name; a
            // name with no manager answers 404 even if it appears in the settings.
            if (deployManagers.TryGetValue(deployName, out var deployMethod))
            {
                // If running, return output from memory
                if (deployMethod.IsRunning)
                {
                    // While running, the in-memory buffer is returned; once stopped, output comes
                    // from the saved file instead, so finished runs still show their output.
                    return Ok(new { output = deployMethod.CurrentOutput });
                }
                
                // If not running, try to load from file
                var fileOutput = await deployMethod.GetCurrentOutputFromFileAsync();
                return Ok(new { output = fileOutput });
            }
            
            return NotFound(new { error = Extensions.Translate("Deploy '{name}' not found", null, new Dictionary<string, string> { ["name"] = deployName }) });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting deploy output for {DeployName}", deployName);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Broadcast deploy list update
    /// </summary>
    [HttpPost("broadcast")]
    public async Task<IActionResult> BroadcastDeployList()
    {
        try
        {
            // DeploySignalRService is resolved from the request's service provider at call time
            // rather than through the constructor.
            var signalRService = HttpContext.RequestServices.GetRequiredService<DeploySignalRService>();
            await signalRService.BroadcastDeployListAsync();
            return Ok(new { message = Extensions.Translate("Deploy list broadcasted successfully") });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error broadcasting deploy list");
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Get deploy parser rules from deploy.parser file
    /// </summary>
    [HttpGet("parser")]
    public IActionResult GetDeployParserRules()
    {
        try
        {
            var projectRoot = _projectSettingsService.GetProjectRoot();
            // The path comes from the project root plus the "deploy.parser" file name. A missing
            // file answers a bare 404 with no body. An existing file is returned unparsed as the
            // "content" string.
            var parserPath = Services.BrandService.GetConfigFilePath(projectRoot, "deploy.parser");
            
            if (!System.IO.File.Exists(parserPath))
            {
                return NotFound();
            }

            var content = System.IO.File.ReadAllText(parserPath);
            return Ok(new { content });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading deploy parser rules");
            return StatusCode(500, new { error = ex.Message });
        }
    }

    #region Private Methods

    /// <summary>
    /// Get all deployments from deploy.yml
    /// </summary>
    private async Task<List<DeployDto>> GetDeployDtosAsync()
    {
        var deployments = new List<DeployDto>();
        var deploySettings = _deploySettingsService.GetDeploySettings();
        
        // Get current OS
        var currentOs = Environment.OSVersion.Platform == PlatformID.Win32NT ? "windows" : "linux";
        
        foreach (var deploy in deploySettings.Deploy)
        {
            // A deployment with no Os defaults to "linux" and is lowercased, so "Windows" in the
            // settings matches "windows" here.
            var deployOs = deploy.Value.Os?.ToLowerInvariant() ?? "linux";
            
            // Filter by OS before creating deployment instances
            if (deployOs != currentOs)
                continue;
                
            var deployDto = await GetDeployDtoAsync(deploy.Key);
            // A second check uses the Os from GetDeployOs (also defaulting to "linux"), so a
            // deployment is listed only when both sources agree with the host; a null DTO is
            // silently skipped.
            if (deployDto != null && deployDto.Os == currentOs)
            {
                deployments.Add(deployDto);
            }
        }

        return deployments;
    }

    /// <summary>
    /// Get specific deployment by name
    /// </summary>
    private async Task<DeployDto?> GetDeployDtoAsync(string deployName)
    {
        try
        {
            // May be null for a deployment that has never run; the DTO initializer below treats
            // null as not running.
            var deployInfo = _deployService.GetActiveDeployment(deployName);
            
            // We need to get the typed configuration directly
            var typedDeploySettings = _deploySettingsService.GetTypedDeployConfiguration(deployName);
            if (typedDeploySettings == null)
            {
                return null;
            }

            // Only debug configurations carry a Url; every other type gets an empty string.
            var debugSettings = typedDeploySettings as Services.Deploy.Configurations.DebugDeployConfiguration;
            var deployTime = _deployService.GetDeployTime(deployName);

            // Use centralized start time if available, otherwise use parsing time or current time
            if (deployTime == null)
            {
                var lastParsingTime = _deploySettingsService.GetLastParsingTime();
                deployTime = lastParsingTime != DateTime.MinValue ? lastParsingTime : DateTime.UtcNow;
            }
            
            // StartTime is set only when running. EndTime is set only when deployInfo exists and
            // is not running. Both reuse the single deployTime. Status is provisional here,
            // because LoadDeployResultsAsync overwrites it.
            var deployDto = new DeployDto
            {
                Name = deployName,
                Status = deployInfo?.IsRunning == true ? "Running" : "Idle",
                IsRunning = deployInfo?.IsRunning ?? false,
                LastTrigger = deployTime.Value,
                StartTime = deployInfo?.IsRunning == true ? (DateTime?)deployTime : null,
                EndTime = deployInfo?.IsRunning == false ? (DateTime?)deployTime : null,
                Type = typedDeploySettings.Type,
                Os = _deploySettingsService.GetDeployOs(deployName) ?? "linux",
                Url = debugSettings?.Url ?? string.Empty
            };

            // Load deploy results from FS
            await LoadDeployResultsAsync(deployDto);
            
            // Calculate duration if we have both start and end times
            if (deployDto.StartTime.HasValue && deployDto.EndTime.HasValue)
            {
                deployDto.Duration = (long)(deployDto.EndTime.Value - deployDto.StartTime.Value).TotalMilliseconds;
            }

            return deployDto;
        }
        catch (Exception ex)
        {
            // Any failure is logged and turned into null, so the list endpoint drops this
            // deployment and the single-name endpoint answers 404.
            _logger.LogError(ex, "Error creating DeployDto for {DeployName}", deployName);
            return null;
        }
    }

    /// <summary>
    /// Load deploy results from file system
    /// </summary>
    private async Task LoadDeployResultsAsync(DeployDto deployDto)
    {
        try
        {
            var deployManagers = _deployService.GetDeployManagers();
            if (deployManagers.TryGetValue(deployDto.Name, out var deployMethod))
            {
                // Output is always read from the saved file here, even for a running deployment,
                // unlike GetDeployOutput, which reads memory while running.
                deployDto.Output = await deployMethod.GetCurrentOutputFromFileAsync();
            }
            // For example, a not-running deploy whose file holds text becomes "Stopped"; one with
            // null or empty output becomes "Idle"; a running deploy is always "Running".
            deployDto.Status = deployDto.IsRunning ? "Running" : !string.IsNullOrEmpty(deployDto.Output) ? "Stopped" : "Idle";
        }
        catch (Exception ex)
        {
            // A failure is only logged as a warning, so the DTO keeps the Status and Output
            // already set and is still returned.
            _logger.LogWarning(ex, "Error loading deploy results for {DeployName}", deployDto.Name);
        }
    }

    #endregion
}
