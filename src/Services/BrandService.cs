using Code.Models;

namespace Code.Services;

/// <summary>
/// Service for brand-specific configuration and environment variables.
/// Singleton initialized at startup based on command-line args.
/// </summary>
public class BrandService
{
    // Singleton instance
    private static BrandService? _current;
    /// <summary>
    /// Guards _current for both Initialize overloads and for Current.
    /// </summary>
    private static readonly Lock _lock = new();

    // Current brand configuration
    public BrandConfig CurrentBrand { get; }

    /// <summary>
    /// Current singleton instance. Must call Initialize before accessing.
    /// </summary>
    public static BrandService Current
    {
        // Throws until one of the Initialize overloads has run. The static helpers, such as GetEnv
        // and GetConfigFilePath, all go through here.
        get
        {
            lock (_lock)
            {
                if (_current == null)
                {
                    throw new InvalidOperationException(
                        "BrandService has not been initialized. Call BrandService.Initialize() first.");
                }

                return _current;
            }
        }
    }

    /// <summary>
    /// Initialize the BrandService from command-line arguments.
    /// Called once at application startup.
    /// </summary>
    public static BrandService Initialize(string[] args)
    {
        // The first call wins. Later calls, with either overload, return the existing instance and
        // ignore their arguments.
        lock (_lock)
        {
            if (_current == null)
            {
                _current = new BrandService(args);
            }

            return _current;
        }
    }

    /// <summary>
    /// Initialize the BrandService with an explicit brand configuration.
    /// </summary>
    public static BrandService Initialize(BrandConfig brand)
    {
        // As with the args overload, a brand passed after the first initialisation is ignored.
        lock (_lock)
        {
            if (_current == null)
            {
                _current = new BrandService(brand);
            }

            return _current;
        }
    }

    private BrandService(string[] args)
    {
        CurrentBrand = ResolveBrand(args);
    }

    private BrandService(BrandConfig brand)
    {
        CurrentBrand = brand;
    }

    /// <summary>
    /// Determine which brand to use based on command-line args.
    /// Supports: --brand meltera, -b meltera, CODE_BRAND, the executable name and legacy env vars.
    /// Default: Cyririo
    /// </summary>
    private static BrandConfig ResolveBrand(string[] args)
    {
        // Check for --brand argument
        for (var i = 0; i < args.Length - 1; i++)
        {
            // The loop stops before the last argument, so a trailing flag without a value is
            // skipped. An unrecognised value falls through to the next pair and then to the
            // environment.
            if (args[i] is "--brand" or "-b")
            {
                var brandValue = args[i + 1].ToLowerInvariant();
                if (brandValue == "meltera")
                {
                    return BrandConfig.Meltera;
                }

                if (brandValue == "cyririo")
                {
                    return BrandConfig.Cyririo;
                }
            }
        }

        // Check CODE_BRAND environment variable
        var codeBrand = Environment.GetEnvironmentVariable("CODE_BRAND");
        // Arguments take precedence over this variable, which in turn takes precedence over the
        // executable name. A value matching neither name falls through to the next check.
        if (!string.IsNullOrEmpty(codeBrand))
        {
            if (codeBrand.Equals("MelteraCode", StringComparison.OrdinalIgnoreCase))
            {
                return BrandConfig.Meltera;
            }

            if (codeBrand.Equals("MelreVex", StringComparison.OrdinalIgnoreCase))
            {
                return BrandConfig.Cyririo;
            }
        }

        // Check process executable name
        try
        {
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(processPath))
            {
                var exeName = Path.GetFileNameWithoutExtension(processPath);
                if (exeName.Equals("MelteraCode", StringComparison.OrdinalIgnoreCase))
                {
                    return BrandConfig.Meltera;
                }

                if (exeName.Equals("MelreVex", StringComparison.OrdinalIgnoreCase))
                {
                    return BrandConfig.Cyririo;
                }
            }
        }
        catch
        {
            // Ignore errors getting process path
        }

        // Fall back to legacy env vars for backward compatibility
        var legacyCyririo = Environment.GetEnvironmentVariable("MELREVEX_BRAND");
        var legacyMeltera = Environment.GetEnvironmentVariable("MELTERA_CODE_BRAND");

        // MELREVEX_BRAND is checked first and wins when both legacy variables are set. Any value
        // other than "meltera", such as "x", selects Cyririo.
        if (!string.IsNullOrEmpty(legacyCyririo))
        {
            return legacyCyririo.Equals("meltera", StringComparison.OrdinalIgnoreCase)
                ? BrandConfig.Meltera
                : BrandConfig.Cyririo;
        }

        // Any value other than "cyririo" selects Meltera.
        if (!string.IsNullOrEmpty(legacyMeltera))
        {
            return legacyMeltera.Equals("cyririo", StringComparison.OrdinalIgnoreCase)
                ? BrandConfig.Cyririo
                : BrandConfig.Meltera;
        }

        // Default to Cyririo
        return BrandConfig.Cyririo;
    }

    /// <summary>
    /// Get environment variable value with brand-specific prefix.
    /// e.g., GetEnvVar("YOUTRACK_TOKEN") returns MELREVEX_YOUTRACK_TOKEN or MELTERA_CODE_YOUTRACK_TOKEN
    /// </summary>
    public string GetEnvVar(string suffix)
    {
        // The brand-specific variable wins unless it is unset or empty. When both variables are
        // missing, the result is an empty string, never null.
        var brandVarName = CurrentBrand.GetEnvVarName(suffix);
        // Every brand other than Cyririo uses the MELTERA_CODE_ legacy prefix.
        var legacyVarName = CurrentBrand == BrandConfig.Cyririo
            ? $"MELREVEX_{suffix}"
            : $"MELTERA_CODE_{suffix}";

        var value = Environment.GetEnvironmentVariable(brandVarName);
        return !string.IsNullOrEmpty(value) ? value : Environment.GetEnvironmentVariable(legacyVarName) ?? string.Empty;
    }

    /// <summary>
    /// Static convenience method for getting environment variables with brand prefix.
    /// </summary>
    public static string GetEnv(string suffix) => Current.GetEnvVar(suffix);

    /// <summary>
    /// Get the brand config directory in a project.
    /// </summary>
    public string GetConfigDir(string projectRoot)
    {
        // Both path helpers place files under CurrentBrand.FolderName inside projectRoot. Results
        // saved under one brand are not found when running as the other.
        return Path.Combine(projectRoot, CurrentBrand.FolderName);
    }

    /// <summary>
    /// Static convenience method for getting config directory.
    /// </summary>
    public static string GetConfigDirectory(string projectRoot) => Current.GetConfigDir(projectRoot);

    /// <summary>
    /// Get a config file path within the brand directory.
    /// e.g., GetConfigPath("/project", "settings.yaml")
    /// </summary>
    public string GetConfigPath(string projectRoot, string fileName)
    {
        return Path.Combine(projectRoot, CurrentBrand.FolderName, fileName);
    }

    /// <summary>
    /// Static convenience method for getting a config file path.
    /// </summary>
    public static string GetConfigFilePath(string projectRoot, string fileName) =>
        Current.GetConfigPath(projectRoot, fileName);

    /// <summary>
    /// Get documentation URL with brand path.
    /// </summary>
    public string GetDocsUrl(string page)
    {
        return CurrentBrand.GetDocsUrl(page);
    }

    /// <summary>
    /// Get website URL with brand path.
    /// </summary>
    public string GetUrl(string path)
    {
        return CurrentBrand.GetUrl(path);
    }
}
