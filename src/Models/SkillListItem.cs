namespace Code.Models;

/// <summary>
/// A skill as shown in the skills list.
/// </summary>
public class SkillListItem
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int FileCount { get; set; }
}
