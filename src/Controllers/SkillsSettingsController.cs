/*
 * Manages per-skill activation settings, a configuration with a color for each skill name, through
 * SkillsSettingsService. An update drops skill names that SkillsService does not list and replaces
 * malformed colors. It is then written together with the MD5 the client expects, and an
 * InvalidOperationException from that write is answered with 409 and an optimisticLockingFailed
 * flag. Migration passes enabled flags and colors sent by the browser to the service. A successful
 * update or migration broadcasts skillsSettingsChanged with the resulting MD5 to all SignalR
 * clients.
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
/// Request model for updating skills settings
/// </summary>
public class SkillsSettingsUpdateRequest
{
    /// <summary>
    /// Dictionary of skill names to their configuration (color, category)
    /// </summary>
    public Dictionary<string, SkillConfig> Activated { get; set; } = new();
    
    /// <summary>
    /// Expected MD5 hash of the file (for optimistic locking)
    /// </summary>
    public string ExpectedMd5 { get; set; } = string.Empty;
}

/// <summary>
/// Request model for migrating browser settings to server
/// </summary>
public class SkillsMigrationRequest
{
    /// <summary>
    /// Dictionary of skill names to enabled status
    /// </summary>
    public Dictionary<string, bool>? EnabledSkills { get; set; }
    
    /// <summary>
    /// Dictionary of skill names to color hex codes
    /// </summary>
    public Dictionary<string, string>? SkillColors { get; set; }
}

/// <summary>
/// Response model for migration
/// </summary>
public class SkillsMigrationResponse
{
    /// <summary>
    /// Whether migration was successful
    /// </summary>
    public bool Migrated { get; set; }
    
    /// <summary>
    /// The settings after migration
    /// </summary>
    public SkillsSettingsResponse? Settings { get; set; }
    
    /// <summary>
    /// Optional message
    /// </summary>
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Controller for managing skills settings in skills.yml
/// </summary>
[ApiController]
[Route("api/skills-settings")]
public class SkillsSettingsController : ControllerBase
{
    private readonly ILogger<SkillsSettingsController> _logger;
    /// <summary>
    /// Reads, writes and initializes the settings; the MD5 values sent in responses and broadcasts
    /// come from its results.
    /// </summary>
    private readonly SkillsSettingsService _skillsSettingsService;
    private readonly IHubContext<SvelteChatHub> _hubContext;
    /// <summary>
    /// Used only so that UpdateSettings can list the existing skills and drop names that are not
    /// among them.
    /// </summary>
    private readonly SkillsService _skillsService;

    public SkillsSettingsController(
        ILogger<SkillsSettingsController> logger,
        SkillsSettingsService skillsSettingsService,
        IHubContext<SvelteChatHub> hubContext,
        SkillsService skillsService)
    {
        _logger = logger;
        _skillsSettingsService = skillsSettingsService;
        _hubContext = hubContext;
        _skillsService = skillsService;
    }

    /// <summary>
    /// Gets the current skills settings (merged with defaults)
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<SkillsSettingsResponse>> GetSettings()
    {
        try
        {
            // Returned exactly as the service produces it; any failure becomes a translated 500.
            var result = await _skillsSettingsService.GetSkillsSettingsAsync();
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get skills settings");
            return StatusCode(500, new { error = "Failed to load skills settings".Translate() });
        }
    }

    /// <summary>
    /// Updates the skills settings
    /// </summary>
    [HttpPost("update")]
    public async Task<ActionResult<SkillsSettingsResponse>> UpdateSettings(
        [FromBody] SkillsSettingsUpdateRequest request)
    {
        try
        {
            // Despite the property initializer, System.Text.Json sets Activated to null when the
            // JSON sends an explicit null, so the check is still needed.
            if (request.Activated == null)
            {
                return BadRequest(new { error = "Activated dictionary is required".Translate() });
            }

            // Unknown names are removed rather than rejected. For example, Activated {a, ghost}
            // with only "a" in the catalogue is saved as {a}.
            var availableSkills = await _skillsService.ListSkillsAsync();
            // Built with the default string comparer, so name matching is case-sensitive.
            var availableSkillNames = new HashSet<string>(availableSkills.Select(s => s.Name));
            
            // ToList materialises the keys first, so the loop below can remove entries without
            // changing the dictionary while it is being enumerated.
            var invalidSkills = request.Activated.Keys.Where(k => !availableSkillNames.Contains(k)).ToList();
            if (invalidSkills.Count > 0)
            {
                _logger.LogWarning("Invalid skill names in update request: {Skills}", string.Join(", ", invalidSkills));
                foreach (var invalidSkill in invalidSkills)
                {
                    request.Activated.Remove(invalidSkill);
                }
            }

            var colorErrors = new List<string>();
            foreach (var (key, value) in request.Activated)
            {
                // A bad color does not fail the request: it is recorded for the warning log and
                // overwritten with the fallback value before saving.
                if (!IsValidHexColor(value.Color))
                {
                    colorErrors.Add("Invalid color for '{key}': {color}".Translate(new Dictionary<string, string> { { "key", key }, { "color", value.Color } }));
                    value.Color = "#888888";
                }
            }
            
            if (colorErrors.Count > 0)
            {
                _logger.LogWarning("Color validation errors: {Errors}", string.Join("; ", colorErrors));
            }
            
            // The settings object is built only from the filtered request, with the version fixed
            // at "1.0"; nothing from the current settings is merged in here.
            var skillsYml = new SkillsYml
            {
                Skills = new SkillsSettings
                {
                    Version = "1.0",
                    Activated = request.Activated
                }
            };

            // ExpectedMd5 can still be null if the JSON sends null, so it is coalesced to an empty
            // string before it is passed on.
            var response = await _skillsSettingsService.WriteSkillsSettingsAsync(
                skillsYml,
                request.ExpectedMd5 ?? string.Empty);

            // Sent only after the write succeeds, carrying the MD5 from the write response for
            // clients to compare with the one they hold.
            await _hubContext.Clients.All.SendAsync("skillsSettingsChanged", new
            {
                md5 = response.Md5,
                timestamp = DateTime.UtcNow
            });

            _logger.LogInformation("Skills settings updated and broadcasted with MD5: {Md5}", response.Md5);

            return Ok(response);
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException here is reported as a lost optimistic lock, and the
            // extra flag lets clients tell it apart from other errors.
            return Conflict(new { error = ex.Message, optimisticLockingFailed = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update skills settings");
            return StatusCode(500, new { error = "Failed to update skills settings".Translate() });
        }
    }

    /// <summary>
    /// Migrates skills settings from browser localStorage to skills.yml
    /// </summary>
    [HttpPost("migrate")]
    public async Task<ActionResult<SkillsMigrationResponse>> MigrateFromBrowser(
        [FromBody] SkillsMigrationRequest request)
    {
        try
        {
            // Absent dictionaries are replaced with empty ones, so the service always receives
            // non-null arguments.
            var enabledSkills = request.EnabledSkills ?? new Dictionary<string, bool>();
            var colors = request.SkillColors ?? new Dictionary<string, string>();

            var result = await _skillsSettingsService.InitializeFromBrowserAsync(enabledSkills, colors);

            // A null result means nothing was migrated; the caller still gets 200, with Migrated
            // false.
            if (result == null)
            {
                return Ok(new SkillsMigrationResponse
                {
                    Message = "No migration needed - file already exists or no settings to migrate".Translate(),
                    Migrated = false
                });
            }

            // The settings are read again after migration, so the response and the broadcast carry
            // what GetSkillsSettingsAsync returns, including its MD5.
            var settings = await _skillsSettingsService.GetSkillsSettingsAsync();

            await _hubContext.Clients.All.SendAsync("skillsSettingsChanged", new
            {
                md5 = settings.Md5,
                timestamp = DateTime.UtcNow
            });

            return Ok(new SkillsMigrationResponse
            {
                Message = "Settings migrated successfully".Translate(),
                Migrated = true,
                Settings = settings
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to migrate settings");
            return StatusCode(500, new { error = "Failed to migrate settings".Translate() });
        }
    }

    /// <summary>
    /// Validates hex color format (#RGB or #RRGGBB)
    /// </summary>
    private static bool IsValidHexColor(string color)
    {
        // Accepts only "#" followed by exactly 3 or 6 characters that pass the digit or a-f/A-F
        // test. For example, "#0aF" and "#00AAFF" pass, while "00AAFF" (no hash) and "#12345"
        // (five characters) fail.
        if (string.IsNullOrEmpty(color))
            return false;

        if (color.StartsWith("#"))
        {
            if (color.Length == 7 || color.Length == 4)
            {
                return color.Skip(1).All(c => char.IsDigit(c) || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'));
            }
        }

        return false;
    }
}
