namespace Code.Models;

/// <summary>
/// Settings of one skill in skills.yml.
/// </summary>
public class SkillConfig
{
    public bool Enabled { get; set; }
    public string Color { get; set; } = string.Empty;
}
