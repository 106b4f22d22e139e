namespace Code.Models;

/// <summary>
/// A file of a skill, with its path relative to the skill folder.
/// </summary>
public class SkillFile
{
    public string Path { get; set; } = string.Empty;
    public string? Content { get; set; }
}
