/*
 * Serves create, read, update and delete endpoints for named environments, each a list of variable
 * strings stored through EnvironmentService, plus endpoints that list providers and copy one
 * provider environment into a local one. Every successful write sends "environmentUpdated" to all
 * SignalR clients and then runs BroadcastContextLengthAsync. That method re-resolves the currently
 * selected environment and pushes its MODEL_CONTEXT_LENGTH when the value parses as an integer.
 */
namespace Code.Controllers;

using Code.Models;
using Code.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Code.Hubs;

public class CreateEnvironmentRequest
{
    /// <summary>
    /// Entries are variable strings; CreateFromProvider builds them as "NAME=value". A null list is
    /// replaced with an empty one by the actions.
    /// </summary>
    public List<string> Variables { get; set; }
}

public class UpdateEnvironmentRequest
{
    public List<string> Variables { get; set; }
}

public class CreateFromProviderRequest
{
    /// <summary>
    /// Index into the named provider's environments; an index the provider service rejects answers
    /// 400.
    /// </summary>
    public int EnvIndex { get; set; }
}

[ApiController]
[Route("api/[controller]")]
public class EnvironmentsController : ControllerBase
{
    private readonly EnvironmentService _environmentService;
    private readonly IHubContext<SvelteChatHub> _hubContext;
    private readonly SettingsService _settingsService;
    private readonly ProvidersService _providersService;

    public EnvironmentsController(EnvironmentService environmentService, IHubContext<SvelteChatHub> hubContext, SettingsService settingsService, ProvidersService providersService)
    {
        _environmentService = environmentService;
        _hubContext = hubContext;
        _settingsService = settingsService;
        _providersService = providersService;
    }

    [HttpGet]
    public ActionResult<List<EnvironmentDto>> GetAllEnvironments()
    {
        var environments = _environmentService.GetAllEnvironments();
        return Ok(environments);
    }

    [HttpGet("has-environments")]
    public ActionResult<bool> HasEnvironments()
    {
        return Ok(_environmentService.HasEnvironments());
    }

    [HttpGet("{name}")]
    public ActionResult<EnvironmentDto> GetEnvironment(string name)
    {
        var environment = _environmentService.GetEnvironment(name);
        if (environment == null)
        {
            return NotFound();
        }

        return Ok(environment);
    }

    [HttpPost("{name}")]
    public async Task<ActionResult> CreateEnvironment(string name, [FromBody] CreateEnvironmentRequest request)
    {
        // Only whitespace names are rejected here; the same check guards UpdateEnvironment.
        if (string.IsNullOrWhiteSpace(name))
        {
            return BadRequest(new { message = Extensions.Translate("Environment name is required") });
        }

        // Create and update share CreateOrUpdateEnvironment, so POST on an existing name
        // overwrites it; the actions differ only in answering 201 with a Location to
        // GetEnvironment versus 200.
        _environmentService.CreateOrUpdateEnvironment(name, request.Variables ?? []);
        await _hubContext.Clients.All.SendAsync("environmentUpdated");
        await BroadcastContextLengthAsync();
        var environment = _environmentService.GetEnvironment(name);
        return CreatedAtAction(nameof(GetEnvironment), new { name }, environment);
    }

    [HttpPut("{name}")]
    public async Task<ActionResult<EnvironmentDto>> UpdateEnvironment(string name, [FromBody] UpdateEnvironmentRequest request)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return BadRequest(new { message = Extensions.Translate("Environment name is required") });
        }

        _environmentService.CreateOrUpdateEnvironment(name, request.Variables ?? []);
        await _hubContext.Clients.All.SendAsync("environmentUpdated");
        await BroadcastContextLengthAsync();
        var environment = _environmentService.GetEnvironment(name);
        return Ok(environment);
    }

    [HttpDelete("{name}")]
    public async Task<ActionResult> DeleteEnvironment(string name)
    {
        try
        {
            // A KeyNotFoundException from the service answers 404, and because it is thrown before
            // the broadcasts, no clients are notified for a missing name.
            _environmentService.DeleteEnvironment(name);
            await _hubContext.Clients.All.SendAsync("environmentUpdated");
            await BroadcastContextLengthAsync();
            return NoContent();
        }
        catch (KeyNotFoundException)
        {
            return NotFound();
        }
    }

    [HttpGet("{name}/resolved")]
    public ActionResult<Dictionary<string, string>> GetResolvedEnvironment(string name)
    {
        var resolved = _environmentService.ResolveVariables(name);
        return Ok(resolved);
    }

    [HttpGet("providers")]
    public ActionResult GetProviders()
    {
        var providers = _providersService.GetAllProviders();
        return Ok(new { providers, parseError = _providersService.ParseError });
    }

    [HttpPost("providers/{providerName}/environments")]
    public async Task<ActionResult> CreateFromProvider(string providerName, [FromBody] CreateFromProviderRequest request)
    {
        // A null result is ambiguous, so the provider is looked up again to tell an unknown
        // provider (404) from a bad index (400).
        var envDto = _providersService.GetProviderEnvironment(providerName, request.EnvIndex);
        if (envDto == null)
        {
            var provider = _providersService.GetProvider(providerName);
            if (provider == null)
            {
                return NotFound(new { message = Extensions.Translate("Provider '{name}' not found", null, new Dictionary<string, string> { ["name"] = providerName }) });
            }
            return BadRequest(new { message = Extensions.Translate("Environment index {index} is out of range", null, new Dictionary<string, string> { ["index"] = request.EnvIndex.ToString() }) });
        }

        // The name actually used can differ from the provider's, so it is returned in the response
        // for the client to select.
        var envName = _providersService.GetAvailableEnvironmentName(envDto.Name);
        // For example, a variable with Name API_KEY and Value abc becomes "API_KEY=abc".
        var variables = envDto.Variables.Select(v => v.Name + "=" + v.Value).ToList();

        _environmentService.CreateOrUpdateEnvironment(envName, variables);
        await _hubContext.Clients.All.SendAsync("environmentUpdated");
        await BroadcastContextLengthAsync();

        return Ok(new { name = envName });
    }

    private async Task BroadcastContextLengthAsync()
    {
        try
        {
            var selectedEnvObj = await _settingsService.GetSettingAsync("selectedEnvironment");
            var selectedEnv = selectedEnvObj?.ToString();
            // No selected environment means nothing is sent, since there is no context length to
            // resolve.
            if (string.IsNullOrEmpty(selectedEnv))
            {
                return;
            }

            var resolvedVars = _environmentService.ResolveVariables(selectedEnv);
            // For example, "8192" sends tokenLength 8192, while "8k" fails TryParse and sends
            // nothing.
            if (resolvedVars.TryGetValue("MODEL_CONTEXT_LENGTH", out var contextLength) &&
                int.TryParse(contextLength, out var tokenLength))
            {
                await _hubContext.Clients.All.SendAsync("contextLengthChanged", new { tokenLength });
            }
        }
        catch (Exception ex)
        {
            // Errors go only to standard error, so a failed broadcast never fails the write
            // endpoint that called it.
            await Console.Error.WriteLineAsync($"Failed to broadcast context length: {ex.Message}");
        }
    }
}
