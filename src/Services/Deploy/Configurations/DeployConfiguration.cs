namespace Code.Services.Deploy.Configurations;

/// <summary>
/// Common view of one deployment of deploy.yml (working directory, command, watch, URL, sounds).
/// </summary>
public class DeployConfiguration
{
    /// <summary>
    /// For docker deployments Path and Watch both hold LocalSourcePath, and Command is a label
    /// built from the image name.
    /// </summary>
    public string Path { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public int Delay { get; set; } = 3;
    public int Timeout { get; set; } = 300;
    public string Watch { get; set; } = string.Empty;
    public string? Url { get; set; }
    public List<string> Errors { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public string StartSound { get; set; } = string.Empty;
    public string EndSound { get; set; } = string.Empty;
    public double SoundVolume { get; set; } = 1.0;
}
