/*
 * Serves the frontend two things: the current brand fields and the raw content of the deployment
 * locale's translation file. It also accepts translation keys that the frontend reports as
 * missing. Both endpoints allow anonymous access. Brand data comes from the injected BrandService,
 * while translation work goes through the static TranslationService.Current.
 */
using Code.Services;
using GitignoreParserNet;
using Microsoft.AspNetCore.Mvc;

namespace Code.Controllers;

/// <summary>
/// Returns the brand information and the translation file content for the
/// deployment locale so the frontend can build its translations.
/// </summary>
[ApiController]
[Route("api/translations")]
public class TranslationsController : ControllerBase
{
    private readonly ILogger<TranslationsController> _logger;
    private readonly BrandService _brandService;

    public TranslationsController(ILogger<TranslationsController> logger, BrandService brandService)
    {
        _logger = logger;
        _brandService = brandService;
    }

    /// <summary>
    /// Returns the full translation file content for the deployment locale.
    /// </summary>
    [HttpGet]
    [Microsoft.AspNetCore.Authorization.AllowAnonymous]
    public IActionResult GetTranslations()
    {
        try
        {
            var brand = _brandService.CurrentBrand;

            // For en-US deployments (dev or prod), skip translation file – the fallback returns the key
            if (brand.Locale == "en-US")
            {
                // For en-US the content is an empty string. The brand object here has the same
                // shape as the one in the other branch, so any new brand field must be added in
                // both places.
                return Ok(new
                {
                    brand = new
                    {
                        BrandName = brand.BrandName,
                        ProductName = brand.ProductName,
                        ExeName = brand.ExeName,
                        FolderName = brand.FolderName,
                        EnvPrefix = brand.EnvPrefix,
                        WebsiteDomain = brand.WebsiteDomain,
                        Locale = brand.Locale,
                        DocumentationBase = brand.DocumentationBase
                    },
                    content = ""
                });
            }

            var translationService = TranslationService.Current;
            string content;
            // A failure to read the translation file yields empty content instead of a 500, so the
            // frontend still receives the brand data.
            try { content = translationService.GetRawTranslationFileContent(); }
            catch { content = ""; }
            // Content is returned as the raw file text; the frontend parses it.
            return Ok(new
            {
                brand = new
                {
                    BrandName = brand.BrandName,
                    ProductName = brand.ProductName,
                    ExeName = brand.ExeName,
                    FolderName = brand.FolderName,
                    EnvPrefix = brand.EnvPrefix,
                    WebsiteDomain = brand.WebsiteDomain,
                    Locale = brand.Locale,
                    DocumentationBase = brand.DocumentationBase
                },
                content = content
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get translations");
            return StatusCode(500, new { error = "Failed to load translations".Translate() });
        }
    }

    /// <summary>
    /// Appends missing translation keys to the translation file.
    /// Returns a simple OK response.
    /// </summary>
    [HttpPost("missing")]
    [Microsoft.AspNetCore.Authorization.AllowAnonymous]
    public IActionResult AppendMissingTranslations([FromBody] string[] strings)
    {
        try
        {
            // A null or empty array returns 200 without touching the translation service.
            if (strings == null || strings.Length == 0)
                return Ok();

            var translationService = TranslationService.Current;
            // The keys are passed to the service exactly as received; no filtering or
            // deduplication happens in this controller.
            translationService.AppendMissingTranslations(strings);
            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to append missing translations");
            return StatusCode(500, new { error = "Failed to append translations".Translate() });
        }
    }
}
