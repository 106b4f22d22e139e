namespace Code.Models;

/// <summary>
/// A skill folder under .claude/skills with its metadata and files.
/// </summary>
public class Skill
{
    public string Name { get; set; } = string.Empty;
    public SkillMetadata Metadata { get; set; } = new();
    public List<SkillFile> Files { get; set; } = new();
}
