/*
 * Exposes the application's license state over HTTP and lets a client replace the license.
 * GetLicenseStatus reads the current status from LicenseService and returns it as a flat JSON
 * object with a nested license block. UpdateLicense passes the submitted license text and a data
 * folder to LicenseService. On success it pushes the new status to every client connected to
 * SvelteChatHub, then returns the same shape plus a success flag. The status object is built by
 * hand in three places, so a field added to one copy must be added to the other two to keep
 * clients consistent.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Code.Services.License;
using Code.Services;
using Code.Hubs;

namespace Code.Controllers;

[ApiController]
[Route("api/license")]
public class LicenseController : ControllerBase
{
    private readonly LicenseService _licenseService;
    private readonly ILogger<LicenseController> _logger;
    /// <summary>
    /// Used only by UpdateLicense, to broadcast the licenseStatusUpdate event to all hub clients.
    /// </summary>
    private readonly IHubContext<SvelteChatHub> _hubContext;
    private readonly BrandService _brandService;

    public LicenseController(
        LicenseService licenseService,
        ILogger<LicenseController> logger,
        IHubContext<SvelteChatHub> hubContext,
        BrandService brandService)
    {
        _licenseService = licenseService;
        _logger = logger;
        _hubContext = hubContext;
        _brandService = brandService;
    }

    [HttpGet("status")]
    public IActionResult GetLicenseStatus()
    {
        var status = _licenseService.GetLicenseStatus();

        // license is null when the status carries no license. Both dates are sent as yyyy-MM-dd
        // strings, and endDate stays null whenever EndDate has no value.
        return Ok(new
        {
            isValid = status.IsValid,
            isExpired = status.IsExpired,
            isTrial = status.IsTrial,
            isPerpetual = status.IsPerpetual,
            isService = status.IsService,
            isCompany = status.IsCompany,
            daysRemaining = status.DaysRemaining,
            errorMessage = status.ErrorMessage,
            license = status.License == null ? null : new
            {
                licenseVersion = status.License.LicenseVersion,
                licenseType = status.License.LicenseType,
                description = status.License.Description,
                licensedTo = status.License.LicensedTo,
                email = status.License.Email,
                startDate = status.License.StartDate.ToString("yyyy-MM-dd"),
                endDate = status.License.EndDate?.ToString("yyyy-MM-dd")
            }
        });
    }

    [HttpPost("update")]
    public async Task<IActionResult> UpdateLicense([FromBody] UpdateLicenseRequest request)
    {
        _logger.LogInformation("License update requested");

        // Get data folder path from BrandService
        var dataFolder = _brandService.GetEnvVar("PROJECT_PATH") ?? Directory.GetCurrentDirectory();

        // When PROJECT_PATH is not set, the folder falls back to the process's current directory,
        // so the path handed to the service depends on where the app was started.
        var (success, error, status) = _licenseService.UpdateLicense(request.LicenseData, dataFolder);

        // On failure the service's error text is returned as a 400 and no broadcast is sent, so
        // connected clients keep their previous status.
        if (!success)
        {
            return BadRequest(new { error = error });
        }

        // Notify all connected clients that license has been updated
        await _hubContext.Clients.All.SendAsync("licenseStatusUpdate", new
        {
            isValid = status.IsValid,
            isExpired = status.IsExpired,
            isTrial = status.IsTrial,
            isPerpetual = status.IsPerpetual,
            isService = status.IsService,
            isCompany = status.IsCompany,
            daysRemaining = status.DaysRemaining,
            errorMessage = status.ErrorMessage,
            license = status.License == null ? null : new
            {
                licenseVersion = status.License.LicenseVersion,
                licenseType = status.License.LicenseType,
                description = status.License.Description,
                licensedTo = status.License.LicensedTo,
                email = status.License.Email,
                startDate = status.License.StartDate.ToString("yyyy-MM-dd"),
                endDate = status.License.EndDate?.ToString("yyyy-MM-dd")
            }
        });

        // From the broadcast onward, status is read without a null check, so this path relies on
        // the service returning a status whenever success is true. License itself may still be
        // null, which is why the ?. operator is used here.
        _logger.LogInformation("License updated successfully: {Type}, {Name}",
            status.License?.LicenseType, status.License?.LicensedTo);

        return Ok(new
        {
            success = true,
            isValid = status.IsValid,
            isExpired = status.IsExpired,
            isTrial = status.IsTrial,
            isPerpetual = status.IsPerpetual,
            isService = status.IsService,
            isCompany = status.IsCompany,
            daysRemaining = status.DaysRemaining,
            errorMessage = status.ErrorMessage,
            license = status.License == null ? null : new
            {
                licenseVersion = status.License.LicenseVersion,
                licenseType = status.License.LicenseType,
                description = status.License.Description,
                licensedTo = status.License.LicensedTo,
                email = status.License.Email,
                startDate = status.License.StartDate.ToString("yyyy-MM-dd"),
                endDate = status.License.EndDate?.ToString("yyyy-MM-dd")
            }
        });
    }
}

public class UpdateLicenseRequest
{
    /// <summary>
    /// Defaults to an empty string, so a body that omits the field reaches the service as an empty
    /// string rather than null.
    /// </summary>
    public string LicenseData { get; set; } = "";
}
