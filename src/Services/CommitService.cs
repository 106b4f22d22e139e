using Code.Data;
using Code.Data.NHibernate;
using Code.DTOs;
using Microsoft.Extensions.DependencyInjection;
using NHibernate.Linq;

namespace Code.Services;

/// <summary>
/// Persists and queries commit records. Each public method opens its own DI scope and database
/// context, so calls never share a session and can run side by side.
/// </summary>
public class CommitService
{
	private readonly IServiceScopeFactory _scopeFactory;
	private readonly ILogger<CommitService> _logger;
	private readonly EventBroadcastService _eventBroadcastService;
	private readonly GitService _gitService;
	private readonly WorkspaceService _workspaceService;

	public CommitService(
		IServiceScopeFactory scopeFactory,
		ILogger<CommitService> logger,
		EventBroadcastService eventBroadcastService,
		GitService gitService,
		WorkspaceService workspaceService
	)
	{
		_scopeFactory = scopeFactory;
		_logger = logger;
		_eventBroadcastService = eventBroadcastService;
		_gitService = gitService;
		_workspaceService = workspaceService;
	}

	/// <summary>
	/// Creates a new database context and scope for concurrent operations
	/// </summary>
	private (CodeDbContext context, IServiceScope scope) CreateContext()
	{
		// The scope owns the context. Callers must dispose the scope, and that disposes the
		// context with it.
		var scope = _scopeFactory.CreateScope();
		var context = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
		return (context, scope);
	}

	/// <summary>
	/// Creates a new commit record in the database
	/// </summary>
	public int CreateCommit(Commit commit)
	{
		var (context, scope) = CreateContext();
		using (scope)
		{
			context.Add(commit);
			context.SaveChanges();
			_logger.LogInformation(
				"Created commit record {Hash} for repo {Repo}, chat {ChatId}",
				commit.Hash,
				commit.Repo,
				commit.ChatId
			);
			return commit.Id;
		}
	}

	/// <summary>
	/// Gets a commit by hash and repo, or creates a new one if it doesn't exist
	/// </summary>
	public Commit GetOrCreateCommit(string hash, string repo)
	{
		var (context, scope) = CreateContext();
		using (scope)
		{
			// A record is keyed by hash and repo together, so the same hash under another repo is
			// a separate record.
			var commit = context.CommitsNoCache.FirstOrDefault(c => c.Hash == hash && c.Repo == repo);
			if (commit != null)
			{
				return commit;
			}

			// Records created here have no message, branch or chat, and Date is the insertion time
			// rather than the git commit date.
			commit = new Commit
			{
				Hash = hash,
				Repo = repo,
				Date = DateTime.UtcNow,
				CreatedAt = DateTime.UtcNow,
			};
			context.Add(commit);
			context.SaveChanges();
			return commit;
		}
	}

	/// <summary>
	/// Gets overview statistics for all repositories by counting commits
	/// </summary>
	public async Task<List<object>> GetOverviewAsync()
	{
		var (context, scope) = CreateContext();
		using (scope)
		{
			// Only the "project" and "skills" repos are reported, and commits under any other repo
			// value are never counted.
			var projectTotal = await context.CommitsNoCache.CountAsync(c => c.Repo == "project");
			var projectLinked = await context.CommitsNoCache.CountAsync(c =>
				c.Repo == "project" && c.ChatId != null
			);
			var skillsTotal = await context.CommitsNoCache.CountAsync(c => c.Repo == "skills");
			var skillsLinked = await context.CommitsNoCache.CountAsync(c =>
				c.Repo == "skills" && c.ChatId != null
			);

			// Unlinked is derived rather than queried. For example, 120 commits with 90 linked to
			// a chat gives 30 unlinked.
			return
			[
				new
				{
					repo = "project",
					total = projectTotal,
					linked = projectLinked,
					unlinked = projectTotal - projectLinked,
				},
				new
				{
					repo = "skills",
					total = skillsTotal,
					linked = skillsLinked,
					unlinked = skillsTotal - skillsLinked,
				},
			];
		}
	}

	/// <summary>
	/// Gets commits by repository with optional pagination
	/// </summary>
	public async Task<(List<CommitDto> commits, int totalCount, int unlinkedCount)> GetCommitsByRepoAsync(
		string repo,
		int page = 1,
		int pageSize = 100,
		string? branch = null,
		string? search = null
	)
	{
		var (context, scope) = CreateContext();
		using (scope)
		{
			var query = context.CommitsNoCache.Where(c => c.Repo == repo);

			// Filter by branch if provided
			if (!string.IsNullOrWhiteSpace(branch))
			{
				query = query.Where(c => c.BranchName == branch);
			}

			// If search is provided, filter by message, hash, branch, or changed files
			if (!string.IsNullOrWhiteSpace(search))
			{
				// Lowercased once here. Every field below is lowercased too, so matching is a
				// case-insensitive substring test.
				var searchLower = search.ToLowerInvariant();

				// Get a reasonable number of commits to search through (e.g., last 500)
				// This is a compromise between performance and completeness
				var allCommits = await query
					.OrderByDescending(c => c.Date)
					.Take(500)
					.Select(c => new CommitDto
					{
						Id = c.Id,
						Hash = c.Hash,
						Message = c.Message,
						Date = c.Date,
						Repo = c.Repo,
						ChatId = c.ChatId,
						ChatTitle = c.Chat != null ? c.Chat.Title : (string?)null,
						CreatedAt = c.CreatedAt,
						BranchName = c.BranchName,
					})
					.ToListAsync();

				// Get all commit hashes to fetch their changed files in bulk
				var dirPath = GetDirectoryPathForRepo(repo);
				var commitHashes = allCommits.Select(c => c.Hash).ToList();
				// All file lists come from one bulk git call for the up to 500 hashes instead of
				// one call per commit.
				var filesMap = await _gitService.GetCommitFilesMapAsync(dirPath, commitHashes);

				// Filter in memory by search term
				// Search in: hash, message, branch name, or changed files
				var filteredCommits = allCommits
					.Where(c =>
					{
						// Match message (case-insensitive)
						if (c.Message?.ToLowerInvariant().Contains(searchLower) == true)
							return true;

						// Match hash (case-insensitive)
						if (c.Hash.ToLowerInvariant().Contains(searchLower))
							return true;

						// Match branch name (case-insensitive)
						if (c.BranchName?.ToLowerInvariant().Contains(searchLower) == true)
							return true;

						// Match changed files (case-insensitive)
						if (filesMap.TryGetValue(c.Hash, out var files))
						{
							// A commit absent from filesMap can match only on message, hash or
							// branch.
							return files.Any(f => f.ToLowerInvariant().Contains(searchLower));
						}

						return false;
					})
					.ToList();

				// Counts cover only the newest 500 commits, so totals under a search can be lower
				// than the repo's real totals.
				var filteredCount = filteredCommits.Count;
				var filteredUnlinked = filteredCommits.Count(c => c.ChatId == null);

				// Paginate the filtered results
				var pagedResults = filteredCommits.Skip((page - 1) * pageSize).Take(pageSize).ToList();

				return (pagedResults, filteredCount, filteredUnlinked);
			}

			// No search: count and page in the database
			var totalCount = await query.CountAsync();
			var unlinkedCount = await query.CountAsync(c => c.ChatId == null);

			// Page is 1-based. Page 3 with pageSize 100 skips 200 rows and returns rows 201 to
			// 300, newest first.
			var commits = await query
				.OrderByDescending(c => c.Date)
				.Skip((page - 1) * pageSize)
				.Take(pageSize)
				.Select(c => new CommitDto
				{
					Id = c.Id,
					Hash = c.Hash,
					Message = c.Message,
					Date = c.Date,
					Repo = c.Repo,
					ChatId = c.ChatId,
					ChatTitle = c.Chat != null ? c.Chat.Title : (string?)null,
					CreatedAt = c.CreatedAt,
					BranchName = c.BranchName,
				})
				.ToListAsync();

			return (commits, totalCount, unlinkedCount);
		}
	}

	/// <summary>
	/// "skills" lives under .claude/skills in the workspace, and every other repo uses the
	/// GitService repository.
	/// </summary>
	private string GetDirectoryPathForRepo(string repo)
	{
		if (repo == "skills")
			return Path.Combine(_workspaceService.GetWorkspacePath(), ".claude", "skills");
		return _gitService.RepositoryPath;
	}

	/// <summary>
	/// Gets a single commit by hash (supports short hashes)
	/// </summary>
	public async Task<CommitDto?> GetCommitByHashAsync(string repo, string hash)
	{
		var (context, scope) = CreateContext();
		using (scope)
		{
			var query = context.CommitsNoCache.Where(c => c.Repo == repo);

			Commit? commit;
			// Full SHA-1 hashes are 40 characters. Anything shorter is matched as a prefix, and
			// with no ordering an ambiguous prefix returns whichever match the database yields
			// first.
			if (hash.Length >= 40)
			{
				commit = await query.FirstOrDefaultAsync(c => c.Hash == hash);
			}
			else
			{
				// Support short hashes - find commit that starts with this hash
				commit = await query.FirstOrDefaultAsync(c => c.Hash.StartsWith(hash));
			}

			if (commit == null)
				return null;

			// Get changed files from git
			var dirPath =
				commit.Repo == "skills"
					? Path.Combine(_workspaceService.GetWorkspacePath(), ".claude", "skills")
					: null;
			List<CommitChangedFile> changedFiles;
			// A git failure does not fail the lookup. The commit is still returned, with an empty
			// file list.
			try
			{
				changedFiles = await _gitService.GetCommitChangedFilesAsync(commit.Hash, dirPath);
			}
			catch (Exception ex)
			{
				_logger.LogWarning(
					ex,
					"Failed to get changed files for commit {Hash}",
					commit.Hash
				);
				changedFiles = [];
			}

			var dto = new CommitDto
			{
				Id = commit.Id,
				Hash = commit.Hash,
				Message = commit.Message,
				Date = commit.Date,
				Repo = commit.Repo,
				ChatId = commit.ChatId,
				ChatTitle = commit.Chat?.Title,
				CreatedAt = commit.CreatedAt,
				BranchName = commit.BranchName,
				Files = changedFiles
					.Select(f => new CommitChangedFileDto { Status = f.Status, Path = f.Path })
					.ToList(),
			};

			return dto;
		}
	}

	/// <summary>
	/// Assigns a commit to a chat, unassigned a previous chat if exists
	/// </summary>
	public async Task AssignCommitAsync(int commitId, int? chatId)
	{
		var (context, scope) = CreateContext();
		using (scope)
		{
			// One transaction covers the commit and both chats' counts, so they are written
			// together or not at all.
			using var transaction = context.Session.BeginTransaction();

			var commit = await context.CommitsNoCache.FirstOrDefaultAsync(c => c.Id == commitId);

			if (commit == null)
			{
				throw new InvalidOperationException($"Commit {commitId} not found");
			}

			// Captured before it is overwritten so the chat losing the commit can have its count
			// recomputed.
			var previousChatId = commit.ChatId;
			commit.ChatId = chatId;

			// Recalculate commit count for old chat if it existed
			if (previousChatId != null)
			{
				var oldChat = await context.ChatsNoCache.FirstOrDefaultAsync(c =>
					c.Id == previousChatId.Value
				);
				if (oldChat != null)
				{
					var commitCount = await context.CommitsNoCache.CountAsync(c =>
						c.ChatId == previousChatId.Value
					);
					oldChat.Commits = commitCount;
					// Not awaited. BroadcastCommitUpdateAsync logs its own failures, so a
					// broadcast error never fails the assignment.
					_ = BroadcastCommitUpdateAsync(oldChat.Id, commitCount);
				}
			}

			// Recalculate commit count for new chat if it exists
			if (chatId != null)
			{
				var newChat = await context.ChatsNoCache.FirstOrDefaultAsync(c => c.Id == chatId.Value);
				if (newChat != null)
				{
					var commitCount = await context.CommitsNoCache.CountAsync(c =>
						c.ChatId == chatId.Value
					);
					newChat.Commits = commitCount;
					_ = BroadcastCommitUpdateAsync(newChat.Id, commitCount);
				}
			}

			context.Update(commit);

			await context.SaveChangesAsync();
			await transaction.CommitAsync();
		}
	}

	/// <summary>
	/// Gets all commits for a specific chat
	/// </summary>
	public async Task<List<CommitDto>> GetCommitsByChatIdAsync(int chatId, string? repo = null)
	{
		var (context, scope) = CreateContext();
		using (scope)
		{
			// The repo filter applies only when repo is non-empty, so null or "" returns the
			// chat's commits from all repos.
			var query = context.CommitsNoCache.Where(c => c.ChatId == chatId);

			if (!string.IsNullOrEmpty(repo))
			{
				query = query.Where(c => c.Repo == repo);
			}

			var commits = await query
				.OrderByDescending(c => c.Date)
				.Select(c => new CommitDto
				{
					Id = c.Id,
					Hash = c.Hash,
					Message = c.Message,
					Date = c.Date,
					Repo = c.Repo,
					ChatId = c.ChatId,
					ChatTitle = c.Chat != null ? c.Chat.Title : (string?)null,
					CreatedAt = c.CreatedAt,
					BranchName = c.BranchName,
				})
				.ToListAsync();

			return commits;
		}
	}

	/// <summary>
	/// Gets the most recent commit hashes of a repository
	/// </summary>
	public async Task<List<string>> GetRecentCommitHashesAsync(string repo, int limit = 50)
	{
		var (context, scope) = CreateContext();

		using (scope)
		{
			// Newest first by Date, at most limit hashes. A limit of 0 returns an empty list.
			var commitHashes = await context
				.CommitsNoCache.Where(c => c.Repo == repo)
				.OrderByDescending(c => c.Date)
				.Take(limit)
				.Select(c => c.Hash)
				.ToListAsync();

			return commitHashes;
		}
	}

	/// <summary>
	/// Catches and logs everything because callers discard the returned task.
	/// </summary>
	private async Task BroadcastCommitUpdateAsync(int chatId, int commits)
	{
		try
		{
			await _eventBroadcastService.BroadcastCommitsUpdateAsync(chatId, commits);
		}
		catch (Exception ex)
		{
			_logger.LogError(
				ex,
				"Failed to broadcast commits update for chat {ChatId}",
				chatId
			);
		}
	}
}
