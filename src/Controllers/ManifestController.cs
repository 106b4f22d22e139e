/*
 * Serves the web app manifest that lets browsers install the /mobile interface as a standalone
 * app. The manifest is built on every request. Its name, short name and description come from
 * ProjectSettingsService, and every other field is fixed in code.
 */
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace Code.Controllers;

[ApiController]
public class ManifestController : ControllerBase
{
    private readonly Services.ProjectSettingsService _projectSettings;

    public ManifestController(Services.ProjectSettingsService projectSettings)
    {
        _projectSettings = projectSettings;
    }

    /// <summary>
    /// The leading slash makes this an absolute route, so it answers at /manifest.json with no api
    /// prefix.
    /// </summary>
    [HttpGet("/manifest.json")]
    public IActionResult GetManifest()
    {
        var projectName = _projectSettings.GetProjectName();

        // start_url and scope are both /mobile, so the installed app opens there and treats paths
        // outside /mobile as out of scope. Only the 192, 512 and 1024 pixel icons are also marked
        // maskable.
        var manifest = new
        {
            name = projectName,
            short_name = projectName,
            description = projectName + " - AI-powered development environment",
            start_url = "/mobile",
            display = "standalone",
            theme_color = "#000000",
            background_color = "#4a9eff",
            scope = "/mobile",
            orientation = "any",
            icons = new[]
            {
                new { src = "/icons/icon-72x72.png", sizes = "72x72", type = "image/png", purpose = "any" },
                new { src = "/icons/icon-96x96.png", sizes = "96x96", type = "image/png", purpose = "any" },
                new { src = "/icons/icon-128x128.png", sizes = "128x128", type = "image/png", purpose = "any" },
                new { src = "/icons/icon-144x144.png", sizes = "144x144", type = "image/png", purpose = "any" },
                new { src = "/icons/icon-152x152.png", sizes = "152x152", type = "image/png", purpose = "any" },
                new { src = "/icons/icon-167x167.png", sizes = "167x167", type = "image/png", purpose = "any" },
                new { src = "/icons/icon-180x180.png", sizes = "180x180", type = "image/png", purpose = "any" },
                new { src = "/icons/icon-192x192.png", sizes = "192x192", type = "image/png", purpose = "any maskable" },
                new { src = "/icons/icon-384x384.png", sizes = "384x384", type = "image/png", purpose = "any" },
                new { src = "/icons/icon-512x512.png", sizes = "512x512", type = "image/png", purpose = "any maskable" },
                new { src = "/icons/icon-1024x1024.png", sizes = "1024x1024", type = "image/png", purpose = "any maskable" }
            }
        };

        // Serializing with default JsonSerializer options keeps snake_case names such as
        // short_name and start_url exactly as written. Content sets the manifest media type
        // instead of plain application/json.
        return Content(JsonSerializer.Serialize(manifest), "application/manifest+json");
    }
}
