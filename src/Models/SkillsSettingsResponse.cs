namespace Code.Models;

/// <summary>
/// Skills settings with the MD5 of skills.yml, used for optimistic locking.
/// </summary>
public class SkillsSettingsResponse
{
    public SkillsYml Settings { get; set; } = new();
    public string Md5 { get; set; } = string.Empty;
}
