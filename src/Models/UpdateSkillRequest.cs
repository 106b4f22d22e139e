namespace Code.Models;

/// <summary>
/// Request to replace the files of a skill.
/// </summary>
public class UpdateSkillRequest
{
    public List<SkillFile> Files { get; set; } = new();
}
