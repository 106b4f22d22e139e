/*
 * Exposes the skill catalogue over HTTP under api/skills. Each action passes its request to
 * SkillsService and turns the service's exceptions into status codes: ArgumentException becomes
 * 400, DirectoryNotFoundException 404, and InvalidOperationException becomes 409 on create but 400
 * on Git pull and push. Any other exception is logged and answered with a translated 500 message
 * that hides the exception text. The Git pull and push actions also invalidate the service cache
 * and broadcast a skillsGitStatusUpdated event to every connected SignalR client. Push first reads
 * the configured Git URL from BrandService to decide whether the remote step runs at all.
 */
using Code.Constants;
using Code.Hubs;
using Code.Models;
using Code.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace Code.Controllers;

/// <summary>
/// Controller for skill management operations
/// </summary>
[ApiController]
[Route("api/skills")]
public class SkillsController : ControllerBase
{
    /// <summary>
    /// Injected service behind every endpoint here; it handles listing, CRUD, export and import,
    /// the cache and the Git operations.
    /// </summary>
    private readonly SkillsService _skillsService;
    private readonly ILogger<SkillsController> _logger;
    /// <summary>
    /// A hub context lets the controller send SignalR messages outside a hub method; here it is
    /// used only for skillsGitStatusUpdated events after a pull or push.
    /// </summary>
    private readonly IHubContext<SvelteChatHub> _hubContext;
    /// <summary>
    /// Used only by PushToRemote, to read the SKILLS_GIT_URL environment value.
    /// </summary>
    private readonly BrandService _brandService;

    /// <summary>
    /// ASP.NET Core dependency injection supplies all four dependencies when it creates the
    /// controller for a request.
    /// </summary>
    public SkillsController(SkillsService skillsService, ILogger<SkillsController> logger, IHubContext<SvelteChatHub> hubContext, BrandService brandService)
    {
        _skillsService = skillsService;
        _logger = logger;
        _hubContext = hubContext;
        _brandService = brandService;
    }

    /// <summary>
    /// List all available skills
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<List<SkillListItem>>> ListSkills()
    {
        try
        {
            // The service result is returned unchanged, and any failure, whatever its type,
            // becomes the generic 500 response.
            var skills = await _skillsService.ListSkillsAsync();
            return Ok(skills);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error listing skills");
            return StatusCode(500, new { error = "Failed to list skills".Translate() });
        }
    }

    /// <summary>
    /// Get available skills for typeahead (name and description only)
    /// </summary>
    [HttpGet("available")]
    public async Task<ActionResult<List<object>>> GetAvailableSkillsForTypeahead()
    {
        try
        {
            // The service decides the shape of each item, which is why the action is typed as
            // List<object>.
            var skills = await _skillsService.GetAvailableSkillsForTypeaheadAsync();
            return Ok(skills);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting available skills for typeahead");
            return StatusCode(500, new { error = "Failed to get available skills".Translate() });
        }
    }

    /// <summary>
    /// Get a skill by name
    /// </summary>
    [HttpGet("{name}")]
    public async Task<ActionResult<Skill>> GetSkill(string name)
    {
        try
        {
            // A missing skill comes back as null rather than as an exception, so the 404 decision
            // is made here.
            var skill = await _skillsService.GetSkillAsync(name);
            
            if (skill == null)
            {
                // The {name} placeholder in the message is paired with the "name" key of the
                // dictionary passed to Translate.
                return NotFound(new { error = "Skill '{name}' not found".Translate(new Dictionary<string, string> { { "name", name } }) });
            }
            
            return Ok(skill);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting skill: {SkillName}", name);
            return StatusCode(500, new { error = "Failed to get skill".Translate() });
        }
    }

    /// <summary>
    /// Create a new skill
    /// </summary>
    [HttpPost]
    public async Task<ActionResult<Skill>> CreateSkill([FromBody] CreateSkillRequest request)
    {
        try
        {
            // On the 400 and 409 paths below, the exception message itself goes back to the
            // client, while the 500 path replaces it with a fixed translated text.
            var skill = await _skillsService.CreateSkillAsync(request);
            return Ok(skill);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
        catch (InvalidOperationException ex)
        {
            return Conflict(new { error = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating skill");
            return StatusCode(500, new { error = "Failed to create skill".Translate() });
        }
    }

    /// <summary>
    /// Update a skill
    /// </summary>
    [HttpPut("{name}")]
    public async Task<ActionResult> UpdateSkill(string name, [FromBody] UpdateSkillRequest request)
    {
        try
        {
            // On success only a translated confirmation is returned, not the updated skill. A
            // skill that does not exist surfaces as DirectoryNotFoundException and becomes 404.
            await _skillsService.UpdateSkillAsync(name, request);
            return Ok(new { message = "Skill updated successfully".Translate() });
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
        catch (DirectoryNotFoundException ex)
        {
            return NotFound(new { error = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating skill: {SkillName}", name);
            return StatusCode(500, new { error = "Failed to update skill".Translate() });
        }
    }

    /// <summary>
    /// Delete a skill
    /// </summary>
    [HttpDelete("{name}")]
    public ActionResult DeleteSkill(string name)
    {
        try
        {
            // Runs synchronously, unlike the other actions. An unknown name is reported through
            // DirectoryNotFoundException and answered with 404.
            _skillsService.DeleteSkill(name);
            return Ok(new { message = "Skill deleted successfully".Translate() });
        }
        catch (DirectoryNotFoundException ex)
        {
            return NotFound(new { error = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting skill: {SkillName}", name);
            return StatusCode(500, new { error = "Failed to delete skill".Translate() });
        }
    }

    /// <summary>
    /// Export a skill to JSON
    /// </summary>
    [HttpGet("{name}/export")]
    public async Task<ActionResult<SkillExport>> ExportSkill(string name)
    {
        try
        {
            // Uses the same 404 mapping as update and delete, so an unknown name is not treated as
            // a server error.
            var export = await _skillsService.ExportSkillAsync(name);
            return Ok(export);
        }
        catch (DirectoryNotFoundException ex)
        {
            return NotFound(new { error = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting skill: {SkillName}", name);
            return StatusCode(500, new { error = "Failed to export skill".Translate() });
        }
    }

    /// <summary>
    /// Export all skills to JSON
    /// </summary>
    [HttpGet("export-all")]
    public async Task<ActionResult<List<SkillExport>>> ExportAllSkills()
    {
        try
        {
            // No error is mapped per skill: a failure anywhere turns the whole export into a 500.
            var exports = await _skillsService.ExportAllSkillsAsync();
            return Ok(exports);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting all skills");
            return StatusCode(500, new { error = "Failed to export all skills".Translate() });
        }
    }

    /// <summary>
    /// Import a single skill from JSON
    /// </summary>
    [HttpPost("import")]
    public async Task<ActionResult<Skill>> ImportSkill([FromBody] SkillExport export)
    {
        try
        {
            // Unlike CreateSkill, no exception type is singled out here, so invalid input and name
            // clashes are both logged and reported as 500.
            var skill = await _skillsService.ImportSkillAsync(export);
            return Ok(skill);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error importing skill");
            return StatusCode(500, new { error = "Failed to import skill".Translate() });
        }
    }

    /// <summary>
    /// Import multiple skills from JSON
    /// </summary>
    [HttpPost("import-all")]
    public async Task<ActionResult<List<Skill>>> ImportSkills([FromBody] List<SkillExport> exports)
    {
        try
        {
            // The whole list is handed to the service in one call; if that call throws, the caller
            // gets a 500 and no list of imported skills.
            var skills = await _skillsService.ImportSkillsAsync(exports);
            return Ok(skills);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error importing skills");
            return StatusCode(500, new { error = "Failed to import skills".Translate() });
        }
    }

    /// <summary>
    /// Check if Git is enabled for skills
    /// </summary>
    [HttpGet("git-enabled")]
    public ActionResult IsGitEnabled()
    {
        // Reads the service property directly, with no try/catch around it.
        return Ok(new { gitEnabled = _skillsService.IsGitEnabled });
    }

    /// <summary>
    /// Pull skills from remote Git repository
    /// </summary>
    [HttpPost("pull")]
    public async Task<ActionResult> PullFromRemote()
    {
        try
        {
            // The pull completes before the cache is invalidated, so later reads do not serve
            // skills that were cached before the pull.
            await _skillsService.PullFromRemoteAsync();
            _skillsService.InvalidateCache();

            // The broadcast runs on a discarded background task, so the HTTP response does not
            // wait for it and a failed send never reaches this caller.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _hubContext.Clients.All.SendAsync("skillsGitStatusUpdated", new
                    {
                        action = "skillsGitStatusUpdated",
                        timestamp = DateTime.UtcNow,
                        status = "pullCompleted"
                    });
                }
                catch (Exception ex)
                {
                    // If the pullCompleted broadcast throws, a second broadcast is attempted with
                    // status pullError and the exception message.
                    _logger.LogError(ex, "Error in background file list update process");
                    await _hubContext.Clients.All.SendAsync("skillsGitStatusUpdated", new
                    {
                        action = "skillsGitStatusUpdated",
                        timestamp = DateTime.UtcNow,
                        status = "pullError",
                        error = ex.Message
                    });
                }
            });

            return Ok(new { success = true, message = "Pull completed successfully!".Translate(), has_error = true });
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException from the service becomes 400 with its message here, not
            // the 409 that CreateSkill uses.
            return BadRequest(new { error = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error pulling skills from remote");
            return StatusCode(500, new { error = "Failed to pull skills from remote".Translate() });
        }
    }

    /// <summary>
    /// Push skills to remote Git repository
    /// </summary>
    [HttpPost("push")]
    public async Task<ActionResult> PushToRemote([FromBody] PushSkillsRequest request)
    {
        try
        {
            // Check if the repository is Cyririo/Demo (demo repository) - skip push for demo repos
            var gitUrl = _brandService.GetEnvVar("SKILLS_GIT_URL");
            // True only when the URL is non-empty and contains the demo repository path, compared
            // case-insensitively. For example, an unset SKILLS_GIT_URL gives false, so the push
            // goes ahead.
            var isDemoRepo = !string.IsNullOrEmpty(gitUrl) && 
                             gitUrl.Contains("Cyririo/Demo", StringComparison.OrdinalIgnoreCase);
            
            if (!isDemoRepo)
            {
                // For a demo repository only this remote push is skipped: the cache is still
                // invalidated, pushCompleted is still broadcast, and the response is still a
                // success.
                await _skillsService.PushToRemoteAsync(request.CommitMessage);
            }
            
            _skillsService.InvalidateCache();

            // Broadcast status update to all clients
            await _hubContext.Clients.All.SendAsync("skillsGitStatusUpdated", new
            {
                action = "skillsGitStatusUpdated",
                timestamp = DateTime.UtcNow,
                status = "pushCompleted"
            });

            // The message is the same whether or not the push ran, so demo_mode is the only field
            // that tells a real push from a skipped one.
            return Ok(new 
            { 
                success = true, 
                message = "Push completed successfully!".Translate(), 
                has_error = true,
                demo_mode = isDemoRepo
            });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error pushing skills to remote");
            return StatusCode(500, new { error = "Failed to push skills to remote".Translate() });
        }
    }
}

/// <summary>
/// Request to push skills to remote
/// </summary>
public class PushSkillsRequest
{
    /// <summary>
    /// Defaults to an empty string when the request body leaves the property out, so the service
    /// never receives a missing message from that case.
    /// </summary>
    public string CommitMessage { get; set; } = string.Empty;
}
