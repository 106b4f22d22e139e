namespace Code.Models;

/// <summary>
/// The "skills" section of skills.yml.
/// </summary>
public class SkillsSettings
{
    public string Version { get; set; } = "1.0";
    public Dictionary<string, SkillConfig> Activated { get; set; } = new();
}
