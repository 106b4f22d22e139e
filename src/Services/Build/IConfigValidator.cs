using GitignoreParserNet;

namespace Code.Services.Build;

/// <summary>
/// Validates a configuration file of a project.
/// </summary>
public interface IConfigValidator
{
    /// <summary>
    /// Either an exact file name in the config directory, or "*.parser" to handle every file with
    /// that extension.
    /// </summary>
    string ConfigFileName { get; }

    ConfigValidationResult Validate(string projectRoot, string filePath);
}
