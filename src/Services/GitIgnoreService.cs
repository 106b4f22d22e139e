/*
 * Creates or updates small .gitignore files inside the workspace path provided by
 * WorkspaceService. One method writes a default ignore list into the brand's config directory, but
 * only when no file is there yet. The other makes sure the .claude folder ignores its worktrees
 * directory, appending to an existing file instead of replacing it. Both methods log any failure
 * and swallow it instead of throwing.
 */
using Code.Services;
using Microsoft.Extensions.Logging;

namespace Code.Services;

public class GitIgnoreService
{
    private readonly ILogger<GitIgnoreService> _logger;
    private readonly WorkspaceService _workspaceService;

    public GitIgnoreService(ILogger<GitIgnoreService> logger, WorkspaceService workspaceService)
    {
        _logger = logger;
        _workspaceService = workspaceService;
    }

    public void EnsureGitIgnoreExists()
    {
        try
        {
            var workspacePath = _workspaceService.GetWorkspacePath();
            var configDirectory = BrandService.GetConfigDirectory(workspacePath);
            var gitignorePath = Path.Combine(configDirectory, ".gitignore");

            // CreateDirectory does nothing when the folder already exists, so the File.Exists
            // check below is the only thing that prevents overwriting.
            Directory.CreateDirectory(configDirectory);

            // An existing file is left as it is, even if its contents differ from the default
            // list.
            if (File.Exists(gitignorePath))
            {
                _logger.LogDebug("{Folder}/.gitignore already exists", BrandService.Current.CurrentBrand.FolderName);
                return;
            }

            // Lines are separated with CRLF, and the last entry has no trailing newline.
            var gitignoreContent = "build/*\r\ndeploy/*\r\ntemp/*\r\n**/bin/*\r\nproject.db\r\nproject.db-wal\r\nproject.db-shm";

            File.WriteAllText(gitignorePath, gitignoreContent);
            _logger.LogInformation("Created {Folder}/.gitignore file", BrandService.Current.CurrentBrand.FolderName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create {Folder}/.gitignore file", BrandService.Current.CurrentBrand.FolderName);
        }
    }

    public void EnsureClaudeWorktreesIgnored()
    {
        try
        {
            var workspacePath = _workspaceService.GetWorkspacePath();
            var claudeDir = Path.Combine(workspacePath, ".claude");
            var gitignorePath = Path.Combine(claudeDir, ".gitignore");

            if (!Directory.Exists(claudeDir))
            {
                Directory.CreateDirectory(claudeDir);
            }

            if (File.Exists(gitignorePath))
            {
                var existing = File.ReadAllText(gitignorePath);
                // Any occurrence of the substring counts, including one inside a comment or a
                // longer pattern, so repeated calls add the entry at most once.
                if (existing.Contains("worktrees"))
                {
                    _logger.LogDebug(".claude/.gitignore already contains worktrees entry");
                    return;
                }

                // TrimEnd removes trailing whitespace, including blank lines, so exactly one
                // newline comes before the new entry and it starts on its own line.
                File.WriteAllText(gitignorePath, existing.TrimEnd() + "\nworktrees/*\n");
                _logger.LogInformation("Added worktrees entry to .claude/.gitignore");
            }
            else
            {
                File.WriteAllText(gitignorePath, "worktrees/*\n");
                _logger.LogInformation("Created .claude/.gitignore with worktrees entry");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create .claude/.gitignore file");
        }
    }
}
