namespace Code.Models;

/// <summary>
/// Metadata read from the YAML frontmatter of a SKILL.md file.
/// </summary>
public class SkillMetadata
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string AllowedTools { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
}
