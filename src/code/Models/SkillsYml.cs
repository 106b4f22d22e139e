namespace Code.Models;

/// <summary>
/// Root of skills.yml (key "skills").
/// </summary>
public class SkillsYml
{
    public SkillsSettings? Skills { get; set; }
}

/// <summary>
/// The "skills" section of skills.yml: file version and the activated skills by name.
/// </summary>
public class SkillsSettings
{
    public string Version { get; set; } = "1.0";

    public Dictionary<string, SkillConfig> Activated { get; set; } = new();
}
