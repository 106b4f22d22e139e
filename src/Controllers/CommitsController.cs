/*
 * Exposes read-only commit data for two repositories, "project" and "skills", and lets a commit be
 * assigned to a chat or unassigned from one. Each action that takes a repo name checks it against
 * those two values before calling CommitService, which does all data access. Errors are logged and
 * returned as a 500 carrying the exception message, except assignment, which turns
 * InvalidOperationException into a 404. Literal route segments such as hashes and chat take
 * precedence over parameters, so those requests never reach GetCommitByHash.
 */
using Code.Services;
using Code.DTOs;
using Code.Helpers;
using Microsoft.AspNetCore.Mvc;

namespace Code.Controllers;

/// <summary>
/// The [controller] token resolves to api/commits.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class CommitsController : ControllerBase
{
    private readonly CommitService _commitService;
    private readonly ILogger<CommitsController> _logger;

    public CommitsController(CommitService commitService, ILogger<CommitsController> logger)
    {
        _commitService = commitService;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> GetOverview()
    {
        try
        {
            var overview = await _commitService.GetOverviewAsync();
            return Ok(new { repos = overview });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting commits overview");
            return StatusCode(500, new { error = ex.Message });
        }
    }

    [HttpGet("{repo}/hashes")]
    public async Task<IActionResult> GetCommitHashes(string repo, [FromQuery] int limit = 50)
    {
        try
        {
            // The match is exact and case-sensitive, so "Project" is rejected with 400.
            if (repo is not ("project" or "skills"))
            {
                return BadRequest(new { error = "Invalid repo. Must be 'project' or 'skills'.".Translate() });
            }

            // limit is passed through unchanged, defaulting to 50 when omitted.
            var hashes = await _commitService.GetRecentCommitHashesAsync(repo, limit);
            return Ok(new { repo, hashes });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting commit hashes for repo {Repo}", repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    [HttpGet("{repo}")]
    public async Task<IActionResult> GetCommitsByRepo(
        string repo,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 100,
        [FromQuery] string? branch = null,
        [FromQuery] string? search = null)
    {
        try
        {
            if (repo is not ("project" or "skills"))
            {
                return BadRequest(new { error = "Invalid repo. Must be 'project' or 'skills'.".Translate() });
            }

            var (commits, total, unlinkedCount) = await _commitService.GetCommitsByRepoAsync(repo, page, pageSize, branch, search);
            // totalPages is ceiling division: total 250 with pageSize 100 gives (250+99)/100 = 3,
            // and total 0 gives 0. A pageSize of 0 throws DivideByZeroException here, which the
            // catch turns into a 500.
            return Ok(new { repo, commits, total, totalPages = (total + pageSize - 1) / pageSize, unlinkedCount });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting commits for repo {Repo}", repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    [HttpGet("chat/{chatId}")]
    public async Task<IActionResult> GetCommitsByChatId(int chatId, [FromQuery] string? repo = null)
    {
        try
        {
            // repo is optional and not validated here, so null or any string reaches the service
            // as given.
            var commits = await _commitService.GetCommitsByChatIdAsync(chatId, repo);
            return Ok(new { chatId, repo, commits });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting commits for chat {ChatId}", chatId);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    [HttpGet("{repo}/{hash}")]
    public async Task<IActionResult> GetCommitByHash(string repo, string hash)
    {
        try
        {
            if (repo is not ("project" or "skills"))
            {
                return BadRequest(new { error = "Invalid repo. Must be 'project' or 'skills'.".Translate() });
            }

            var commit = await _commitService.GetCommitByHashAsync(repo, hash);
            if (commit is null)
            {
                // hash and repo are passed as named values for the {hash} and {repo} placeholders
                // in the translated text.
                return NotFound(new { error = "Commit {hash} not found in {repo}".Translate(null, new Dictionary<string, string> { ["hash"] = hash, ["repo"] = repo }) });
            }

            return Ok(commit);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting commit {Hash} in repo {Repo}", hash, repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// A null ChatId unassigns the commit; the response text is chosen by ChatId.HasValue.
    /// </summary>
    [HttpPost("{id}/assign")]
    public async Task<IActionResult> AssignCommit(int id, [FromBody] AssignCommitRequest request)
    {
        try
        {
            await _commitService.AssignCommitAsync(id, request.ChatId);
            return Ok(new { message = request.ChatId.HasValue ? "Commit assigned".Translate() : "Commit unassigned".Translate() });
        }
        catch (InvalidOperationException ex)
        {
            // Handled before the general catch, so an InvalidOperationException from the service
            // becomes a 404 without being logged.
            return NotFound(new { error = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error assigning commit {CommitId}", id);
            return StatusCode(500, new { error = ex.Message });
        }
    }
}
