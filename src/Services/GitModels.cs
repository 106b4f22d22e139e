using System.Text.Json.Serialization;

namespace Code.Services;

/// <summary>
/// Overall git repository status including branch, staged/unstaged files, and summary counts.
/// </summary>
public class GitStatus
{
	[JsonPropertyName("branch")]
	public string Branch { get; set; } = string.Empty;

	[JsonPropertyName("repositoryPath")]
	public string RepositoryPath { get; set; } = string.Empty;

	[JsonPropertyName("ahead")]
	public int Ahead { get; set; }

	[JsonPropertyName("behind")]
	public int Behind { get; set; }

	[JsonPropertyName("isClean")]
	public bool IsClean { get; set; }

	/// <summary>
	/// A path with both staged and unstaged changes appears twice, once with Staged set.
	/// </summary>
	[JsonPropertyName("files")]
	public List<GitFileStatus> Files { get; set; } = new();

	/// <summary>
	/// Counts entries of Files, not distinct paths. Unstaged also counts conflicted entries.
	/// </summary>
	[JsonPropertyName("summary")]
	public GitSummary Summary { get; set; } = new();
}

/// <summary>
/// Status of a single file in the git repository, including its path, status, and change details.
/// </summary>
public class GitFileStatus
{
	[JsonPropertyName("path")]
	public string Path { get; set; } = string.Empty;

	/// <summary>
	/// Set by GitService to "added", "deleted", "renamed", "copied", "modified", "untracked" or
	/// "conflicted".
	/// </summary>
	[JsonPropertyName("status")]
	public string Status { get; set; } = string.Empty;

	[JsonPropertyName("staged")]
	public bool Staged { get; set; }

	/// <summary>
	/// Stays zero when git's numstat gives no numbers for the path, as for untracked and binary
	/// files.
	/// </summary>
	[JsonPropertyName("changes")]
	public GitChanges Changes { get; set; } = new();
}

/// <summary>
/// Number of lines added and deleted for a file.
/// </summary>
public class GitChanges
{
	[JsonPropertyName("additions")]
	public int Additions { get; set; }

	[JsonPropertyName("deletions")]
	public int Deletions { get; set; }
}

/// <summary>
/// Summary counts of changes in the git repository.
/// </summary>
public class GitSummary
{
	[JsonPropertyName("total")]
	public int Total { get; set; }

	[JsonPropertyName("staged")]
	public int Staged { get; set; }

	[JsonPropertyName("unstaged")]
	public int Unstaged { get; set; }

	[JsonPropertyName("untracked")]
	public int Untracked { get; set; }
}

/// <summary>
/// A git commit entry from the commit history.
/// </summary>
public class GitCommit
{
	public string Hash { get; set; } = string.Empty;
	public string Message { get; set; } = string.Empty;

	/// <summary>The first line of the message.</summary>
	public string Title => Message.Split('\n', 2)[0].Trim();

	public string Author { get; set; } = string.Empty;
	public DateTime Date { get; set; }
	/// <summary>
	/// Filled from --shortstat; zero when the log ran without it or git left the count out.
	/// </summary>
	public int Files { get; set; }
	public int Insertions { get; set; }
	public int Deletions { get; set; }
	public string? BranchName { get; set; }
}

/// <summary>
/// A file that was changed in a specific commit.
/// </summary>
public class CommitChangedFile
{
	/// <summary>
	/// First letter of git's name-status code, with the similarity score dropped: "R" for "R100".
	/// </summary>
	public string Status { get; set; } = string.Empty;
	public string Path { get; set; } = string.Empty;
}

/// <summary>
/// Result of creating a new git commit.
/// </summary>
public class GitCommitResult
{
	/// <summary>
	/// Hash and Message stay empty when there was nothing to commit.
	/// </summary>
	public string Hash { get; set; } = string.Empty;

	public string Message { get; set; } = string.Empty;
}
