using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Code.Services;

/// <summary>
/// Runs the git command line in the project repository (or any directory given) and parses its
/// output into the GitModels types. Status results are cached per directory for a few seconds.
/// </summary>
public class GitService
{
    private const char RecordSeparator = '\x1e';
    private const char FieldSeparator = '\x1f';
    /// <summary>
    /// Each commit starts with a record separator and its fields are split by unit separators. The
    /// trailing %x1f puts the --shortstat text that git prints after the body into a sixth field.
    /// The separators are control characters that do not occur in names or messages.
    /// </summary>
    private const string CommitFormat = "--format=%x1e%H%x1f%an%x1f%aI%x1f%S%x1f%B%x1f";
    private static readonly TimeSpan StatusCacheLifetime = TimeSpan.FromSeconds(5);

    // Shared by all instances, so that the file watchers' own instances invalidate what the controllers read.
    private static readonly ConcurrentDictionary<string, (DateTime At, GitStatus Status)> StatusCache = new();

    private readonly ILogger<GitService> _logger;
    private readonly WorkspaceService _workspaceService;
    private readonly IConfiguration _configuration;
    private readonly ProjectSettingsService _projectSettingsService;

    /// <param name="brandService">Not needed by git itself; taken so that the callers that build an instance by hand (FileWatcherService) and DI agree.</param>
    public GitService(ILogger<GitService> logger, WorkspaceService workspaceService, IConfiguration configuration,
        ProjectSettingsService projectSettingsService, BrandService brandService)
    {
        _logger = logger;
        _workspaceService = workspaceService;
        _configuration = configuration;
        _projectSettingsService = projectSettingsService;
    }

    /// <summary>
    /// The repository this instance works on: the "RepositoryPath" setting, else the project root.
    /// </summary>
    public string RepositoryPath =>
        _configuration["RepositoryPath"] is { Length: > 0 } path ? path : _projectSettingsService.GetProjectRoot();

    public static string EmbedCredentialsInGitUrl(string url, string login, string password)
    {
        var schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd < 0 || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return url;

        var rest = url[(schemeEnd + 3)..];
        var at = rest.IndexOf('@');
        var slash = rest.IndexOf('/');
        if (at >= 0 && (slash < 0 || at < slash))
            rest = rest[(at + 1)..];

        return $"{url[..(schemeEnd + 3)]}{Uri.EscapeDataString(login)}:{Uri.EscapeDataString(password)}@{rest}";
    }

    // ---------- Status ----------

    public Task<GitStatus> GetStatusAsync() => GetStatusForDirectoryAsync(RepositoryPath);

    public async Task<GitStatus> GetStatusForDirectoryAsync(string directoryPath)
    {
        var key = CacheKey(directoryPath);
        // A cached status younger than five seconds is returned as is, so it can miss changes made
        // outside this service in that time.
        if (StatusCache.TryGetValue(key, out var cached) && DateTime.UtcNow - cached.At < StatusCacheLifetime)
            return cached.Status;

        // The three commands run at the same time; --no-optional-locks, added to every call, keeps
        // them from contending for the index lock.
        var statusTask = RunGitCheckedAsync(directoryPath, "status", "--porcelain=v2", "--branch", "-z", "--untracked-files=all");
        var stagedTask = RunGitCheckedAsync(directoryPath, "diff", "--cached", "--numstat", "--no-renames", "-z");
        var unstagedTask = RunGitCheckedAsync(directoryPath, "diff", "--numstat", "--no-renames", "-z");
        await Task.WhenAll(statusTask, stagedTask, unstagedTask);

        var status = ParseStatus((await statusTask).Output);
        status.RepositoryPath = directoryPath;
        var staged = ParseNumstat((await stagedTask).Output);
        var unstaged = ParseNumstat((await unstagedTask).Output);
        foreach (var file in status.Files)
        {
            // Staged entries take their numbers from the cached diff, unstaged ones from the
            // working-tree diff. Untracked files appear in neither and keep zero.
            if ((file.Staged ? staged : unstaged).TryGetValue(file.Path, out var changes))
                file.Changes = changes;
        }

        StatusCache[key] = (DateTime.UtcNow, status);
        return status;
    }

    /// <summary>
    /// Status of one file of <see cref="RepositoryPath"/> (path relative to it); null when the file is clean.
    /// When it has both staged and unstaged changes, the unstaged entry.
    /// </summary>
    public async Task<GitFileStatus?> GetStatusForFileAsync(string relativePath)
    {
        // Without --branch there are no header entries, so only file entries are parsed.
        var (output, _) = await RunGitCheckedAsync(RepositoryPath, "status", "--porcelain=v2", "-z", "--untracked-files=all", "--", relativePath);
        var files = ParseStatus(output).Files;
        return files.FirstOrDefault(f => !f.Staged) ?? files.FirstOrDefault();
    }

    public Task InvalidateCacheForDirectoryAsync(string directoryPath)
    {
        StatusCache.TryRemove(CacheKey(directoryPath), out _);
        return Task.CompletedTask;
    }

    public void InvalidateCache() => StatusCache.Clear();

    /// <summary>
    /// True when HEAD has commits that no remote-tracking branch has (false without remotes).
    /// </summary>
    public async Task<bool> HasUnpushedCommitsAsync(string directoryPath)
    {
        var (remotes, _) = await RunGitCheckedAsync(directoryPath, "remote");
        if (string.IsNullOrWhiteSpace(remotes))
            return false;

        // A non-zero exit, for example in a repository without commits, counts as nothing
        // unpushed.
        var (exitCode, output, _) = await RunGitAsync(directoryPath, "rev-list", "--count", "HEAD", "--not", "--remotes");
        return exitCode == 0 && int.TryParse(output.Trim(), out var count) && count > 0;
    }

    // ---------- History ----------

    public Task<List<GitCommit>> GetRecentCommitsInDirectoryAsync(string directoryPath, int maxCount = 10) =>
        GetCommitsAsync(directoryPath, "log", $"--max-count={maxCount}", "--shortstat", CommitFormat);

    /// <summary>
    /// Every commit of the local branches and HEAD, newest first, each with the branch it was reached from
    /// (null for commits only HEAD reaches).
    /// </summary>
    public Task<List<GitCommit>> GetAllCommitsAsync(string directoryPath) =>
        GetCommitsAsync(directoryPath, "log", "--branches", "HEAD", "--source", CommitFormat);

    /// <summary>
    /// All commits of the repository named by <paramref name="repo"/> ("project" or "skills"; null or empty: both).
    /// </summary>
    public async Task<List<GitCommit>> GetCommitsByCharacteristicWhereNotIntegratedAsync(string? repo = null)
    {
        var commits = new List<GitCommit>();
        // Any value other than "skills" includes the project repository. Null or empty adds the
        // skills repository as well, but only when it has its own .git folder.
        if (repo != "skills")
            commits.AddRange(await GetAllCommitsAsync(RepositoryPath));
        if (string.IsNullOrEmpty(repo) || repo == "skills")
        {
            var skillsPath = Path.Combine(_workspaceService.GetWorkspacePath(), ".claude", "skills");
            if (Directory.Exists(Path.Combine(skillsPath, ".git")))
                commits.AddRange(await GetAllCommitsAsync(skillsPath));
        }

        return commits;
    }

    /// <summary>
    /// The local branch that contains the commit (as named by git name-rev), or null.
    /// </summary>
    public async Task<string?> GetBranchNameForCommitAsync(string commitHash, string? directoryPath = null)
    {
        var (exitCode, output, _) = await RunGitAsync(directoryPath ?? RepositoryPath, "name-rev", "--name-only", "--refs=refs/heads/*", Rev(commitHash));
        var name = output.Trim();
        if (exitCode != 0 || name.Length == 0 || name == "undefined")
            return null;

        // name-rev gives names like "main~3" or "main^2"; only the branch part is kept.
        var end = name.IndexOfAny(['~', '^']);
        return end >= 0 ? name[..end] : name;
    }

    public async Task<List<CommitChangedFile>> GetCommitChangedFilesAsync(string commitHash, string? directoryPath = null)
    {
        var (output, _) = await RunGitCheckedAsync(directoryPath ?? RepositoryPath, "show", "--name-status", "--format=", "-M", Rev(commitHash), "--");
        // With -M a rename line is "R100\told\tnew". The status letter is kept and the last
        // column, the new path, is taken.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('\t'))
            .Where(parts => parts.Length >= 2)
            .Select(parts => new CommitChangedFile { Status = parts[0][..1], Path = parts[^1] })
            .ToList();
    }

    /// <summary>
    /// Paths changed by each of the commits (hash → paths); hashes git does not know are left out.
    /// </summary>
    public async Task<Dictionary<string, List<string>>> GetCommitFilesMapAsync(string directoryPath, IEnumerable<string> commitHashes)
    {
        var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // Blank and repeated hashes are dropped before asking git. The keys of the result are the
        // full hashes git prints, not the hashes as given.
        var hashes = commitHashes.Where(h => !string.IsNullOrWhiteSpace(h)).Distinct().ToList();
        if (hashes.Count == 0)
            return map;

        // --no-walk=unsorted shows just the listed commits in the given order, without their
        // ancestors.
        var (exitCode, output, _) = await RunGitAsync(directoryPath, ["log", "--no-walk=unsorted", "--name-only", "--format=%x1e%H", .. hashes.Select(Rev), "--"]);
        if (exitCode != 0)
        {
            // One unknown hash fails the whole batch: ask for each one alone.
            if (hashes.Count > 1)
            {
                // Recursion with one hash at a time; a hash that fails on its own adds nothing.
                foreach (var hash in hashes)
                {
                    foreach (var (key, files) in await GetCommitFilesMapAsync(directoryPath, [hash]))
                        map[key] = files;
                }
            }

            return map;
        }

        foreach (var record in output.Split(RecordSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // The first line of a record is the hash and the rest are the paths changed by that
            // commit.
            var lines = record.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (lines.Length > 0)
                map[lines[0]] = lines.Skip(1).ToList();
        }

        return map;
    }

    // ---------- Diffs ----------

    /// <summary>
    /// Diff of a file's uncommitted changes against HEAD (staged and unstaged), or of a whole untracked file.
    /// </summary>
    public async Task<string> GetFileDiffInDirectoryAsync(string directoryPath, string filePath, bool isUntracked = false)
    {
        if (isUntracked)
        {
            // --no-index exits with 1 when the files differ, which they always do here.
            var (exitCode, output, error) = await RunGitAsync(directoryPath, "diff", "--no-index", "--", "/dev/null", filePath);
            return exitCode <= 1 ? output : throw new InvalidOperationException(error.Trim());
        }

        // A repository with no commits has no HEAD, so the staged content is diffed instead.
        var against = await HasHeadAsync(directoryPath) ? "HEAD" : "--cached";
        return (await RunGitCheckedAsync(directoryPath, "diff", against, "--", filePath)).Output;
    }

    public async Task<string> GetCommitFileDiffAsync(string commitHash, string filePath, string? directoryPath = null) =>
        (await RunGitCheckedAsync(directoryPath ?? RepositoryPath, "show", "--format=", Rev(commitHash), "--", filePath)).Output;

    // ---------- Index and working tree ----------

    public Task StageFileInDirectoryAsync(string directoryPath, string filePath) =>
        ChangeAsync(directoryPath, "add", "-A", "--", filePath);

    public Task UnstageFileInDirectoryAsync(string directoryPath, string filePath) =>
        ChangeAsync(directoryPath, "reset", "-q", "--", filePath);

    public Task StageAllInDirectoryAsync(string directoryPath) => ChangeAsync(directoryPath, "add", "-A");

    /// <summary>
    /// Stages everything; returns git's list of what it added or removed (empty when nothing).
    /// </summary>
    public Task<string> StageAllInDirectoryAsyncWithOutput(string directoryPath) =>
        ChangeAsync(directoryPath, "add", "-A", "--verbose");

    /// <summary>
    /// Discards every uncommitted change: resets index and tracked files to HEAD and deletes untracked files.
    /// </summary>
    public async Task UndoAllChangesInDirectoryAsync(string directoryPath)
    {
        // Without commits there is no HEAD to reset to, so the index is emptied instead. The
        // following clean then deletes the formerly staged files. Ignored files are kept, since
        // clean runs without -x.
        if (await HasHeadAsync(directoryPath))
            await ChangeAsync(directoryPath, "reset", "-q", "--hard", "HEAD");
        else
            await ChangeAsync(directoryPath, "read-tree", "--empty");
        await ChangeAsync(directoryPath, "clean", "-f", "-d", "-q");
    }

    /// <summary>
    /// Discards a file's changes: deletes it when untracked or newly added, else restores it from HEAD.
    /// </summary>
    public async Task UndoFileChangesInDirectoryAsync(string directoryPath, string filePath, bool isUntracked)
    {
        if (isUntracked)
        {
            await ChangeAsync(directoryPath, "clean", "-f", "-d", "-q", "--", filePath);
            return;
        }

        // A file present in HEAD is restored from it in both index and working tree. Otherwise it
        // was only added, so it is removed from both.
        var (exitCode, inHead, _) = await RunGitAsync(directoryPath, "ls-tree", "--name-only", "HEAD", "--", filePath);
        if (exitCode == 0 && !string.IsNullOrWhiteSpace(inHead))
            await ChangeAsync(directoryPath, "checkout", "-q", "HEAD", "--", filePath);
        else
            await ChangeAsync(directoryPath, "rm", "-f", "-q", "--", filePath);
    }

    public async Task ResetAsync(string commitHash, bool hard) =>
        await ChangeAsync(RepositoryPath, "reset", "-q", hard ? "--hard" : "--mixed", Rev(commitHash));

    // ---------- Commits ----------

    /// <summary>
    /// Commits what is staged; an empty result and output when there is nothing to commit.
    /// </summary>
    public async Task<(GitCommitResult Result, string Output)> CommitInDirectoryAsyncWithOutput(string directoryPath, string message)
    {
        var (exitCode, output, error) = await RunGitAsync(directoryPath, "commit", "-m", message);
        // Invalidated before the exit code is checked, so a failed commit cannot leave a stale
        // cached status.
        InvalidateDirectory(directoryPath);
        if (exitCode != 0)
        {
            // These messages come on standard output with a non-zero exit, and they are matched by
            // their English text.
            if (output.Contains("nothing to commit") || output.Contains("no changes added to commit"))
                return (new GitCommitResult(), string.Empty);
            throw new InvalidOperationException("git commit failed: " + Joined(output, error));
        }

        var (hash, _) = await RunGitCheckedAsync(directoryPath, "rev-parse", "HEAD");
        return (new GitCommitResult { Hash = hash.Trim(), Message = message }, Joined(output, error));
    }

    public async Task<GitCommitResult> CommitInDirectoryAsync(string directoryPath, string message) =>
        (await CommitInDirectoryAsyncWithOutput(directoryPath, message)).Result;

    // ---------- Remotes ----------

    /// <summary>
    /// Pushes the current branch to origin (setting its upstream when it has none); throws when git fails.
    /// </summary>
    public async Task<string> PushInDirectoryAsync(string directoryPath)
    {
        var (exitCode, output) = await PushAsync(directoryPath, null, null);
        return exitCode == 0 ? output : throw new InvalidOperationException("git push failed: " + output);
    }

    /// <summary>
    /// Pushes a branch (default: the current one) to a remote (default: origin) and returns git's output,
    /// errors included ("fatal:" / "error:") instead of throwing.
    /// </summary>
    public async Task<string> PushInDirectoryAsyncWithRemote(string directoryPath, string? remote = "origin", string? branch = null) =>
        (await PushAsync(directoryPath, remote, branch)).Output;

    /// <summary>
    /// git pull (merge, no rebase) from the remote, of the branch or else the upstream.
    /// </summary>
    public Task<string> PullInDirectoryAsync(string directoryPath, string? remote = "origin", string? branch = null) =>
        ChangeAsync(directoryPath, ["pull", "--no-rebase", "--no-edit", RemoteOrOrigin(remote), .. OptionalArg(branch)]);

    public Task<string> PullWithRebaseInDirectoryAsync(string directoryPath, string? remote = "origin", string? branch = null, bool autoStash = false) =>
        ChangeAsync(directoryPath, ["pull", "--rebase", autoStash ? "--autostash" : "--no-autostash", RemoteOrOrigin(remote), .. OptionalArg(branch)]);

    // ---------- Branches ----------

    /// <summary>
    /// Names of the local branches.
    /// </summary>
    public async Task<List<string>> GetBranchesInDirectoryAsync(string directoryPath)
    {
        var (output, _) = await RunGitCheckedAsync(directoryPath, "branch", "--format=%(refname:short)");
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>
    /// Checks out a branch or commit.
    /// </summary>
    public Task<string> CheckoutInDirectoryAsync(string directoryPath, string target) =>
        ChangeAsync(directoryPath, "checkout", Rev(target));

    /// <summary>
    /// Creates a branch at HEAD and switches to it.
    /// </summary>
    public Task<string> CreateBranchInDirectoryAsync(string directoryPath, string branchName) =>
        ChangeAsync(directoryPath, "checkout", "-b", Rev(branchName));

    public Task<string> DeleteBranchInDirectoryAsync(string directoryPath, string branchName, bool force = false) =>
        ChangeAsync(directoryPath, "branch", force ? "-D" : "-d", Rev(branchName));

    /// <summary>
    /// Merges a branch into the current one; throws (leaving the merge in progress) on conflicts.
    /// </summary>
    public Task<string> MergeInDirectoryAsync(string directoryPath, string branchName) =>
        ChangeAsync(directoryPath, "merge", "--no-edit", Rev(branchName));

    // ---------- Stash ----------

    /// <summary>
    /// Stashes tracked and untracked changes; throws when there is nothing to stash.
    /// </summary>
    public async Task<string> StashInDirectoryAsync(string directoryPath, string? message = null)
    {
        var output = await ChangeAsync(directoryPath, ["stash", "push", "--include-untracked", .. string.IsNullOrWhiteSpace(message) ? Array.Empty<string>() : ["-m", message]]);
        return output.Contains("No local changes to save") ? throw new InvalidOperationException("No local changes to save") : output;
    }

    /// <summary>
    /// The stash entries as git lists them ("stash@{0}: On main: message").
    /// </summary>
    public async Task<List<string>> StashListInDirectoryAsync(string directoryPath)
    {
        var (output, _) = await RunGitCheckedAsync(directoryPath, "stash", "list");
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>
    /// Example: index 2 gives "stash@{2}".
    /// </summary>
    public Task<string> StashPopInDirectoryAsync(string directoryPath, int index = 0) =>
        ChangeAsync(directoryPath, "stash", "pop", $"stash@{{{index}}}");

    // ---------- Raw ----------

    /// <summary>
    /// Runs git with the arguments in the directory; returns its standard output, throws when it fails.
    /// </summary>
    public async Task<string> ExecuteGitCommandInDirectoryAsync(string directoryPath, params string[] args)
    {
        try
        {
            return (await RunGitCheckedAsync(directoryPath, args)).Output;
        }
        finally
        {
            // Invalidated even when git fails, so a command that changed files before failing
            // cannot leave a stale status.
            InvalidateDirectory(directoryPath);
        }
    }

    // ---------- Helpers ----------

    private async Task<List<GitCommit>> GetCommitsAsync(string directoryPath, params string[] args)
    {
        // A failing log in a repository with no commits yields an empty list; any other failure
        // throws.
        var (exitCode, output, error) = await RunGitAsync(directoryPath, args);
        if (exitCode != 0)
        {
            if (!await HasHeadAsync(directoryPath))
                return [];
            throw new InvalidOperationException("git log failed: " + error.Trim());
        }

        var commits = new List<GitCommit>();
        foreach (var record in output.Split(RecordSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = record.Split(FieldSeparator);
            if (fields.Length < 5)
                continue;

            var stats = fields.Length > 5 ? fields[5] : string.Empty;
            // %S is "refs/heads/main" when --source is used and empty without it. An empty source
            // or "HEAD" becomes a null BranchName.
            var source = fields[3].StartsWith("refs/heads/") ? fields[3]["refs/heads/".Length..] : fields[3];
            commits.Add(new GitCommit
            {
                Hash = fields[0].Trim(),
                Author = fields[1],
                Date = DateTimeOffset.Parse(fields[2], CultureInfo.InvariantCulture).UtcDateTime,
                BranchName = source is "" or "HEAD" ? null : source,
                Message = fields[4].Trim(),
                Files = StatNumber(stats, @"(\d+) files? changed"),
                Insertions = StatNumber(stats, @"(\d+) insertions?\(\+\)"),
                Deletions = StatNumber(stats, @"(\d+) deletions?\(-\)")
            });
        }

        return commits;
    }

    private static int StatNumber(string stats, string pattern)
    {
        var match = Regex.Match(stats, pattern);
        // git leaves out a count that is zero, such as insertions in a delete-only commit, so a
        // missing match gives 0.
        return match.Success ? int.Parse(match.Groups[1].Value) : 0;
    }

    /// <summary>
    /// Parses `git status --porcelain=v2 [--branch] -z`.
    /// </summary>
    private static GitStatus ParseStatus(string output)
    {
        var status = new GitStatus();
        var entries = output.Split('\0');
        for (var i = 0; i < entries.Length; i++)
        {
            var entry = entries[i];
            if (entry.StartsWith("# branch.head "))
            {
                var head = entry["# branch.head ".Length..];
                status.Branch = head == "(detached)" ? "HEAD" : head;
            }
            else if (entry.StartsWith("# branch.ab "))
            {
                // The header reads "# branch.ab +N -M". int.Parse keeps the sign, and Math.Abs
                // drops it.
                var parts = entry.Split(' ');
                status.Ahead = Math.Abs(int.Parse(parts[2]));
                status.Behind = Math.Abs(int.Parse(parts[3]));
            }
            else if (entry.StartsWith("? "))
            {
                status.Files.Add(new GitFileStatus { Path = entry[2..], Status = "untracked" });
            }
            else if (entry.StartsWith("u "))
            {
                // The count limit keeps a path containing spaces whole. An unmerged entry has ten
                // fields before its path, an ordinary one eight, and a rename nine.
                status.Files.Add(new GitFileStatus { Path = entry.Split(' ', 11)[10], Status = "conflicted" });
            }
            else if (entry.StartsWith("1 ") || entry.StartsWith("2 "))
            {
                // A rename or copy ("2") is followed by its original path as the next entry.
                var path = entry[0] == '2' ? entry.Split(' ', 10)[9] : entry.Split(' ', 9)[8];
                // Skips the original path of a rename, which follows as its own NUL-terminated
                // entry.
                if (entry[0] == '2')
                    i++;

                // X is the staged column and Y the working-tree column. Each one that is not '.'
                // adds its own entry.
                if (entry[2] != '.')
                    status.Files.Add(new GitFileStatus { Path = path, Status = StatusName(entry[2]), Staged = true });
                if (entry[3] != '.')
                    status.Files.Add(new GitFileStatus { Path = path, Status = StatusName(entry[3]) });
            }
        }

        var staged = status.Files.Count(f => f.Staged);
        var untracked = status.Files.Count(f => f.Status == "untracked");
        status.IsClean = status.Files.Count == 0;
        status.Summary = new GitSummary
        {
            Total = status.Files.Count,
            Staged = staged,
            Untracked = untracked,
            Unstaged = status.Files.Count - staged - untracked
        };
        return status;
    }

    private static string StatusName(char code) => code switch
    {
        'A' => "added",
        'D' => "deleted",
        'R' => "renamed",
        'C' => "copied",
        _ => "modified"
    };

    /// <summary>
    /// Parses `git diff --numstat --no-renames -z` into path → lines added/deleted (binary files: 0).
    /// </summary>
    private static Dictionary<string, GitChanges> ParseNumstat(string output)
    {
        var changes = new Dictionary<string, GitChanges>();
        foreach (var entry in output.Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            // Limited to three parts so a tab inside a path stays in the path. Binary files show
            // "-" for the counts, and TryParse turns that into 0.
            var parts = entry.Split('\t', 3);
            if (parts.Length == 3)
            {
                changes[parts[2]] = new GitChanges
                {
                    Additions = int.TryParse(parts[0], out var added) ? added : 0,
                    Deletions = int.TryParse(parts[1], out var deleted) ? deleted : 0
                };
            }
        }

        return changes;
    }

    private async Task<(int ExitCode, string Output)> PushAsync(string directoryPath, string? remote, string? branch)
    {
        var args = new List<string> { "push" };
        // With no explicit branch and no upstream, the push sets one. "HEAD" then pushes the
        // current branch under its own name.
        if (branch == null && (await RunGitAsync(directoryPath, "rev-parse", "--abbrev-ref", "@{upstream}")).ExitCode != 0)
            args.Add("--set-upstream");
        args.Add(RemoteOrOrigin(remote));
        args.Add(branch == null ? "HEAD" : Rev(branch));

        var (exitCode, output, error) = await RunGitAsync(directoryPath, args.ToArray());
        InvalidateDirectory(directoryPath);
        return (exitCode, Joined(output, error));
    }

    private static string RemoteOrOrigin(string? remote) => string.IsNullOrWhiteSpace(remote) ? "origin" : Rev(remote);

    private static string[] OptionalArg(string? value) => string.IsNullOrWhiteSpace(value) ? [] : [Rev(value)];

    /// <summary>
    /// A revision, branch or remote name from a caller; refused when git would read it as an option.
    /// </summary>
    private static string Rev(string value) =>
        value.StartsWith('-') ? throw new ArgumentException($"Invalid git name: {value}") : value;

    private async Task<bool> HasHeadAsync(string directoryPath) =>
        (await RunGitAsync(directoryPath, "rev-parse", "--verify", "--quiet", "HEAD")).ExitCode == 0;

    /// <summary>
    /// Runs a command that changes the repository: drops the directory's cached status, throws when git fails,
    /// returns git's output and messages.
    /// </summary>
    private async Task<string> ChangeAsync(string directoryPath, params string[] args)
    {
        try
        {
            var (output, error) = await RunGitCheckedAsync(directoryPath, args);
            return Joined(output, error);
        }
        finally
        {
            InvalidateDirectory(directoryPath);
        }
    }

    private void InvalidateDirectory(string directoryPath) => StatusCache.TryRemove(CacheKey(directoryPath), out _);

    /// <summary>
    /// Normalized so "repo", "repo/" and a relative path to it share one cache entry.
    /// </summary>
    private static string CacheKey(string directoryPath) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(directoryPath));

    /// <summary>
    /// Standard output and error as one text, without the terminal codes of git's progress lines.
    /// </summary>
    private static string Joined(string output, string error) =>
        Regex.Replace(string.Join("\n", new[] { output.Trim(), error.Trim() }.Where(s => s.Length > 0)), @"\x1b\[[0-9;]*[A-Za-z]", "")
            .Replace("\r\n", "\n").Replace('\r', '\n');

    private async Task<(string Output, string Error)> RunGitCheckedAsync(string workingDirectory, params string[] args)
    {
        var (exitCode, output, error) = await RunGitAsync(workingDirectory, args);
        if (exitCode != 0)
            throw new InvalidOperationException($"git {args.FirstOrDefault()} failed: {Joined(output, error)}");
        return (output, error);
    }

    private async Task<(int ExitCode, string Output, string Error)> RunGitAsync(string workingDirectory, params string[] args)
    {
        var startInfo = new ProcessStartInfo("git")
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        startInfo.ForceEnglishOutput();
        // With prompts off, git fails instead of waiting for credentials on a terminal that does
        // not exist.
        startInfo.Environment["GIT_TERMINAL_PROMPT"] = "0";
        // These go before the subcommand because they are global options. core.quotePath=false
        // prints non-ASCII paths as they are, so they match the file names.
        foreach (var arg in new[] { "-c", "core.quotePath=false", "--no-optional-locks" }.Concat(args))
            startInfo.ArgumentList.Add(arg);

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("git could not be started");
        // Both pipes are read before waiting for exit, because a full, unread pipe would keep git
        // from exiting.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        var (output, error) = (await outputTask, await errorTask);

        if (process.ExitCode != 0)
            _logger.LogDebug("git {Args} in {Directory} exited with {ExitCode}: {Error}", string.Join(' ', args), workingDirectory, process.ExitCode, error.Trim());
        return (process.ExitCode, output, error);
    }
}
