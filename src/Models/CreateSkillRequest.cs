namespace Code.Models;

/// <summary>
/// Request to create a skill with the given files.
/// </summary>
public class CreateSkillRequest
{
    public string Name { get; set; } = string.Empty;
    public List<SkillFile> Files { get; set; } = new();
}
