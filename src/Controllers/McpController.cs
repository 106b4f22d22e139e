/*
 * Wraps McpService in a small REST API under api/mcp for reading, saving and reloading MCP
 * configuration and for listing available servers. Every action catches any exception, logs it,
 * and answers 500 with a fixed translated message. The exception text itself is never sent to the
 * client.
 */
using Microsoft.AspNetCore.Mvc;
using Code.Services;
using Code.Models;

namespace Code.Controllers;

[ApiController]
[Route("api/mcp")]
public class McpController : ControllerBase
{
    private readonly McpService _mcpService;
    private readonly ILogger<McpController> _logger;

    public McpController(McpService mcpService, ILogger<McpController> logger)
    {
        _mcpService = mcpService;
        _logger = logger;
    }

    [HttpGet("config")]
    public ActionResult<McpConfig> GetConfig()
    {
        try
        {
            var config = _mcpService.GetConfig();
            return Ok(config);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading MCP config");
            return StatusCode(500, new { error = "Failed to load configuration".Translate() });
        }
    }

    [HttpPost("config")]
    public async Task<ActionResult> SaveConfig([FromBody] McpConfig config)
    {
        try
        {
            _logger.LogInformation("SaveConfig called");

            // This explicit check turns a JSON body of null into a 400 instead of passing null on
            // to the service.
            if (config == null)
            {
                _logger.LogWarning("Config is null");
                return BadRequest(new { error = "Configuration cannot be null".Translate() });
            }

            _logger.LogInformation("Config has {ServerCount} servers", config.Servers.Keys.Count);
            _logger.LogInformation("Version: {Version}", config.Version);

            // The success message is sent only after SaveConfigAsync completes. Any exception
            // thrown inside it lands in the catch below and produces a 500.
            await _mcpService.SaveConfigAsync(config);

            _logger.LogInformation("MCP configuration saved successfully");
            return Ok(new { message = "Configuration saved successfully".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving MCP config");
            return StatusCode(500, new { error = "Failed to save configuration".Translate() });
        }
    }

    [HttpGet("available")]
    public async Task<ActionResult<List<McpServerInfo>>> GetAvailableServers()
    {
        try
        {
            // The list returned by the service is passed to the client unchanged.
            var servers = await _mcpService.GetAvailableServersFromClaudeAsync();
            return Ok(servers);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading available MCP servers");
            return StatusCode(500, new { error = "Failed to load available servers".Translate() });
        }
    }

    /// <summary>
    /// POST config/reload is routed separately from POST config, so it takes no body and only asks
    /// the service to reload.
    /// </summary>
    [HttpPost("config/reload")]
    public async Task<ActionResult> ReloadConfig()
    {
        try
        {
            await _mcpService.ReloadConfigAsync();
            _logger.LogInformation("MCP configuration reloaded");
            return Ok(new { message = "Configuration reloaded".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reloading MCP config");
            return StatusCode(500, new { error = "Failed to reload configuration".Translate() });
        }
    }
}
