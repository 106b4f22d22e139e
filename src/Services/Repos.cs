namespace Code.Services;

/// <summary>
/// Names of the repositories that file operations can target.
/// </summary>
public static class Repos
{
    /// <summary>
    /// This value is the default repo argument in IFilesService and ITokenCounterService.
    /// </summary>
    public const string Project = "project";
    public const string Skills = "skills";
}
