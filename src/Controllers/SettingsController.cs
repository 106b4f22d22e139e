using System.Text.Json;
using Code.Hubs;
using Code.Models.SignalR;
using Code.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;

namespace Code.Controllers;

/// <summary>
/// Wraps the raw JSON so any value kind can be sent for any key.
/// </summary>
public class UpdateSettingRequest
{
    public JsonElement Value { get; set; }
}

[ApiController]
[Route("api/[controller]")]
public class SettingsController : ControllerBase
{
    private readonly SettingsService _settingsService;
    private readonly IHubContext<SvelteChatHub> _hubContext;

    public SettingsController(SettingsService settingsService, IHubContext<SvelteChatHub> hubContext)
    {
        _settingsService = settingsService;
        _hubContext = hubContext;
    }

    [HttpGet]
    public ActionResult<Dictionary<string, object>> GetAllSettings()
    {
        return Ok(_settingsService.GetAllSettings());
    }

    [HttpPut("{key}")]
    public async Task<ActionResult> UpdateSetting(string key, [FromBody] UpdateSettingRequest request)
    {
        // Maps JSON kinds to CLR types: true becomes bool, 5 becomes int and 0.5 becomes double.
        // Strings, null, arrays and objects fall through to ToString() and are handled as text.
        object value = request.Value.ValueKind switch
        {
            JsonValueKind.True or JsonValueKind.False => request.Value.GetBoolean(),
            JsonValueKind.Number when request.Value.TryGetInt32(out var intValue) => intValue,
            JsonValueKind.Number => request.Value.GetDouble(),
            _ => request.Value.ToString()
        };

        try
        {
            // Any key ending in "SoundVolume" with a numeric value is routed here. For example,
            // "buildSoundVolume" sets the volume for "build". Non-bool values for the two flag
            // keys fall through to SetSettingAsync.
            if (key.EndsWith("SoundVolume") && value is int or double)
            {
                // An int 1 becomes a boxed 1.0, so the (double) unbox below succeeds.
                value = Convert.ToDouble(value);
                await _settingsService.SetSoundVolume(key[..^"SoundVolume".Length], (double)value);
            }
            else if (key == "hooksEnabled" && value is bool hooksEnabled)
                await _settingsService.SetHooksEnabledAsync(hooksEnabled);
            else if (key == "enforceEnglishResponses" && value is bool enforceEnglish)
                await _settingsService.SetEnforceEnglishResponsesAsync(enforceEnglish);
            else
                await _settingsService.SetSettingAsync(key, value);
        }
        catch (ArgumentException ex)
        {
            // Only ArgumentException maps to 400; other exceptions propagate.
            return BadRequest(new { error = ex.Message.Translate() });
        }

        // Reached only after a successful save, and it sends the converted value.
        await _hubContext.Clients.All.SendAsync("StructuredEvent", new SettingChangedEvent("settingChanged", key, value));
        return Ok(new { key, value });
    }
}
