/*
 * Routes each config file to a registered IConfigValidator and turns failures into results instead
 * of exceptions. ValidateConfig picks the first validator, in registration order, whose
 * ConfigFileName matches the name case-insensitively, or whose name is the "*.parser" wildcard
 * when the file ends in ".parser". It then runs that validator on the file in the config
 * directory. ValidateAllConfigs runs every non-wildcard validator whose file exists, then sends
 * each .parser file on disk back through ValidateConfig. An empty ConfigValidationResult stands
 * both for a clean file and for "nothing to check".
 */
namespace Code.Services.Build;

/// <summary>
/// Result of validating a configuration file.
/// </summary>
public class ConfigValidationResult
{
    public List<string> Errors { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    /// <summary>
    /// A result holding only warnings still counts as valid but has issues; with 0 errors and 2
    /// warnings, IsValid is true and HasIssues is true.
    /// </summary>
    public bool HasIssues => Errors.Count > 0 || Warnings.Count > 0;
    public bool IsValid => Errors.Count == 0;
    public string RawOutput { get; set; } = "";
}

/// <summary>
/// Central validation dispatcher. Routes validation requests to the correct
/// <see cref="IConfigValidator"/> based on config file name.
/// Supports both typed validators (DI-injected) and dynamic .parser file discovery.
/// </summary>
public class ConfigValidationService
{
    private readonly List<IConfigValidator> _validators;
    private readonly ILogger<ConfigValidationService> _logger;

    public ConfigValidationService(
        IEnumerable<IConfigValidator> validators,
        ILogger<ConfigValidationService> logger)
    {
        // Copied to a list once, so the registration order fixed here decides which validator
        // FirstOrDefault returns when more than one matches.
        _validators = validators.ToList();
        _logger = logger;
    }

    /// <summary>
    /// Validates a specific config file by finding its validator and running it.
    /// </summary>
    public ConfigValidationResult ValidateConfig(string configFileName, string projectRoot)
    {
        // Empty input returns an empty result, which reads as valid with no issues rather than as
        // an error.
        if (string.IsNullOrEmpty(configFileName) || string.IsNullOrEmpty(projectRoot))
        {
            return new ConfigValidationResult();
        }

        // Find validator matching this config file name
        var validator = _validators.FirstOrDefault(
            v => v.ConfigFileName?.Equals(configFileName, StringComparison.OrdinalIgnoreCase) == true ||
                 (v.ConfigFileName == "*.parser" && configFileName.EndsWith(".parser", StringComparison.OrdinalIgnoreCase)));

        // A file with no matching validator gets the same empty result as a file that passed. For
        // example, "x.parser" goes to the wildcard validator if that was registered before an
        // exact "x.parser" validator.
        if (validator == null)
        {
            return new ConfigValidationResult();
        }

        var configDir = BrandService.GetConfigDirectory(projectRoot);
        var configFilePath = Path.Combine(configDir, configFileName);

        // A missing config file is not reported as a problem.
        if (!File.Exists(configFilePath))
        {
            return new ConfigValidationResult();
        }

        try
        {
            return validator.Validate(projectRoot, configFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Validation failed for {ConfigFile}", configFileName);
            // A throwing validator becomes one error carrying only the exception message;
            // RawOutput stays empty.
            return new ConfigValidationResult
            {
                Errors = { $"Validation failed: {ex.Message}" }
            };
        }
    }

    /// <summary>
    /// Validates all registered config files and returns results keyed by config file name.
    /// </summary>
    public Dictionary<string, ConfigValidationResult> ValidateAllConfigs(string projectRoot)
    {
        // Keys compare case-insensitively, so a later write for "Build.yml" replaces an earlier
        // "build.yml" entry.
        var results = new Dictionary<string, ConfigValidationResult>(StringComparer.OrdinalIgnoreCase);
        var configDir = BrandService.GetConfigDirectory(projectRoot);

        // Check typed validators
        foreach (var validator in _validators.Where(v => v.ConfigFileName != "*.parser"))
        {
            var configFilePath = Path.Combine(configDir, validator.ConfigFileName!);
            if (!File.Exists(configFilePath))
            {
                continue;
            }

            try
            {
                var result = validator.Validate(projectRoot, configFilePath);
                // Results are keyed by the validator's declared name, not by the file name's
                // casing on disk.
                results[validator.ConfigFileName!] = result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Validation failed for {ConfigFile}", validator.ConfigFileName);
                results[validator.ConfigFileName!] = new ConfigValidationResult
                {
                    Errors = { $"Validation failed: {ex.Message}" }
                };
            }
        }

        // Check .parser files
        if (Directory.Exists(configDir))
        {
            foreach (var parserFile in Directory.GetFiles(configDir, "*.parser"))
            {
                var fileName = Path.GetFileName(parserFile);
                try
                {
                    // ValidateConfig already catches validator exceptions. This catch only sees
                    // failures outside the validator call, and a .parser file gets an empty result
                    // when no wildcard validator is registered.
                    var result = ValidateConfig(fileName, projectRoot);
                    results[fileName] = result;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Validation failed for parser file {ParserFile}", fileName);
                    results[fileName] = new ConfigValidationResult
                    {
                        Errors = { $"Validation failed: {ex.Message}" }
                    };
                }
            }
        }

        return results;
    }
}
