/*
 * Imports git commits into the database and links them to chats, in one pass that the
 * ReassignCommitsAsync method below drives through up to four short-lived contexts. It reads the
 * history of the project repo and, if present, the skills repo under the workspace, and inserts
 * commits whose hashes are not stored yet. It then fills in missing branch names and matches each
 * unlinked commit to a chat with the same formatted title whose timestamps fall within 24 hours.
 * Last, it rewrites each chat's commit count. Whatever happens, the outcome counters and any error
 * message are broadcast and passed to the caller's callback.
 */
using Code.Data;
using Code.Data.NHibernate;
using Microsoft.Extensions.Logging;
using NHibernate.Linq;

namespace Code.Services;

public partial class ChatService
{
    /// <summary>
    /// Imports any new commits from the project repo and the workspace's .claude/skills repo,
    /// backfills missing branch names, links unlinked commits to chats by title and time window,
    /// and recomputes the commit count of every chat.
    /// </summary>
    /// <param name="repo">Optional: limit to "project" or "skills".</param>
    /// <param name="onCompleted">Optional callback invoked when done with (chatsUpdated, newCommits, reassigned, error).</param>
    public async Task ReassignCommitsAsync(string? repo = null, Action<int, int, int, string?>? onCompleted = null)
    {
        // These counters are what the broadcast and callback report, so they keep whatever was
        // reached before a failure or early return.
        string? error = null;
        int newCommits = 0, reassigned = 0, chatsUpdated = 0;
        try
        {
            // The project repo path comes from the git service, and the skills repo is looked for
            // under the workspace at .claude/skills.
            var repoPath = _gitService.RepositoryPath;
            var skillsRepoPath = Path.Combine(_workspaceService.GetWorkspacePath(), ".claude", "skills");

            // A null or empty repo selects both repos, and "project" or "skills" selects one. Any
            // other value imports neither, but the backfill and linking steps still filter by that
            // value.
            var importProjectRepo = string.IsNullOrEmpty(repo) || repo == "project";
            var importSkillsRepo  = string.IsNullOrEmpty(repo) || repo == "skills";

            // 1. Git history for both repos
            var projectCommits = new List<GitCommit>();
            if (importProjectRepo)
                projectCommits = await _gitService.GetAllCommitsAsync(repoPath);

            var skillsCommits = new List<GitCommit>();
            // The skills repo is read only when its directory and its .git folder both exist.
            // Otherwise the skills list stays empty.
            if (importSkillsRepo && Directory.Exists(skillsRepoPath) && Directory.Exists(Path.Combine(skillsRepoPath, ".git")))
            {
                try
                {
                    // A failure here is logged and the run continues with no skills commits. A
                    // failure reading the project repo is not caught here and ends the run through
                    // the outer catch.
                    skillsCommits = await _gitService.GetAllCommitsAsync(skillsRepoPath);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to get skills repo commits");
                }
            }

            // 2. Find commits missing from the database
            var (context, scope) = CreateContext();
            using (scope)
            {
                // Hashes are compared per repo, so the same hash stored under the other repo does
                // not count as already imported.
                var existingProjectHashes = (await context.CommitsNoCache.Where(c => c.Repo == "project").Select(c => c.Hash).ToListAsync()).ToHashSet();
                var existingSkillsHashes  = (await context.CommitsNoCache.Where(c => c.Repo == "skills").Select(c => c.Hash).ToListAsync()).ToHashSet();

                var projectNew = projectCommits.Where(c => !existingProjectHashes.Contains(c.Hash)).ToList();
                var skillsNew  = skillsCommits.Where(c => !existingSkillsHashes.Contains(c.Hash)).ToList();

                _logger.LogInformation("Reassign commits ({Repo}): importing {ProjectNew} project + {SkillsNew} skills commits",
                    repo ?? "all", projectNew.Count, skillsNew.Count);

                // New commits are written in a separate context and transaction, so the import is
                // committed before the later steps read from the database.
                if (projectNew.Count > 0 || skillsNew.Count > 0)
                {
                    var (saveCtx, saveScope) = CreateContext();
                    using (saveScope)
                    {
                        using var tx = saveCtx.Session.BeginTransaction();
                        foreach (var pc in projectNew)
                        {
                            // Imported commits start unlinked (ChatId null), which makes them
                            // candidates for the title-and-time matching further down.
                            saveCtx.Add(new Commit
                            {
                                Hash = pc.Hash,
                                Message = pc.Message.Trim(),
                                Date = pc.Date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(pc.Date, DateTimeKind.Utc) : pc.Date,
                                Repo = "project",
                                ChatId = null,
                                CreatedAt = DateTime.UtcNow,
                                BranchName = pc.BranchName
                            });
                        }
                        // Git dates with unspecified kind are marked as UTC without shifting the
                        // clock value, while dates that are already Local or Utc are kept as they
                        // are.
                        foreach (var sc in skillsNew)
                        {
                            saveCtx.Add(new Commit
                            {
                                Hash = sc.Hash,
                                Message = sc.Message.Trim(),
                                Date = sc.Date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(sc.Date, DateTimeKind.Utc) : sc.Date,
                                Repo = "skills",
                                ChatId = null,
                                CreatedAt = DateTime.UtcNow,
                                BranchName = sc.BranchName
                            });
                        }
                        await saveCtx.SaveChangesAsync();
                        await tx.CommitAsync();
                    }
                    // The counter is set only after the transaction commits, so a failed import
                    // reports zero new commits.
                    newCommits = projectNew.Count + skillsNew.Count;
                }

                // 3. Backfill BranchName for commits missing it
                var backfillQuery = context.CommitsNoCache.Where(c => c.BranchName == null);
                // Without a repo filter, commits of every repo that lack a branch name are
                // backfilled, including any just imported without one.
                if (!string.IsNullOrEmpty(repo))
                    backfillQuery = backfillQuery.Where(c => c.Repo == repo);

                var commitsWithoutBranch = await backfillQuery
                    .Select(c => new { c.Id, c.Hash, c.Repo })
                    .ToListAsync();

                if (commitsWithoutBranch.Count > 0)
                {
                    _logger.LogInformation("Backfilling branch names for {Count} commits", commitsWithoutBranch.Count);

                    var (updCtx, updScope) = CreateContext();
                    using (updScope)
                    {
                        using var tx = updCtx.Session.BeginTransaction();
                        foreach (var c in commitsWithoutBranch)
                        {
                            // Skills commits are looked up in the skills working directory.
                            // Project commits pass null.
                            var repoWorkingDir = c.Repo == "skills" ? Path.Combine(_workspaceService.GetWorkspacePath(), ".claude", "skills") : null;
                            var branchName = await _gitService.GetBranchNameForCommitAsync(c.Hash, repoWorkingDir);
                            // An empty or null branch name leaves the row unchanged, so it is
                            // retried on the next run.
                            if (!string.IsNullOrEmpty(branchName))
                            {
                                // Each entity is reloaded in the update context, because the list
                                // above holds only projected Id, Hash and Repo values and not
                                // tracked entities.
                                var entity = await updCtx.CommitsNoCache.FirstOrDefaultAsync(x => x.Id == c.Id);
                                if (entity != null)
                                {
                                    entity.BranchName = branchName;
                                    updCtx.Update(entity);
                                }
                            }
                        }
                        await updCtx.SaveChangesAsync();
                        await tx.CommitAsync();
                    }
                }

                // 4. Reassign chat_id by time-window matching
                var unlinkedQuery = context.CommitsNoCache.Where(c => c.ChatId == null);
                if (!string.IsNullOrEmpty(repo))
                    unlinkedQuery = unlinkedQuery.Where(c => c.Repo == repo);

                // Ordering by date makes assignments follow commit chronology. Each commit is
                // still matched on its own, so order does not change which chat it gets.
                var unlinkedCommits = await unlinkedQuery.OrderBy(c => c.Date).ToListAsync();

                if (unlinkedCommits.Count == 0)
                {
                    _logger.LogInformation("No unlinked commits to assign");
                    // Returning here skips the commit-count recomputation, but the finally block
                    // still broadcasts and invokes the callback with the counters so far.
                    return;
                }
                else
                {
                    var allChats = await context.ChatsNoCache
                        .Select(c => new { c.Id, c.Title, c.CreatedAt, c.UpdatedAt })
                        .ToListAsync();

                    // actual commit counts per chat
                    var actualCounts = await context.CommitsNoCache
                        .Where(c => c.ChatId != null)
                        .GroupBy(c => c.ChatId!.Value)
                        .Select(g => new { ChatId = g.Key, Count = g.Count() })
                        .ToListAsync();
                    var actualCommitCounts = actualCounts.ToDictionary(x => x.ChatId, x => x.Count);

                    // Chats are grouped by their formatted title, and commits are looked up by the
                    // same formatting of their trimmed message. Chats sharing a formatted title
                    // therefore compete as candidates.
                    var chatsByTitle = allChats.GroupBy(c => FormatTitle(c.Title))
                        .ToDictionary(g => g.Key, g => g.ToList());

                    var assignmentUpdates = new List<(int commitId, int chatId)>();

                    foreach (var commit in unlinkedCommits)
                    {
                        var key = FormatTitle(commit.Message.Trim());
                        if (!chatsByTitle.TryGetValue(key, out var candidates) || candidates.Count == 0) continue;

                        var commitDate = commit.Date;

                        int? matchedChatId = null;

                        // The first pass uses the chat's last update time. A chat updated 22 hours
                        // after the commit qualifies, and one updated 25 hours after does not.
                        // Chats with a default UpdatedAt are excluded.
                        var highMatches = candidates
                            .Where(c => (c.UpdatedAt != default && Math.Abs((commitDate - c.UpdatedAt).TotalHours) <= 24))
                            .ToList();

                        if (highMatches.Count > 0)
                        {
                            // Among qualifying chats, the most recently updated one wins.
                            var match = highMatches.Where(c => Math.Abs((commitDate - c.UpdatedAt).TotalHours) <= 24)
                                .OrderByDescending(c => c.UpdatedAt)
                                .FirstOrDefault();
                            if (match == null)
                            {
                                match = highMatches.Where(c => Math.Abs((commitDate - c.CreatedAt).TotalHours) <= 24)
                                    .OrderByDescending(c => c.UpdatedAt)
                                    .FirstOrDefault();
                            }
                            if (match != null) matchedChatId = match.Id;
                        }

                        // If no chat's update time is close enough, the chats are filtered again
                        // by creation time within 24 hours of the commit.
                        if (matchedChatId == null)
                        {
                            var lowMatches = candidates
                                .Where(c => (c.CreatedAt != default && Math.Abs((commitDate - c.CreatedAt).TotalHours) <= 24))
                                .ToList();

                            if (lowMatches.Count > 0)
                            {
                                // Within the creation-time matches, a chat whose update time is
                                // also within 24 hours is preferred. Otherwise any creation-time
                                // match is taken, with the latest UpdatedAt breaking ties.
                                var match = lowMatches.Where(c => Math.Abs((commitDate - c.UpdatedAt).TotalHours) <= 24)
                                    .OrderByDescending(c => c.UpdatedAt)
                                    .FirstOrDefault();
                                if (match == null)
                                {
                                    match = lowMatches.Where(c => Math.Abs((commitDate - c.CreatedAt).TotalHours) <= 24)
                                        .OrderByDescending(c => c.UpdatedAt)
                                        .FirstOrDefault();
                                }
                                if (match != null) matchedChatId = match.Id;
                            }
                        }

                        if (matchedChatId != null)
                        {
                            // Commits with no title match or no chat inside the window stay
                            // unlinked and are considered again on a later run.
                            assignmentUpdates.Add((commit.Id, matchedChatId.Value));
                        }
                    }

                    // 5. Apply commit.chat_id updates
                    var (updCtx, updScope) = CreateContext();
                    using (updScope)
                    {
                        using var tx = updCtx.Session.BeginTransaction();
                        if (assignmentUpdates.Count > 0)
                        {
                            foreach (var (commitId, chatId) in assignmentUpdates)
                            {
                                var commitEntity = await updCtx.CommitsNoCache.FirstOrDefaultAsync(c => c.Id == commitId);
                                // The ChatId is rechecked on the fresh entity, so a commit linked
                                // after the earlier read is not overwritten.
                                if (commitEntity != null && commitEntity.ChatId == null)
                                {
                                    commitEntity.ChatId = chatId;
                                    updCtx.Update(commitEntity);
                                }
                            }
                            await updCtx.SaveChangesAsync();
                        }
                        // This counts planned assignments, including any skipped by the check
                        // above.
                        reassigned = assignmentUpdates.Count;

                        // 6. Recompute commit_count for all chats
                        var counts = await updCtx.CommitsNoCache
                            .Where(c => c.ChatId != null)
                            .GroupBy(c => c.ChatId!.Value)
                            .Select(g => new { ChatId = g.Key, Count = g.Count() })
                            .ToListAsync();
                        // Counts are taken after the new links are saved in this context, so they
                        // include commits assigned in this run.
                        var countDict = counts.ToDictionary(x => x.ChatId, x => x.Count);

                        var allChatsUpdate = await updCtx.ChatsNoCache.ToListAsync();
                        foreach (var chat in allChatsUpdate)
                        {
                            // Chats with no linked commits get zero, so stale counts are reset as
                            // well as raised.
                            var newCount = countDict.GetValueOrDefault(chat.Id, 0);
                            if (chat.Commits != newCount)
                            {
                                chat.Commits = newCount;
                                // Only chats whose stored count actually changes are counted.
                                chatsUpdated++;
                            }
                        }
                        await updCtx.SaveChangesAsync();
                        await tx.CommitAsync();
                    }
                }
            }

            _logger.LogInformation("Commit reassignment complete: {NewCommits} imported, {Reassigned} linked, {Chats} chats updated",
                newCommits, reassigned, chatsUpdated);
        }
        catch (Exception ex)
        {
            // Only the message is kept for reporting. The full exception goes to the log.
            error = ex.Message;
            _logger.LogError(ex, "Commit reassignment failed");
        }
        finally
        {
            // This runs on success, on failure and on the early return, so listeners always get a
            // completion event.
            await _eventBroadcastService.BroadcastCommitsReassignedAsync(chatsUpdated, newCommits, reassigned, error);
            // Exceptions thrown by the caller's callback are swallowed so that they do not escape
            // from the method.
            try { onCompleted?.Invoke(chatsUpdated, newCommits, reassigned, error); }
            catch { }
        }
    }
}
