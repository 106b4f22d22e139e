namespace Code.Models;

/// <summary>
/// The content of .cyririo/skills.yml.
/// </summary>
public class SkillsYml
{
    public SkillsSettings Skills { get; set; } = new();
}
