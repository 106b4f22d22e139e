/*
 * Runs one config validation synchronously and reports its progress through a callback that
 * receives the build name, this manager and a status string. "buildStarted" is sent first, then
 * exactly one of "buildCompleted", "buildCompletedWithWarnings" or "buildFailed". Each run
 * rewrites three files in the build config directory, and the errors and warnings files start with
 * a line such as "2 errors", whose leading number is what ChatBuildWatcher's ParseIssueCount
 * reads.
 */
namespace Code.Services.Build;

/// <summary>
/// Lightweight manager that integrates a config validation build into the BuildService status flow.
/// Does not extend BuildManager (those are shell-command-driven).
/// </summary>
public class ValidationBuildManager
{
    private readonly string _name;
    private readonly string _configFileName;
    private readonly ConfigValidationService _validationService;
    private readonly string _projectRoot;
    private readonly Action<string, ValidationBuildManager, string> _onStatusUpdated;
    private readonly ILogger _logger;

    public string Name => _name;
    public bool IsRunning { get; private set; }
    /// <summary>
    /// Stays DateTime.MinValue until the first run finishes; it is set after validation, so it
    /// marks completion, not start.
    /// </summary>
    public DateTime LastTrigger { get; private set; } = DateTime.MinValue;

    public ValidationBuildManager(
        string name,
        string configFileName,
        ConfigValidationService validationService,
        string projectRoot,
        Action<string, ValidationBuildManager, string> onStatusUpdated,
        ILogger logger)
    {
        _name = name;
        _configFileName = configFileName;
        _validationService = validationService;
        _projectRoot = projectRoot;
        _onStatusUpdated = onStatusUpdated;
        _logger = logger;
    }

    /// <summary>
    /// Triggers the validation. Runs synchronously since it only parses a local YAML file.
    /// </summary>
    public void TriggerValidation()
    {
        // Set before the callback so a listener handling "buildStarted" sees the manager as
        // running.
        IsRunning = true;
        _onStatusUpdated(_name, this, "buildStarted");

        try
        {
            var result = _validationService.ValidateConfig(_configFileName, _projectRoot);
            // The files are written before the final status callback, so a listener reacting to it
            // reads the new counts.
            SaveBuildResults(result);

            // Errors take precedence: 2 errors and 3 warnings give "buildFailed", 0 errors and 3
            // warnings give "buildCompletedWithWarnings".
            var status = result.Errors.Count > 0 ? "buildFailed" :
                         result.Warnings.Count > 0 ? "buildCompletedWithWarnings" : "buildCompleted";

            LastTrigger = DateTime.UtcNow;
            _logger.LogInformation(
                "Validation build {Name} completed: {Errors} errors, {Warnings} warnings",
                _name, result.Errors.Count, result.Warnings.Count);

            IsRunning = false;
            _onStatusUpdated(_name, this, status);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Validation build {Name} failed", _name);
            // On an unexpected exception the files are still rewritten: one error with the
            // message, and the full exception text as output.
            SaveBuildResults(new ConfigValidationResult
            {
                Errors = { $"Validation failed: {ex.Message}" },
                RawOutput = ex.ToString()
            });
            IsRunning = false;
            LastTrigger = DateTime.UtcNow;
            _onStatusUpdated(_name, this, "buildFailed");
        }
    }

    /// <summary>
    /// UTF-8 without a byte order mark, shared by all instances.
    /// </summary>
    private static readonly System.Text.Encoding Utf8NoBom = new System.Text.UTF8Encoding(false);

    /// <summary>
    /// Writes results to {name}.output.txt/.errors.txt/.warnings.txt in the build config directory,
    /// following the same file convention as BuildManager.
    /// </summary>
    private void SaveBuildResults(ConfigValidationResult result)
    {
        var buildDir = BrandService.GetConfigFilePath(_projectRoot, "build");
        Directory.CreateDirectory(buildDir);

        var outputFilePath = Path.Combine(buildDir, $"{_name}.output.txt");
        File.WriteAllText(outputFilePath, result.RawOutput, Utf8NoBom);

        var errorsFilePath = Path.Combine(buildDir, $"{_name}.errors.txt");
        // Errors "a" and "b" produce "2 errors\na\nb"; no errors produce just "0 errors", so the
        // first line's leading number always matches the count.
        var errorContent = result.Errors.Count > 0
            ? $"{result.Errors.Count} errors\n{string.Join('\n', result.Errors)}"
            : "0 errors";
        File.WriteAllText(errorsFilePath, errorContent, Utf8NoBom);

        var warningsFilePath = Path.Combine(buildDir, $"{_name}.warnings.txt");
        var warningContent = result.Warnings.Count > 0
            ? $"{result.Warnings.Count} warnings\n{string.Join('\n', result.Warnings)}"
            : "0 warnings";
        File.WriteAllText(warningsFilePath, warningContent, Utf8NoBom);
    }

    /// <summary>
    /// Returns a default build configuration for the validation manager.
    /// </summary>
    public BuildConfiguration GetBuildConfiguration()
    {
        // A new instance on each call, with display set to warnings and autofix set to never.
        return new BuildConfiguration
        {
            Display = "warnings",
            Autofix = "never"
        };
    }
}
