namespace Code.Constants;

/// <summary>
/// Names used by the skills features.
/// </summary>
public static class SkillsConstants
{
    /// <summary>
    /// Skills settings file in the config folder.
    /// </summary>
    public const string SettingsFileName = "skills.yml";
}
