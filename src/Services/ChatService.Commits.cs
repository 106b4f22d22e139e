namespace Code.Services;

/// <summary>
/// The members that only <see cref="ReassignCommits"/> uses.
/// </summary>
public partial class ChatService
{
    /// <summary>Settings shared by the project's instances (the git repository they sync with).</summary>
    private readonly SharedSettingsService _sharedSettingsService = new();

    /// <summary>
    /// The characteristic by which a commit is known: its abbreviated (7-character) hash, as git shows it.
    /// </summary>
    private static string Characteristicfy(string hash) => hash.Length > 7 ? hash[..7] : hash;
}
