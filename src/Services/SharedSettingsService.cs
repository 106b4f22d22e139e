namespace Code.Services;

/// <summary>
/// Settings shared by the instances that work on one project; read from the environment.
/// </summary>
public class SharedSettingsService
{
    /// <summary>The current settings: the project's git repository is PROJECT_GIT_URL.</summary>
    public SharedSettings Get() => new()
    {
        GitRepoSync = new GitRepoSyncSettings { Url = BrandService.GetEnv("PROJECT_GIT_URL") ?? string.Empty }
    };
}

/// <summary>
/// Settings shared by the instances of a project.
/// </summary>
public class SharedSettings
{
    /// <summary>
    /// Starts as an empty instance, so GitRepoSync.Url can be read without a null check.
    /// </summary>
    public GitRepoSyncSettings GitRepoSync { get; set; } = new();
}

/// <summary>
/// The git repository the project syncs with.
/// </summary>
public class GitRepoSyncSettings
{
    /// <summary>
    /// Empty, never null, when PROJECT_GIT_URL is unset.
    /// </summary>
    public string Url { get; set; } = string.Empty;
}
