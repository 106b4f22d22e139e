namespace Code.DTOs;

/// <summary>
/// A recorded commit as the Commits API returns it (see CommitService).
/// </summary>
public class CommitDto
{
    public int Id { get; set; }
    public string Hash { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    /// <summary>
    /// "project" or "skills", as on Commit.Repo.
    /// </summary>
    public string Repo { get; set; } = string.Empty;
    /// <summary>
    /// Null for a commit not linked to a chat, since Commit.ChatId is nullable.
    /// </summary>
    public int? ChatId { get; set; }
    public string? ChatTitle { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? BranchName { get; set; }

    /// <summary>Files changed by the commit; filled only for a single commit.</summary>
    public List<CommitChangedFileDto> Files { get; set; } = new();
}

/// <summary>
/// A file changed by a commit: git's status letter (A, M, D, R...) and its path.
/// </summary>
public class CommitChangedFileDto
{
    public string Status { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
}
