/*
 * Exposes AutoFix controls over HTTP: turning it on or off, reading whether it is on, starting a
 * manual processing run, stopping running instances and cleaning up stale ones. Each action only
 * forwards to the injected AutoFixService and turns the outcome into a response. Any exception is
 * logged and becomes a 500 with success set to false and a translated error message, so callers
 * always get a JSON body.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Code.Services;
using System;


namespace Code.Controllers;

[ApiController]
[Route("api/[controller]")]
public class AutoFixController : ControllerBase
{
    private readonly AutoFixService _autoFixService;
    private readonly ILogger<AutoFixController> _logger;

    public AutoFixController(AutoFixService autoFixService, ILogger<AutoFixController> logger)
    {
        _autoFixService = autoFixService;
        _logger = logger;
    }

    /// <summary>
    /// The body is a bare JSON boolean, for example true, not an object; the value is echoed back
    /// once the service has stored it.
    /// </summary>
    [HttpPost("toggle")]
    public async Task<IActionResult> ToggleAutomation([FromBody] bool enabled)
    {
        try
        {
            await _autoFixService.SetEnabledAsync(enabled);

            _logger.LogInformation("AutoFix toggled to: {Enabled}", enabled);
            return Ok(new { success = true, enabled = enabled });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to toggle automation");
            return StatusCode(500, new { success = false, error = Extensions.Translate("Failed to toggle AutoFix", null, null) });
        }
    }

    /// <summary>
    /// Wraps the service's boolean in AutoFixStatusDto so the response is an object such as
    /// {"enabled": true}.
    /// </summary>
    [HttpGet("status")]
    public async Task<ActionResult<AutoFixStatusDto>> GetStatus()
    {
        try
        {
            var enabled = await _autoFixService.GetStatusAsync();
            return Ok(new AutoFixStatusDto { Enabled = enabled });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get automation status");
            return StatusCode(500, new { success = false, error = Extensions.Translate("Failed to get AutoFix status", null, null) });
        }
    }

    /// <summary>
    /// Succeeds once the service call returns; the message only confirms that processing was
    /// triggered.
    /// </summary>
    [HttpPost("trigger-manual")]
    public async Task<IActionResult> TriggerManualProcessing()
    {
        try
        {
            await _autoFixService.ManualTriggerProcessing();

            return Ok(new { success = true, message = Extensions.Translate("Manual AutoFix processing triggered", null, null) });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to trigger manual processing");
            return StatusCode(500, new { success = false, error = Extensions.Translate("Failed to trigger manual AutoFix processing", null, null) });
        }
    }

    [HttpPost("stop-all-automation")]
    public async Task<IActionResult> StopAllAutomationInstances()
    {
        try
        {
            // Stop all AutoFix instances
            await _autoFixService.StopAllAutomationInstancesAsync();

            return Ok(new { success = true, message = Extensions.Translate("Stopped all AutoFix instances", null, null) });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stop all automation instances");
            return StatusCode(500, new { success = false, error = Extensions.Translate("Failed to stop AutoFix instances", null, null) });
        }
    }

    /// <summary>
    /// The service's returned text is passed through unchanged as the success message.
    /// </summary>
    [HttpPost("force-cleanup-stale-instances")]
    public async Task<IActionResult> ForceCleanupStaleInstances()
    {
        try
        {
            var result = await _autoFixService.ForceCleanupStaleInstancesAsync();
            return Ok(new { success = true, message = result });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to force cleanup stale instances");
            return StatusCode(500, new { success = false, error = Extensions.Translate("Failed to force cleanup stale AutoFix instances", null, null) });
        }
    }


}

/// <summary>
/// Response shape for the status endpoint.
/// </summary>
public class AutoFixStatusDto
{
    public bool Enabled { get; set; }
}
