/*
 * Holds build settings as plain property bags. BuildConfiguration is the in-memory form with one
 * derived flag. BuildConfigurationYml carries the same fields and defaults, minus ChatId and that
 * flag. BuildInfo records the runtime state of one named build. None of these types has behaviour
 * beyond the IsChatBuild property.
 */
using Code.Services.Build;
using Microsoft.Extensions.Logging;

namespace Code.Services.Build;

public class BuildConfiguration
{
    public string Path { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public int Delay { get; set; } = 3;
    public int Timeout { get; set; } = 60;
    public string Watch { get; set; } = string.Empty;
    public List<string> Errors { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public string CommandOutput { get; set; } = string.Empty;
    public List<string> Ignore { get; set; } = [];
    public List<BuildReplacement> Replacements { get; set; } = [];
    public List<string> StopStrings { get; set; } = [];
    public string Prompt { get; set; } = string.Empty;
    public string ChatTitle { get; set; } = string.Empty;
    public string OutputFile { get; set; } = string.Empty;
    public string Display { get; set; } = "always";
    public string Autofix { get; set; } = "always";
    
    /// <summary>
    /// True only when Prompt has non-whitespace text and Command is blank or whitespace. For
    /// example, Prompt "fix errors" with Command " " counts as a chat build, while any non-blank
    /// Command makes it false even when a Prompt is set.
    /// </summary>
    public bool IsChatBuild => !string.IsNullOrWhiteSpace(Prompt) && string.IsNullOrWhiteSpace(Command);
    
    public string ChatId { get; set; }
    public string StartSound { get; set; } = "";
    public string EndSound { get; set; } = "";
    public string ErrorSound { get; set; } = "";
    public string WarningSound { get; set; } = "";
    public string SuccessSound { get; set; } = "";
    public double SoundVolume { get; set; } = 1.0;
}

/// <summary>
/// Carries the same settings with the same defaults as BuildConfiguration, but has no ChatId and no
/// IsChatBuild. Code that turns one into the other has to set ChatId itself, and IsChatBuild is
/// then computed from Prompt and Command.
/// </summary>
public class BuildConfigurationYml
{
    public string Path { get; set; } = "";
    public string Command { get; set; } = "";
    public int Delay { get; set; } = 3;
    public int Timeout { get; set; } = 60;
    public string Watch { get; set; } = "";
    public List<string> Errors { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public string CommandOutput { get; set; } = "";
    public List<string> Ignore { get; set; } = [];
    public List<BuildReplacement> Replacements { get; set; } = [];
    public List<string> StopStrings { get; set; } = [];
    public string Prompt { get; set; } = "";
    public string ChatTitle { get; set; } = "";
    public string OutputFile { get; set; } = "";
    public string Display { get; set; } = "always";
    public string Autofix { get; set; } = "always";
        
    public string StartSound { get; set; } = "";
    public string EndSound { get; set; } = "";
    public string ErrorSound { get; set; } = "";
    public string WarningSound { get; set; } = "";
    public string SuccessSound { get; set; } = "";
    public double SoundVolume { get; set; } = 1.0;
}

/// <summary>
/// Tracks one build while it runs: whether it is running, when it was last triggered, and the token
/// source that can cancel it.
/// </summary>
public class BuildInfo
{
    public string Name { get; set; } = string.Empty;
    public bool IsRunning { get; set; } = false;
    /// <summary>
    /// DateTime.MinValue marks a build that has not been triggered yet, so any elapsed time
    /// measured from it is very large.
    /// </summary>
    public DateTime LastTrigger { get; set; } = DateTime.MinValue;
    public CancellationTokenSource? CancellationTokenSource { get; set; }
}
