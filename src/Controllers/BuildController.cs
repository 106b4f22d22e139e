/*
 * Reports, triggers and reads the output of builds that BuildService manages, both validation
 * builds and configured builds. Status comes from two sources: live state from the service's build
 * managers, and result files named <build>.errors.txt, .warnings.txt and .output.txt in the
 * project's build folder, which are read only while a build is idle. LoadBuildResultsAsync parses
 * those files and derives the final status, and ContainsStopString decides when an output file is
 * deleted and reported as empty. Triggering can first attach a chat transcript path and parent
 * chat id to the build so that it is tied to a chat.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Code.Services.Build;
using Code.Services;
using Code.DTOs;
using System.IO;
using System.Text;

namespace Code.Controllers;

[ApiController]
[Route("api/[controller]")]
public class BuildController : ControllerBase
{
    /// <summary>
    /// Folder holding the per-build result files; it is fixed when the controller is constructed
    /// from the project root.
    /// </summary>
    private readonly string _buildOutputDir;
    private readonly BuildService _buildService;
    private readonly ProjectSettingsService _projectSettingsService;
    private readonly ILogger<BuildController> _logger;

    public BuildController(BuildService buildService, ILogger<BuildController> logger, ProjectSettingsService projectSettingsService)
    {
        _buildService = buildService;
        _logger = logger;
        _projectSettingsService = projectSettingsService;
        _buildOutputDir = BrandService.GetConfigFilePath(projectSettingsService.GetProjectRoot(), "build")!;
    }

    [HttpGet("status")]
    public async Task<IActionResult> GetBuildStatus()
    {
        try
        {
            _logger.LogDebug("BuildController.GetBuildStatus called");
            // Includes validation builds and configured builds, so TotalCount counts both kinds.
            var builds = await GetBuildDtosAsync();
            var buildList = new BuildListDto
            {
                Builds = builds,
                TotalCount = builds.Count,
                RunningCount = builds.Count(b => b.IsRunning)
            };
            _logger.LogDebug("Build status retrieved successfully: {Count} builds, {Running} running",
                buildList.TotalCount, buildList.RunningCount);

            return Ok(buildList);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting build status in BuildController");
            return StatusCode(500, new { error = ex.Message });
        }
    }

    [HttpGet("status/{buildName}")]
    public async Task<IActionResult> GetBuildStatusByName(string buildName)
    {
        try
        {
            // A null result covers both an unknown build and a failure while building the DTO, and
            // both give 404 here.
            var buildDto = await GetBuildDtoAsync(buildName);
            if (buildDto == null)
            {
                return NotFound(new { error = Extensions.Translate("Build '{name}' not found", null, new Dictionary<string, string> { ["name"] = buildName }) });
            }
            return Ok(buildDto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting build status for {BuildName}", buildName);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    [HttpPost("trigger/{buildName}")]
    public IActionResult TriggerBuild(string buildName, [FromQuery] string? chatId = null)
    {
        try
        {
            _logger.LogInformation("Triggering build {BuildName} via API (chatId: {ChatId})", buildName, chatId);

            // Set the transcript path for chat-triggered builds
            if (!string.IsNullOrEmpty(chatId))
            {
                var chatTranscriptPath = GetChatTranscriptPath(chatId);

                // Set chat tracking for this build
                _buildService.SetBuildChatTranscriptPath(buildName, chatTranscriptPath);

                // Set the parent chat ID when the chat ID is numeric
                if (int.TryParse(chatId, out var parsedChatId))
                {
                    _buildService.SetBuildParentChatId(buildName, parsedChatId);
                }
            }

            // Check if it's a validation build
            var buildManagers = _buildService.GetBuildManagers();
            var validationBuildManagers = _buildService.GetValidationBuildManagers();

            // Validation builds are checked first, so a name present in both maps starts the
            // validation build.
            if (validationBuildManagers.ContainsKey(buildName))
            {
                _buildService.TriggerValidationBuild(buildName);
            }
            else if (buildManagers.ContainsKey(buildName))
            {
                _buildService.TriggerRebuildPublic(buildName);
            }
            else
            {
                return NotFound(new { error = Extensions.Translate("Build '{name}' not found", null, new Dictionary<string, string> { ["name"] = buildName }) });
            }

            return Ok(new { message = Extensions.Translate("Build '{name}' triggered successfully", null, new Dictionary<string, string> { ["name"] = buildName }) });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error triggering build {BuildName}", buildName);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    [HttpGet("output/{buildName}")]
    public async Task<IActionResult> GetBuildOutput(string buildName)
    {
        try
        {
            // Null means the name resolved outside the build folder, and it is answered like a
            // missing file.
            var outputFile = GetBuildOutputFilePath(buildName);
            if (outputFile == null || !System.IO.File.Exists(outputFile))
            {
                return NotFound(new { error = Extensions.Translate("Output file for build '{name}' not found", null, new Dictionary<string, string> { ["name"] = buildName }) });
            }

            var output = await System.IO.File.ReadAllTextAsync(outputFile, System.Text.Encoding.UTF8);

            // Check if the output contains a stop string and should be empty
            if (ContainsStopString(buildName, output))
            {
                // Delete the output file to clean up
                System.IO.File.Delete(outputFile);
                _logger.LogInformation("Deleted output file for {BuildName} as it contains stop string", buildName);
                return Ok(new { output = "" });
            }

            return Ok(new { output = output });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting build output for {BuildName}", buildName);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    [HttpPost("broadcast")]
    public async Task<IActionResult> BroadcastBuildList()
    {
        try
        {
            var signalRService = HttpContext.RequestServices.GetRequiredService<BuildSignalRService>();
            await signalRService.BroadcastBuildListAsync();
            return Ok(new { message = Extensions.Translate("Build list broadcasted successfully", null, null) });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error broadcasting build list");
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Validation builds come first in the list, then configured builds in the order
    /// GetBuildConfigurations yields them.
    /// </summary>
    private async Task<List<BuildDto>> GetBuildDtosAsync()
    {
        var builds = new List<BuildDto>();

        // Get validation builds
        var validationBuildManagers = _buildService.GetValidationBuildManagers();
        foreach (var kvp in validationBuildManagers)
        {
            var validationBuild = new BuildDto
            {
                Name = kvp.Key,
                Status = kvp.Value.IsRunning ? "Running" : "Idle",
                IsRunning = kvp.Value.IsRunning,
                LastTrigger = kvp.Value.LastTrigger,
                Display = "warnings", // Default for validation builds
                Autofix = "never"     // Default for validation builds
            };

            // Load latest results from files if build is not currently running
            if (!kvp.Value.IsRunning)
            {
                await LoadBuildResultsAsync(validationBuild);
            }

            builds.Add(validationBuild);
        }

        // Get regular builds
        var buildConfigurations = _buildService.GetBuildConfigurations();
        foreach (var kvp in buildConfigurations)
        {
            var buildName = kvp.Key;

            var buildDto = await GetBuildDtoAsync(buildName);
            // Builds whose DTO could not be made are left out instead of failing the whole list.
            if (buildDto != null)
            {
                builds.Add(buildDto);
            }
        }

        return builds;
    }

    /// <summary>
    /// Returns null when the build has no configuration or when any step throws; the error is
    /// logged here.
    /// </summary>
    private async Task<BuildDto?> GetBuildDtoAsync(string buildName)
    {
        try
        {
            var activeBuild = _buildService.GetActiveBuild(buildName);
            var buildConfig = _buildService.GetBuildConfiguration(buildName);

            if (buildConfig == null)
                return null;

            var buildDto = new BuildDto
            {
                Name = buildName,
                Status = activeBuild?.IsRunning == true ? "Running" : "Idle",
                IsRunning = activeBuild?.IsRunning ?? false,
                LastTrigger = activeBuild?.LastTrigger ?? default,
                StartTime = activeBuild?.IsRunning == true ? activeBuild.LastTrigger : (DateTime?)null,
                EndTime = activeBuild?.IsRunning == false ? activeBuild.LastTrigger : (DateTime?)null
            };

            // Add chat-related properties if this is a chat build using computed property
            if (activeBuild?.IsRunning == true && buildConfig.IsChatBuild)
            {
                buildDto.ChatId = buildConfig.ChatId;
            }

            // Add display and autofix options
            buildDto.Display = buildConfig.Display ?? "always";
            buildDto.Autofix = buildConfig.Autofix ?? "always";

            // Load build results if not currently running
            if (activeBuild?.IsRunning != true)
            {
                await LoadBuildResultsAsync(buildDto);
            }

            // Calculate duration
            if (buildDto.StartTime.HasValue && buildDto.EndTime.HasValue)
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
    /// Updates the DTO in place from the three result files; a missing file leaves its fields as
    /// they were. An exception is only logged, so fields set before it are kept.
    /// </summary>
    private async Task LoadBuildResultsAsync(BuildDto buildDto)
    {
        try
        {
            var errorsFile = Path.Combine(_buildOutputDir, $"{buildDto.Name}.errors.txt");
            var warningsFile = Path.Combine(_buildOutputDir, $"{buildDto.Name}.warnings.txt");
            var outputFile = Path.Combine(_buildOutputDir, $"{buildDto.Name}.output.txt");
            if (System.IO.File.Exists(errorsFile))
            {
                var errorContent = await System.IO.File.ReadAllTextAsync(errorsFile);
                // Empty lines are dropped, so a file holding only newlines gives no lines and
                // Errors becomes empty.
                var errorLines = errorContent.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                if (errorLines.Length > 0)
                {
                    var firstLine = errorLines[0].Trim();
                    // A header such as "3 errors" sets ErrorCount to 3 and keeps only the lines
                    // after it; "1 error" lacks the suffix, so the whole file is kept and the
                    // count is unchanged.
                    if (firstLine.EndsWith(" errors"))
                    {
                        if (int.TryParse(firstLine.Replace(" errors", ""), out var errorCount))
                        {
                            buildDto.ErrorCount = errorCount;
                        }
                        buildDto.Errors = string.Join("\n", errorLines.Skip(1));
                    }
                    else
                    {
                        buildDto.Errors = errorContent;
                    }
                }
                else
                {
                    buildDto.Errors = string.Empty;
                }
            }
            if (System.IO.File.Exists(warningsFile))
            {
                var warningContent = await System.IO.File.ReadAllTextAsync(warningsFile);
                var warningLines = warningContent.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                if (warningLines.Length > 0)
                {
                    var firstLine = warningLines[0].Trim();
                    // Same header rule as errors: "2 warnings" sets WarningCount to 2 and drops
                    // that line.
                    if (firstLine.EndsWith(" warnings"))
                    {
                        if (int.TryParse(firstLine.Replace(" warnings", ""), out var warningCount))
                        {
                            buildDto.WarningCount = warningCount;
                        }
                        buildDto.Warnings = string.Join("\n", warningLines.Skip(1));
                    }
                    else
                    {
                        buildDto.Warnings = warningContent;
                    }
                }
                else
                {
                    buildDto.Warnings = string.Empty;
                }
            }
            if (System.IO.File.Exists(outputFile))
            {
                var outputContent = await System.IO.File.ReadAllTextAsync(outputFile);

                // Check if the output contains a stop string and should be empty
                var shouldHaveEmptyOutput = this.ContainsStopString(buildDto.Name, outputContent);

                if (shouldHaveEmptyOutput)
                {
                    // Delete the output file to clean up
                    System.IO.File.Delete(outputFile);
                    _logger.LogDebug("Deleted output file for {BuildName} as it contains stop string", buildDto.Name);
                    buildDto.Output = "";
                }
                else
                {
                    buildDto.Output = outputContent;
                }
            }
            // Status precedence is Failed, then Warning, then Success when there is any output,
            // else Idle; a build with errors is Failed even when it also has warnings.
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
    /// Resolves the output path and rejects names that would leave the build folder; for example
    /// "../x" resolves to "../x.output.txt" relative to the folder and returns null.
    /// </summary>
    private string? GetBuildOutputFilePath(string buildName)
    {
        var baseDir = Path.GetFullPath(_buildOutputDir);
        var filePath = Path.GetFullPath(Path.Combine(baseDir, $"{buildName}.output.txt"));
        var relative = Path.GetRelativePath(baseDir, filePath);
        if (Path.IsPathRooted(relative) || relative == ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar) ||
            relative.StartsWith(".." + Path.AltDirectorySeparatorChar))
        {
            return null;
        }
        return filePath;
    }

    /// <summary>
    /// Returns false when the build has no configuration or no stop strings; otherwise any
    /// case-sensitive ordinal substring match counts.
    /// </summary>
    private bool ContainsStopString(string buildName, string content)
    {
        var buildConfig = _buildService.GetBuildConfiguration(buildName);
        if (buildConfig?.StopStrings == null || !buildConfig.StopStrings.Any()) return false;

        return buildConfig.StopStrings.Any(stopString => content.Contains(stopString));
    }

    /// <summary>
    /// Gets the chat transcript path for a given chat ID
    /// </summary>
    private string GetChatTranscriptPath(string chatId)
    {
        // Try to get the ChatService to resolve the chat path properly
        var chatService = HttpContext.RequestServices.GetService<ChatService>();
        // ChatService is optional in the request services; it is used only when it is registered
        // and the id is numeric.
        if (chatService != null && int.TryParse(chatId, out var chatIdInt))
        {
            return chatService.GetChatMarkdownPath(chatIdInt);
        }

        // Fall back to project-specific path construction
        var projectRoot = _projectSettingsService.GetProjectRoot();
        var projectFolder = Path.GetFileName(projectRoot);
        return Path.Combine("/chats", projectFolder, $"{chatId}.md");
    }
}
