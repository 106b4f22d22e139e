/*
 * Exposes HTTP endpoints that run git operations on one of two working directories and report the
 * results to connected SignalR clients. Each action maps its repo query value to a directory
 * through GetDirectoryPathForRepo and calls GitService for that directory. Mutating actions clear
 * the service's status cache for that directory before reading a fresh status, so the status they
 * send out reflects the change rather than a cached copy. The caller gets a JSON result, and most
 * mutating actions also send a gitStatusUpdated event with a type string; some sends are awaited
 * and others run on a background task. Commit is the longest path: it checks for changes, pulls
 * with rebase for the skills repository, stages, commits, pushes unless the remote is a demo, then
 * stores a commit record and bumps the linked chat's counter. Failures are logged and returned as
 * HTTP 500 carrying the exception message.
 */
using Code.Data;
using Code.Hubs;
using Code.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;

namespace Code.Controllers
{
/// <summary>
/// Routed under api/Git through the [controller] token. Every action except Reset takes a repo
/// query value that defaults to "project".
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class GitController : ControllerBase
{
 /// <summary>
 /// Runs git per directory and caches status per directory. Every action resolves its directory and
 /// passes it in, except Reset, which calls the directory-less ResetAsync and InvalidateCache.
 /// </summary>
 private readonly GitService _gitService;
 /// <summary>
 /// Sends events from outside a hub call. Clients.All reaches every connection, while
 /// Clients.Group(chatId) reaches only the connections added to that group.
 /// </summary>
 private readonly IHubContext<SvelteChatHub> _hubContext;
 private readonly ILogger<GitController> _logger;
 private readonly WorkspaceService _workspaceService;
 private readonly ChatService _chatService;
 /// <summary>
 /// Stores one database row for each commit that produced both output text and a hash.
 /// </summary>
 private readonly CommitService _commitService;
 /// <summary>
 /// Supplies the remote URLs that IsDemoRepo inspects.
 /// </summary>
 private readonly BrandService _brandService;
 /// <summary>
 /// The SignalR method name that clients listen for. Each payload lists it as a bare member, so
 /// every anonymous payload also carries a property named GitStatusUpdatedEvent holding this same
 /// string.
 /// </summary>
 private const string GitStatusUpdatedEvent = "gitStatusUpdated";

 /// <summary>
 /// All dependencies come from the dependency injection container; nothing is checked or started
 /// here.
 /// </summary>
 public GitController(GitService gitService, IHubContext<SvelteChatHub> hubContext, ILogger<GitController> logger, WorkspaceService workspaceService, ChatService chatService, CommitService commitService, BrandService brandService)
 {
  _gitService = gitService;
  _hubContext = hubContext;
  _logger = logger;
  _workspaceService = workspaceService;
  _chatService = chatService;
  _commitService = commitService;
  _brandService = brandService;
 }

 /// <summary>
 /// Only the exact, case-sensitive value "skills" selects the .claude/skills folder under the
 /// workspace. Any other value, including "Skills", an empty string or a typo, falls through to the
 /// project repository instead of failing.
 /// </summary>
 private string GetDirectoryPathForRepo(string repo)
 {
  return repo == "skills"
   ? Path.Combine(_workspaceService.GetWorkspacePath(), ".claude", "skills")
   : _gitService.RepositoryPath; // Use project workspace for project repo
 }

 // Detects whether a repo is a demo instance by checking whether its remote URL
 // belongs to the Cyririo/Demo remote. Pushes are skipped in that case to avoid
 // creating divergence with the shared demo remote repository.
 private bool IsDemoRepo(string repo)
 {
  // Uses the same split as GetDirectoryPathForRepo: "skills" reads SKILLS_GIT_URL and any other
  // value reads PROJECT_GIT_URL.
  string url = repo == "skills"
   ? _brandService.GetEnvVar("SKILLS_GIT_URL")
   : _brandService.GetEnvVar("PROJECT_GIT_URL");

  // A missing or empty variable counts as not a demo, so pushes go ahead. The substring test
  // ignores case and matches anywhere in the URL.
  return !string.IsNullOrEmpty(url) && url.Contains("Cyririo/Demo", StringComparison.OrdinalIgnoreCase);
 }

 /// <summary>
 /// Gets the current git status
 /// </summary>
 [HttpGet("status")]
 public async Task<IActionResult> GetStatus([FromQuery] string repo = "project")
 {
  try
  {
   _logger.LogDebug("GitController.GetStatus called for repo: {Repo}", repo);

   var directoryPath = GetDirectoryPathForRepo(repo);

   // Check for cache invalidation request
   var shouldInvalidateCache = Request.Headers.ContainsKey("X-Invalidate-Cache") &&
    Request.Headers["X-Invalidate-Cache"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase);

   // The header must be present and equal "true" in any letter case. "TRUE" clears the cache
   // first, while "1" or an empty value is ignored and a cached status may come back.
   if (shouldInvalidateCache)
   {
    _logger.LogDebug("Invalidating git status cache due to client request");
    await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);
   }

   // The returned status exposes Branch, Files and IsClean, which the Commit action also reads.
   var status = await _gitService.GetStatusForDirectoryAsync(directoryPath);

   _logger.LogDebug("Git status retrieved successfully: {Branch}, {FileCount} files",
    status.Branch, status.Files.Count);
   return Ok(status);
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error getting git status in GitController for repo: {Repo}", repo);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Gets recent commits
 /// </summary>
 [HttpGet("commits")]
 public async Task<IActionResult> GetCommits([FromQuery] int max = 10, [FromQuery] string repo = "project")
 {
  try
  {
   var directoryPath = GetDirectoryPathForRepo(repo);
   // max is passed through unchanged; this action does not clamp zero, negative or very large
   // values.
   var commits = await _gitService.GetRecentCommitsInDirectoryAsync(directoryPath, max);
   return Ok(commits);
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error getting git commits for repo: {Repo}", repo);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Gets list of branches
 /// </summary>
 [HttpGet("branches")]
 public async Task<IActionResult> GetBranches([FromQuery] string repo = "project")
 {
  try
  {
   var directoryPath = GetDirectoryPathForRepo(repo);
   var branches = await _gitService.GetBranchesInDirectoryAsync(directoryPath);
   return Ok(branches);
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error getting git branches for repo: {Repo}", repo);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Stages a specific file
 /// </summary>
 [HttpPost("stage")]
 public async Task<IActionResult> StageFile([FromBody] StageFileRequest request, [FromQuery] string repo = "project")
 {
  try
  {
   // A blank or whitespace-only path is rejected before any git call.
   if (string.IsNullOrWhiteSpace(request.Path))
   {
    return BadRequest(new { error = "File path is required".Translate() });
   }

   var directoryPath = GetDirectoryPathForRepo(repo);
   await _gitService.StageFileInDirectoryAsync(directoryPath, request.Path);
   // The fresh status travels inside the broadcast, so clients get the new state in the same
   // event.
   var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

   // Status broadcast
   await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
   {
    GitStatusUpdatedEvent,
    repo,
    timestamp = DateTime.UtcNow,
    type = "fileStaged",
    filePath = request.Path,
    gitStatus
   });

   // This line is reached only after the awaited broadcast finishes. If the send throws, the catch
   // returns 500 even though git has already staged the file.
   return Ok(new { success = true, message = "File staged successfully".Translate() });
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error staging file {Path} for repo: {Repo}", request.Path, repo);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Unstages a specific file
 /// </summary>
 [HttpPost("unstage")]
 public async Task<IActionResult> UnstageFile([FromBody] StageFileRequest request, [FromQuery] string repo = "project")
 {
  try
  {
   if (string.IsNullOrWhiteSpace(request.Path))
   {
    return BadRequest(new { error = "File path is required".Translate() });
   }

   var directoryPath = GetDirectoryPathForRepo(repo);
   // Works like StageFile, but calls unstage and sends the event type fileUnstaged.
   await _gitService.UnstageFileInDirectoryAsync(directoryPath, request.Path);
   var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

   // Status broadcast
   await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
   {
    GitStatusUpdatedEvent,
    repo,
    timestamp = DateTime.UtcNow,
    type = "fileUnstaged",
    filePath = request.Path,
    gitStatus
   });

   return Ok(new { success = true, message = "File unstaged successfully".Translate() });
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error unstaging file {Path} for repo: {Repo}", request.Path, repo);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Creates a new commit
 /// </summary>
 [HttpPost("commit")]
 public async Task<IActionResult> Commit([FromBody] CommitRequest request, [FromQuery] string repo = "project")
 {
  // Runs the save flow in a fixed order: check for changes, pull with rebase (skills only), stage
  // all, commit, push unless the remote is a demo, store the commit record, refresh status, then
  // broadcast in the background. Early exits return 200 with hadChanges false. Only exceptions
  // that escape the inner try blocks produce 500.
  try
  {
   // A blank message is rejected before any git work, including the push of existing commits
   // further down.
   if (string.IsNullOrWhiteSpace(request.Message))
   {
    return BadRequest(new { error = "Commit message is required".Translate() });
   }

   var directoryPath = GetDirectoryPathForRepo(repo);

   // Check if demo repo
   var isDemoRepo = IsDemoRepo(repo);

   // Check if there are any changes to commit
   var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);
   // Either signal counts as a change. Example: IsClean false with zero files still commits, and
   // IsClean true with one listed file also commits.
   var hasChangesToCommit = !gitStatus.IsClean || gitStatus.Files.Any();

   if (!hasChangesToCommit)
   {
    // With nothing new to commit, the action still tries to publish local commits the remote
    // lacks, so calling it again resends commits whose earlier push did not go through.
    bool hasUnpushedCommits = await _gitService.HasUnpushedCommitsAsync(directoryPath);
    if (hasUnpushedCommits)
    {
     // A demo remote never receives a push. The cache is still cleared, and the response reports
     // the push as succeeded with a skipped note; no event is sent.
     if (isDemoRepo)
     {
      await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);
      return Ok(new
      {
       success = true,
       message = "No changes to commit, but pushed existing commits".Translate(),
       hadChanges = false,
       pushSucceeded = true,
       pushOutput = "Push: Skipped (demo repo)".Translate(),
       isUpToDate = true,
       isDemoRepo = true
      });
     }

     string retryPushOutput = await _gitService.PushInDirectoryAsyncWithRemote(directoryPath);
     // Push success is read from the output text, not from an exception. Output containing
     // "fatal:" or "error:" anywhere counts as failure, and the check is case-sensitive. Example:
     // "error: failed to push some refs" gives false, while "Everything up-to-date" gives true.
     bool retryPushSucceeded = !retryPushOutput.Contains("fatal:") && !retryPushOutput.Contains("error:");

     // Invalidate status cache
     await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);

     // Background status broadcast
     _ = Task.Run(async () =>
     {
      // Fire-and-forget: the response below does not wait for this send, and an exception inside
      // it is only logged.
      try
      {
       await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
       {
        GitStatusUpdatedEvent,
        repo,
        timestamp = DateTime.UtcNow,
        type = retryPushSucceeded ? "pushCompleted" : "pushFailed",
        output = retryPushOutput,
        success = true
       });
      }
      catch (Exception ex) { _logger.LogError(ex, "Error in background status update process"); }
     });

     // Unlike the other early exits, success here mirrors the push result. The push output goes
     // into the message only when the push failed.
     return Ok(new
     {
      success = retryPushSucceeded,
      message = retryPushSucceeded ? "No changes to commit, but pushed existing commits".Translate() : "Push failed:\n{output}".Translate(null, new Dictionary<string, string> { { "output", retryPushOutput } }),
      hadChanges = false,
      pushSucceeded = retryPushSucceeded,
      pushOutput = retryPushOutput,
      isUpToDate = true
     });
    }
    // Nothing to commit and nothing unpushed: no git writes happen and no event is sent.
    return Ok(new { success = true, message = "No changes to commit".Translate(), hadChanges = false, pushSucceeded = false, isUpToDate = true });
   }

   // outputs collects one labelled, translated section per step. The sections are joined with
   // blank lines into combinedOutput, which goes into both the response and the broadcast.
   var outputs = new List<string>();
   bool stagedAnything = false;
   bool committedAnything = false;
   bool pushedAnything = false;
   // pushSucceeded starts true, so the demo path, which never pushes, still reports success.
   bool pushSucceeded = true;

   // For skills repository, perform pull with rebase before committing
   if (repo == "skills")
   {
    try
    {
     // Only the skills repository pulls before committing, and always from origin/main; the
     // project repository commits on top of whatever is checked out. The last argument is true
     // here, while the stash-pull-rebase workflow passes false.
     var pullOutput = await _gitService.PullWithRebaseInDirectoryAsync(directoryPath, "origin", "main", true);
     outputs.Add(!string.IsNullOrWhiteSpace(pullOutput) ? "Pull with rebase:\n{output}".Translate(null, new Dictionary<string, string> { { "output", pullOutput.Trim() } }) : "Pull with rebase: Already up to date".Translate());
    }
    catch (Exception ex)
    {
     // A failed pull is logged as a warning and recorded in outputs, and the commit still goes
     // ahead. If the later push is then rejected, only the fatal/error text check below reveals
     // it.
     _logger.LogWarning(ex, "Pull with rebase failed for skills repository, proceeding with commit");
     outputs.Add("Pull with rebase: Failed - {error}".Translate(null, new Dictionary<string, string> { { "error", ex.Message } }));
    }
   }

   // Stages everything in the directory, not only the files the client staged through the stage
   // endpoint.
   var stageOutput = await _gitService.StageAllInDirectoryAsyncWithOutput(directoryPath);
   // Empty stage output is reported as nothing to stage, but the flow does not stop; the commit is
   // still attempted.
   if (!string.IsNullOrWhiteSpace(stageOutput))
   {
    outputs.Add("Stage:\n{output}".Translate(null, new Dictionary<string, string> { { "output", stageOutput.Trim() } }));
    stagedAnything = true;
   }
   else
   {
    outputs.Add("Stage: No changes to stage".Translate());
   }

   // commitResult carries the new Hash used for the database record and the broadcast.
   // commitOutput is only the text shown to the user.
   var (commitResult, commitOutput) = await _gitService.CommitInDirectoryAsyncWithOutput(directoryPath, request.Message);
   // Non-empty commit text sets committedAnything. That flag, together with a non-empty hash,
   // decides whether the database record below is written.
   if (!string.IsNullOrWhiteSpace(commitOutput))
   {
    outputs.Add("Commit:\n{output}".Translate(null, new Dictionary<string, string> { { "output", commitOutput.Trim() } }));
    committedAnything = true;
   }

   // For a demo remote, pushedAnything is set to true although nothing was sent.
   if (isDemoRepo)
   {
    outputs.Add("Push: Skipped (demo repo)".Translate());
    pushedAnything = true;
   }
   else
   {
    string pushOutput = await _gitService.PushInDirectoryAsyncWithRemote(directoryPath);
    pushSucceeded = !pushOutput.Contains("fatal:") && !pushOutput.Contains("error:");
    // Empty push output leaves pushSucceeded true, because it contains no error markers, and
    // leaves pushedAnything false. Non-empty output sets pushedAnything only when the push
    // succeeded.
    if (!string.IsNullOrWhiteSpace(pushOutput))
    {
     outputs.Add("Push:\n{output}".Translate(null, new Dictionary<string, string> { { "output", pushOutput.Trim() } }));
     pushedAnything = pushSucceeded;
    }
    else
    {
     outputs.Add("Push: Everything up-to-date".Translate());
    }
   }

   string combinedOutput = string.Join("\n\n", outputs);

   // Create commit record in database if commit was successful
   if (committedAnything && !string.IsNullOrEmpty(commitResult.Hash))
   {
    // The record is best effort. Any failure here, including in CreateCommit or IncrementCommits,
    // is logged, and the response still reports success.
    try
    {
     // Get current branch name
     string? branchName = null;
     // The branch name is optional on the record. If reading status fails, the record is saved
     // with a null branch.
     try
     {
      var status = await _gitService.GetStatusForDirectoryAsync(directoryPath);
      branchName = status.Branch;
     }
     catch
     {
      /* Ignore errors getting branch name */
     }

     // Date and CreatedAt both take the server's UTC clock at save time, not the commit's own git
     // timestamp. A ChatId of zero or less becomes null, so the commit is tied to no chat.
     var commitRecord = new Data.Commit
     {
      Hash = commitResult.Hash,
      Message = request.Message,
      Date = DateTime.UtcNow,
      Repo = repo,
      ChatId = request.ChatId <= 0 ? null : request.ChatId,
      CreatedAt = DateTime.UtcNow,
      BranchName = branchName
     };

     _commitService.CreateCommit(commitRecord);

     // Update chat commits counter ONLY if this commit is tied to a chat (ChatId > 0)
     if (request.ChatId > 0)
     {
      _chatService.IncrementCommits(request.ChatId);
     }
    }
    catch (Exception ex)
    {
     _logger.LogError(ex, "Failed to create commit record for hash {Hash}", commitResult.Hash);
    }
   }

   // Invalidate status cache immediately so getStatus refresh shows correct state
   await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);

   // Get updated status after commit for the commit event
   var newGitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

   // Background celebration broadcast
   _ = Task.Run(async () =>
   {
    // Runs while the response is being returned. The closure only reads request, combinedOutput
    // and newGitStatus, which were computed above, so no further git calls happen here.
    try
    {
     // One captured time fills both timestamp and commitDate, so the two fields always match.
     var broadcastTs = DateTime.UtcNow;
     // Provide chatId in the payload when available so frontends can target the correct branch
     if (request.ChatId > 0)
     {
      // With a chat id, the event goes only to the SignalR group named by that id; without one, it
      // goes to every connection. Both payloads are otherwise identical, except that only this one
      // carries chatId.
      await _hubContext.Clients.Group(request.ChatId.ToString()).SendAsync(GitStatusUpdatedEvent, new
      {
       GitStatusUpdatedEvent,
       repo,
       timestamp = broadcastTs,
       type = "commitCreated",
       commitHash = commitResult.Hash,
       commitMessage = request.Message,
       commitDate = broadcastTs,
       chatId = request.ChatId.ToString(),
       tabId = request.TabId,
       output = combinedOutput,
       stagedAnything,
       committedAnything,
       pushedAnything,
       pushSucceeded,
       gitStatus = newGitStatus
      });
     }
     else
     {
      await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
      {
       GitStatusUpdatedEvent,
       repo,
       timestamp = broadcastTs,
       type = "commitCreated",
       commitHash = commitResult.Hash,
       commitMessage = request.Message,
       commitDate = broadcastTs,
       tabId = request.TabId,
       output = combinedOutput,
       stagedAnything,
       committedAnything,
       pushedAnything,
       pushSucceeded,
       gitStatus = newGitStatus
      });
     }
    }
    catch (Exception ex)
    {
     // If the full event fails, a smaller commitError event is sent to the same audience with the
     // exception message.
     _logger.LogError(ex, "Error in background celebration process");
     // still try to send a minimal event so frontend doesn't wait for updateGitStatus
     if (request.ChatId > 0)
     {
      await _hubContext.Clients.Group(request.ChatId.ToString()).SendAsync(GitStatusUpdatedEvent, new
      {
       GitStatusUpdatedEvent,
       repo,
       timestamp = DateTime.UtcNow,
       type = "commitError",
       error = ex.Message,
       chatId = request.ChatId.ToString()
      });
     }
     else
     {
      await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
      {
       GitStatusUpdatedEvent,
       repo,
       timestamp = DateTime.UtcNow,
       type = "commitError",
       error = ex.Message
      });
     }
    }
   });

   // success is true whenever the flow gets this far, even if the push failed; pushSucceeded
   // carries the push outcome.
   return Ok(new
   {
    success = true,
    message = "Commit completed successfully!".Translate(),
    output = combinedOutput,
    stagedAnything,
    committedAnything,
    pushedAnything,
    pushSucceeded,
    isDemoRepo,
    hadChanges = true
   });
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error creating commit for repo: {Repo}", repo);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Pulls changes from remote
 /// </summary>
 [HttpPost("pull")]
 public async Task<IActionResult> Pull([FromBody] PullRequest? request = null, [FromQuery] string repo = "project")
 {
  try
  {
   var directoryPath = GetDirectoryPathForRepo(repo);
   // A null body or a blank Remote falls back to origin. A blank Branch becomes null, leaving the
   // choice of branch to GitService.
   var remote = string.IsNullOrWhiteSpace(request?.Remote) ? "origin" : request.Remote;
   var branch = string.IsNullOrWhiteSpace(request?.Branch) ? null : request.Branch;

   // The output is not inspected: once this call returns without throwing, the response reports
   // pullSucceeded true.
   var result = await _gitService.PullInDirectoryAsync(directoryPath, remote, branch);

   // Invalidate status cache
   await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);

   // Background file list update broadcast
   _ = Task.Run(async () =>
   {
    // The background event carries remote, branch and the raw output but no status. The cache was
    // cleared just before, so the next GetStatus reads fresh from git.
    try
    {
     await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
     {
      GitStatusUpdatedEvent,
      repo,
      timestamp = DateTime.UtcNow,
      type = "pullCompleted",
      remote,
      branch,
      output = result
     });
    }
    catch (Exception ex)
    {
     _logger.LogError(ex, "Error in background file list update process");
     await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
     {
      GitStatusUpdatedEvent,
      repo,
      timestamp = DateTime.UtcNow,
      type = "pullError",
      error = ex.Message
     });
    }
   });

   return Ok(new
   {
    success = true,
    message = "Pull completed successfully!".Translate(),
    result,
    output = result,
    pullSucceeded = true
   });
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error pulling changes for repo: {Repo}", repo);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Pushes changes to remote
 /// </summary>
 [HttpPost("push")]
 public async Task<IActionResult> Push([FromBody] PushRequest? request = null, [FromQuery] string repo = "project")
 {
  try
  {
   var directoryPath = GetDirectoryPathForRepo(repo);
   // Same defaults as Pull: origin for a blank remote and null for a blank branch.
   var remote = string.IsNullOrWhiteSpace(request?.Remote) ? "origin" : request.Remote;
   var branch = string.IsNullOrWhiteSpace(request?.Branch) ? null : request.Branch;

   // Skip push for demo repo
   if (IsDemoRepo(repo))
   {
    // A demo remote returns here before any git call, cache clearing or broadcast, with success
    // and a skipped note.
    return Ok(new
    {
     success = true,
     message = "Push completed successfully".Translate(),
     output = "Push: Skipped (demo repo)".Translate(),
     isDemoRepo = true
    });
   }

   // This path does not scan the output for fatal: or error:; success is reported whenever the
   // call returns without an exception.
   var result = await _gitService.PushInDirectoryAsyncWithRemote(directoryPath, remote, branch);

   // Invalidate status cache
   await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);

   // File list update broadcast
   await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
   {
    GitStatusUpdatedEvent,
    repo,
    timestamp = DateTime.UtcNow,
    type = "pushCompleted",
    remote,
    branch
   });

   // The pushCompleted event carries no status. The cache clearing above means the next GetStatus
   // call reads fresh from git.
   return Ok(new { success = true, message = "Push completed successfully".Translate(), result });
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error pushing changes for repo: {Repo}", repo);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Checks out a branch
 /// </summary>
 [HttpPost("checkout")]
 public async Task<IActionResult> Checkout([FromBody] CheckoutRequest request, [FromQuery] string repo = "project")
 {
  try
  {
   // Target may be a branch name or a commit hash. It is passed to git exactly as given, with no
   // trimming.
   if (string.IsNullOrWhiteSpace(request.Target))
   {
    return BadRequest(new { error = "Branch or commit hash is required".Translate() });
   }

   var directoryPath = GetDirectoryPathForRepo(repo);
   await _gitService.CheckoutInDirectoryAsync(directoryPath, request.Target);

   // Invalidate status cache
   await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);

   // Get updated status after checkout
   var newGitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

   // File list update broadcast with updated status
   await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
   {
    GitStatusUpdatedEvent,
    repo,
    timestamp = DateTime.UtcNow,
    type = "checkoutCompleted",
    target = request.Target,
    gitStatus = newGitStatus
   });

   // hadChanges is always true here, as in the other status-changing actions, whatever the
   // checkout actually changed.
   return Ok(new { success = true, message = "Checkout completed successfully".Translate(), hadChanges = true });
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error checking out {Target} for repo: {Repo}", request.Target, repo);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Undoes all uncommitted changes
 /// </summary>
 [HttpPost("undo-all")]
 public async Task<IActionResult> UndoAll([FromQuery] string repo = "project")
 {
  try
  {
   var directoryPath = GetDirectoryPathForRepo(repo);
   await _gitService.UndoAllChangesInDirectoryAsync(directoryPath);

   // Invalidate status cache
   await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);

   // Get updated status after undo
   var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

   // Background file list update broadcast with updated status
   _ = Task.Run(async () =>
   {
    // The status was read before this task started, so the background send only forwards it. A git
    // failure never reaches this point, because it already returned 500 above; undoAllError
    // reports only a failed send.
    try
    {
     await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
     {
      GitStatusUpdatedEvent,
      repo,
      timestamp = DateTime.UtcNow,
      type = "undoAllCompleted",
      gitStatus
     });
    }
    catch (Exception ex)
    {
     _logger.LogError(ex, "Error in background file list update process");
     await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
     {
      GitStatusUpdatedEvent,
      repo,
      timestamp = DateTime.UtcNow,
      type = "undoAllError",
      error = ex.Message
     });
    }
   });

   return Ok(new { success = true, message = "Undo all changes completed successfully!".Translate(), hadChanges = true });
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error undoing all changes for repo: {Repo}", repo);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Undoes changes for a specific file
 /// </summary>
 [HttpPost("undo-file")]
 public async Task<IActionResult> UndoFile([FromBody] UndoFileRequest request, [FromQuery] string repo = "project")
 {
  try
  {
   if (string.IsNullOrWhiteSpace(request.Path))
   {
    return BadRequest(new { error = "File path is required".Translate() });
   }

   var directoryPath = GetDirectoryPathForRepo(repo);

   // Log which path is being received
   _logger.LogInformation("UndoFile endpoint called with path: '{Path}', isUntracked: {IsUntracked}, repo: {Repo}", request.Path, request.IsUntracked, repo);

   // IsUntracked is taken from the client as given; this action does not check it against the
   // current status.
   await _gitService.UndoFileChangesInDirectoryAsync(directoryPath, request.Path, request.IsUntracked);

   // Invalidate status cache
   await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);

   // Get updated status after file undo
   var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

   // Background file list update broadcast with updated status
   _ = Task.Run(async () =>
   {
    // As in UndoAll, the task sends a status computed beforehand. The fallback fileUndoError event
    // also carries the file path.
    try
    {
     await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
     {
      GitStatusUpdatedEvent,
      repo,
      timestamp = DateTime.UtcNow,
      type = "fileUndoCompleted",
      filePath = request.Path,
      gitStatus
     });
    }
    catch (Exception ex)
    {
     _logger.LogError(ex, "Error in background file list update process for {Path}", request.Path);
     await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
     {
      GitStatusUpdatedEvent,
      repo,
      timestamp = DateTime.UtcNow,
      type = "fileUndoError",
      filePath = request.Path,
      error = ex.Message
     });
    }
   });

   return Ok(new { success = true, message = "File undo completed successfully!".Translate(), hadChanges = true });
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error undoing file {Path} for repo: {Repo}", request.Path, repo);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Stashes current changes
 /// </summary>
 [HttpPost("stash")]
 public async Task<IActionResult> Stash([FromBody] StashRequest? request, [FromQuery] string repo = "project")
 {
  try
  {
   var directoryPath = GetDirectoryPathForRepo(repo);
   // The body is optional; a null body or a missing Message passes null to the service.
   var result = await _gitService.StashInDirectoryAsync(directoryPath, request?.Message);

   // Invalidate status cache
   await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);

   // Get updated status after stash
   var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

   // File list update broadcast with updated status
   await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
   {
    GitStatusUpdatedEvent,
    repo,
    timestamp = DateTime.UtcNow,
    type = "stashCompleted",
    output = result,
    gitStatus
   });

   return Ok(new { success = true, message = "Stash completed successfully".Translate(), result, hadChanges = true });
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error stashing changes for repo: {Repo}", repo);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Lists available stashes
 /// </summary>
 [HttpGet("stash-list")]
 public async Task<IActionResult> StashList([FromQuery] string repo = "project")
 {
  try
  {
   var directoryPath = GetDirectoryPathForRepo(repo);
   var stashes = await _gitService.StashListInDirectoryAsync(directoryPath);
   return Ok(new { success = true, stashes });
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error listing stashes for repo: {Repo}", repo);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Pops a stash
 /// </summary>
 [HttpPost("stash-pop")]
 public async Task<IActionResult> StashPop([FromQuery] int? index, [FromQuery] string repo = "project")
 {
  try
  {
   var directoryPath = GetDirectoryPathForRepo(repo);
   string result;
   // A supplied index selects that stash entry; without one, the service's parameterless overload
   // is used.
   if (index.HasValue)
   {
    result = await _gitService.StashPopInDirectoryAsync(directoryPath, index.Value);
   }
   else
   {
    result = await _gitService.StashPopInDirectoryAsync(directoryPath);
   }

   // Invalidate status cache
   await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);

   // Get updated status after stash pop
   var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

   // File list update broadcast with updated status
   await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
   {
    GitStatusUpdatedEvent,
    repo,
    timestamp = DateTime.UtcNow,
    type = "stashPopCompleted",
    output = result,
    gitStatus
   });

   return Ok(new { success = true, message = "Stash pop completed successfully".Translate(), result, hadChanges = true });
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error popping stash for repo: {Repo}", repo);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Creates a new branch
 /// </summary>
 [HttpPost("create-branch")]
 public async Task<IActionResult> CreateBranch([FromBody] BranchNameRequest request, [FromQuery] string repo = "project")
 {
  try
  {
   if (string.IsNullOrWhiteSpace(request.Name))
   {
    return BadRequest(new { error = "Branch name is required".Translate() });
   }

   var directoryPath = GetDirectoryPathForRepo(repo);
   // The name is trimmed before it reaches git, so leading or trailing whitespace in the request
   // does not become part of the branch name.
   var result = await _gitService.CreateBranchInDirectoryAsync(directoryPath, request.Name.Trim());

   // Invalidate status cache
   await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);

   // Get updated status after branch creation
   var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

   // File list update broadcast with updated status
   await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
   {
    GitStatusUpdatedEvent,
    repo,
    timestamp = DateTime.UtcNow,
    type = "branchCreated",
    branchName = request.Name,
    output = result,
    gitStatus
   });

   return Ok(new { success = true, message = "Branch '{name}' created successfully".Translate(null, new Dictionary<string, string> { { "name", request.Name } }), result, hadChanges = true });
  }
  catch (Exception ex)
  {
   // The null-conditional keeps the log call from throwing again when the exception came from a
   // null request body.
   _logger.LogError(ex, "Error creating branch {Name} for repo: {Repo}", request?.Name, repo);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Switches to a different branch
 /// </summary>
 [HttpPost("switch-branch")]
 public async Task<IActionResult> SwitchBranch([FromBody] BranchNameRequest request, [FromQuery] string repo = "project")
 {
  try
  {
   if (string.IsNullOrWhiteSpace(request.Name))
   {
    return BadRequest(new { error = "Branch name is required".Translate() });
   }

   var directoryPath = GetDirectoryPathForRepo(repo);
   // Switching uses the same checkout call as the Checkout action, but with the trimmed name, and
   // sends branchSwitched instead of checkoutCompleted.
   var result = await _gitService.CheckoutInDirectoryAsync(directoryPath, request.Name.Trim());

   // Invalidate status cache
   await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);

   // Get updated status after branch switch
   var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

   // File list update broadcast with updated status
   await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
   {
    GitStatusUpdatedEvent,
    repo,
    timestamp = DateTime.UtcNow,
    type = "branchSwitched",
    branchName = request.Name,
    output = result,
    gitStatus
   });

   return Ok(new { success = true, message = "Switched to branch '{name}'".Translate(null, new Dictionary<string, string> { { "name", request.Name } }), result, hadChanges = true });
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error switching to branch {Name} for repo: {Repo}", request?.Name, repo);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Deletes a branch
 /// </summary>
 [HttpPost("delete-branch")]
 public async Task<IActionResult> DeleteBranch([FromBody] BranchNameRequest request, [FromQuery] string repo = "project")
 {
  try
  {
   if (string.IsNullOrWhiteSpace(request.Name))
   {
    return BadRequest(new { error = "Branch name is required".Translate() });
   }

   var directoryPath = GetDirectoryPathForRepo(repo);
   // Force comes straight from the body and is false when the field is omitted.
   var result = await _gitService.DeleteBranchInDirectoryAsync(directoryPath, request.Name.Trim(), request.Force);

   // Invalidate status cache
   await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);

   // Get updated status after branch deletion
   var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

   // File list update broadcast with updated status
   await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
   {
    GitStatusUpdatedEvent,
    repo,
    timestamp = DateTime.UtcNow,
    type = "branchDeleted",
    branchName = request.Name,
    output = result,
    gitStatus
   });

   return Ok(new { success = true, message = "Branch '{name}' deleted successfully".Translate(null, new Dictionary<string, string> { { "name", request.Name } }), result, hadChanges = true });
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error deleting branch {Name} for repo: {Repo}", request?.Name, repo);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Merges a branch into current branch
 /// </summary>
 [HttpPost("merge-branch")]
 public async Task<IActionResult> MergeBranch([FromBody] BranchNameRequest request, [FromQuery] string repo = "project")
 {
  try
  {
   if (string.IsNullOrWhiteSpace(request.Name))
   {
    return BadRequest(new { error = "Branch name is required".Translate() });
   }

   var directoryPath = GetDirectoryPathForRepo(repo);
   // Merges the named branch into the branch currently checked out in the directory. Whatever the
   // service returns without throwing is reported as success, with its text in result.
   var result = await _gitService.MergeInDirectoryAsync(directoryPath, request.Name.Trim());

   // Invalidate status cache
   await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);

   // Get updated status after branch merge
   var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

   // File list update broadcast with updated status
   await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
   {
    GitStatusUpdatedEvent,
    repo,
    timestamp = DateTime.UtcNow,
    type = "branchMerged",
    branchName = request.Name,
    output = result,
    gitStatus
   });

   return Ok(new { success = true, message = "Merged branch '{name}' successfully".Translate(null, new Dictionary<string, string> { { "name", request.Name } }), result, hadChanges = true });
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error merging branch {Name} for repo: {Repo}", request?.Name, repo);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Performs the stash-pull-rebase workflow: stash changes, pull with rebase, optional pop stash
 /// </summary>
 [HttpPost("stash-pull-rebase")]
 public async Task<IActionResult> StashPullRebase([FromBody] StashPullRebaseRequest request, [FromQuery] string repo = "project")
 {
  try
  {
   var directoryPath = GetDirectoryPathForRepo(repo);
   var outputs = new List<string>();

   // Step 1: Stash current changes
   try
   {
    // A null body or a blank message falls back to a fixed stash message. With a null body,
    // PopStash also reads as false, so nothing is popped.
    var stashMessage = !string.IsNullOrWhiteSpace(request?.Message) ? request.Message : "auto-stash before pull-rebase";
    var stashOutput = await _gitService.StashInDirectoryAsync(directoryPath, stashMessage);
    outputs.Add("Stash:\n{output}".Translate(null, new Dictionary<string, string> { { "output", stashOutput } }));
   }
   catch (Exception ex)
   {
    // Any stash exception, whether there was nothing to stash or a real failure, is logged as a
    // warning and reported as no changes, and the pull still runs.
    _logger.LogWarning(ex, "Nothing to stash or stash failed, proceeding with pull-rebase");
    outputs.Add("Stash: No changes to stash".Translate());
   }

   // Step 2: Pull with rebase (no automatic stash pop)
   var pullOutput = await _gitService.PullWithRebaseInDirectoryAsync(directoryPath, "origin", null, false);
   // A pull failure is not caught here: it goes to the outer catch and returns 500, and any stash
   // made in step 1 stays on the stash list.
   outputs.Add("Pull (rebase):\n{output}".Translate(null, new Dictionary<string, string> { { "output", pullOutput } }));

   // Step 3: Pop stash if requested
   if (request?.PopStash == true)
   {
    try
    {
     // Pops using the service's parameterless overload, not a chosen index. A pop failure is
     // logged and reported in the output, but the workflow still returns success.
     var popOutput = await _gitService.StashPopInDirectoryAsync(directoryPath);
     outputs.Add("Stash pop:\n{output}".Translate(null, new Dictionary<string, string> { { "output", popOutput } }));
    }
    catch (Exception ex)
    {
     _logger.LogWarning(ex, "Stash pop failed after pull-rebase");
     outputs.Add("Stash pop: Failed - {error}".Translate(null, new Dictionary<string, string> { { "error", ex.Message } }));
    }
   }

   var combinedOutput = string.Join("\n\n", outputs);

   // Invalidate status cache
   await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);

   // Get updated status after the workflow
   var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

   // File list update broadcast with updated status
   await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
   {
    GitStatusUpdatedEvent,
    repo,
    timestamp = DateTime.UtcNow,
    type = "stashPullRebaseCompleted",
    output = combinedOutput,
    gitStatus
   });

   return Ok(new { success = true, message = "Stash-Pull-Rebase completed successfully".Translate(), output = combinedOutput, hadChanges = true });
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error in stash-pull-rebase workflow for repo: {Repo}", repo);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Performs a git reset operation (for chat revert)
 /// </summary>
 [HttpPost("reset")]
 public async Task<IActionResult> Reset([FromBody] ResetRequest request)
 {
  try
  {
   // Reset takes no repo parameter. It calls the directory-less ResetAsync and clears the whole
   // cache through InvalidateCache rather than one directory's entry.
   if (string.IsNullOrWhiteSpace(request.CommitHash))
   {
    return BadRequest(new { error = "Commit hash is required".Translate() });
   }

   // Hard is forwarded as sent and is false when omitted.
   await _gitService.ResetAsync(request.CommitHash, request.Hard);
   _gitService.InvalidateCache();

   // File list update broadcast
   await _hubContext.Clients.All.SendAsync("GitStatusUpdated", new
   {
    GitStatusUpdatedEvent,
    timestamp = DateTime.UtcNow,
    type = "resetCompleted",
    output = request.CommitHash,
    hard = request.Hard
   });

   // The broadcast payload has no repo field, and it puts the commit hash in output.
   return Ok(new { success = true, message = "Reset completed successfully".Translate() });
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error resetting to {CommitHash}", request.CommitHash);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Gets file diff
 /// </summary>
 [HttpGet("diff")]
 public async Task<IActionResult> GetFileDiff([FromQuery] string path, [FromQuery] bool isUntracked = false, [FromQuery] string repo = "project")
 {
  try
  {
   // path is a required query value checked here for blanks. isUntracked defaults to false and is
   // forwarded unchanged.
   if (string.IsNullOrWhiteSpace(path))
   {
    return BadRequest(new { error = "File path is required".Translate() });
   }

   var directoryPath = GetDirectoryPathForRepo(repo);
   var diff = await _gitService.GetFileDiffInDirectoryAsync(directoryPath, path, isUntracked);
   return Ok(new { diff, path });
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error getting diff for file {Path} in repo: {Repo}", path, repo);
   return StatusCode(500, new { error = ex.Message });
  }
 }

 /// <summary>
 /// Gets file diff for a committed commit
 /// </summary>
 [HttpGet("commit-diff")]
 public async Task<IActionResult> GetCommitFileDiff([FromQuery] string hash, [FromQuery] string path, [FromQuery] string repo = "project")
 {
  try
  {
   // hash and path must both be non-blank; if either is missing, the action returns 400 before any
   // git call.
   if (string.IsNullOrWhiteSpace(hash) || string.IsNullOrWhiteSpace(path))
   {
    return BadRequest(new { error = "Hash and path are required".Translate() });
   }

   var directoryPath = GetDirectoryPathForRepo(repo);
   // This service method takes hash and path first and the directory last, unlike the InDirectory
   // methods.
   var diff = await _gitService.GetCommitFileDiffAsync(hash, path, directoryPath);
   return Ok(new { diff, path });
  }
  catch (Exception ex)
  {
   _logger.LogError(ex, "Error getting commit diff for file {Path} in commit {Hash}", path, hash);
   return StatusCode(500, new { error = ex.Message });
  }
 }
}
}
