/*
 * Decides whether a repository-relative file path is ignored by combining the .gitignore files
 * found throughout the repository. Construction scans the tree once and compiles each .gitignore
 * into an accept regex and a deny regex, stored under that directory's slash-separated relative
 * path, with "" for the root. ShouldIgnoreFile walks from the root down to the file's parent
 * directory and applies each directory's rules to the path relative to that directory, so the
 * deepest matching rule decides. The whole rule table is rebuilt during a query once more than 30
 * seconds have passed since the last scan.
 */
using System.Text.RegularExpressions;
using GitignoreParserNet;
using Microsoft.Extensions.Logging;

namespace Code.Services;

public class GitIgnoreParser
{
    private readonly ILogger<GitIgnoreParser> _logger;
    /// <summary>
    /// Keys use forward slashes with no leading or trailing slash and are compared
    /// case-sensitively, so they must match the prefixes built in GetApplicableDirectories exactly.
    /// </summary>
    private readonly Dictionary<string, (Regex acceptRegex, Regex denyRegex)> _directoryRules = new();
    /// <summary>
    /// Set on every full load and compared with the current local time to decide when to rebuild.
    /// </summary>
    private DateTime _lastScanTime;
    private readonly string _repositoryPath;

    public GitIgnoreParser(string repositoryPath, ILogger<GitIgnoreParser> logger)
    {
        _logger = logger;
        _repositoryPath = repositoryPath;
        _lastScanTime = DateTime.Now;
        LoadAllGitIgnoreFiles();
    }

    public bool ShouldIgnoreFile(string filePath)
    {
        try
        {
            // Auto-reload if files were updated
            if (ShouldReloadGitIgnoreFiles())
            {
                LoadAllGitIgnoreFiles();
            }

            if (_directoryRules.Count == 0)
            {
                return false;
            }

            // Normalize file path relative to repository
            var normalizedFilePath = filePath.Replace('\\', '/').TrimStart('/');
            var fileSegments = normalizedFilePath.Split('/', StringSplitOptions.RemoveEmptyEntries);

            // Get all applicable directories from root to file location
            var applicableDirectories = GetApplicableDirectories(fileSegments);

            var shouldIgnore = false;

            // Process rules from each directory
            foreach (var dirPath in applicableDirectories)
            {
                if (_directoryRules.TryGetValue(dirPath, out var rules))
                {
                    // A .gitignore's patterns are relative to its own directory
                    var pathInDir = dirPath == "" ? normalizedFilePath : normalizedFilePath[(dirPath.Length + 1)..];

                    // Check deny rules first (they take precedence within each .gitignore file)
                    if (rules.denyRegex.IsMatch(pathInDir))
                    {
                        shouldIgnore = true;
                        _logger.LogDebug("File {FilePath} matched deny pattern from directory {DirPath}", filePath, dirPath);
                    }
                    // Then check accept rules
                    else if (rules.acceptRegex.IsMatch(pathInDir))
                    {
                        shouldIgnore = false;
                        _logger.LogDebug("File {FilePath} matched accept pattern from directory {DirPath}", filePath, dirPath);
                    }
                }
            }

            return shouldIgnore;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error checking .gitignore for file {FilePath}, defaulting to not ignore", filePath);
            return false; // If error, don't ignore the file
        }
    }

    private List<string> GetApplicableDirectories(string[] pathSegments)
    {
        // The root comes first so its rules apply before any nested directory's rules. For the
        // segments src, app and x.log this returns "", "src" and "src/app", and a single-segment
        // path yields only "".
        var directories = new List<string> { "" }; // Start with root
        var currentPath = "";

        for (var i = 0; i < pathSegments.Length - 1; i++) // -1 to exclude filename
        {
            currentPath = currentPath == "" ? pathSegments[i] : currentPath + "/" + pathSegments[i];
            directories.Add(currentPath);
        }

        return directories;
    }

    private bool ShouldReloadGitIgnoreFiles()
    {
        // Reload if more than 30 seconds have passed since last scan
        return DateTime.Now - _lastScanTime > TimeSpan.FromSeconds(30);
    }

    private void LoadAllGitIgnoreFiles()
    {
        // Because the table is cleared first, a .gitignore that has been deleted from disk loses
        // its rules at the next reload.
        _directoryRules.Clear();
        _lastScanTime = DateTime.Now;

        try
        {
            // Load root .gitignore
            LoadGitIgnoreFile("");

            // Recursively find and load all .gitignore files
            LoadGitIgnoreFilesRecursive("", new HashSet<string>());

            _logger.LogInformation("Loaded .gitignore files from {Count} directories using GitignoreParserNet",
                _directoryRules.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load .gitignore files");
        }
    }

    private void LoadGitIgnoreFilesRecursive(string relativePath, HashSet<string> visited)
    {
        // Returns early for a relative path that has already been scanned during this load.
        if (!visited.Add(relativePath))
            return; // Avoid infinite recursion

        try
        {
            var fullPath =
                string.IsNullOrEmpty(relativePath) ? _repositoryPath : Path.Combine(_repositoryPath, relativePath.Replace('/', Path.DirectorySeparatorChar));

            if (!Directory.Exists(fullPath)) return;

            // Skip certain directories
            var dirName = Path.GetFileName(fullPath);
            // The name test applies to the directory being visited, so these folders and
            // everything below them contribute no rules.
            if (dirName.Equals(".git", StringComparison.OrdinalIgnoreCase) ||
                dirName.Equals("node_modules", StringComparison.OrdinalIgnoreCase) ||
                dirName.Equals("bin", StringComparison.OrdinalIgnoreCase) ||
                dirName.Equals("obj", StringComparison.OrdinalIgnoreCase))
                return;

            // Check for .gitignore in current directory
            var gitignorePath = Path.Combine(fullPath, ".gitignore");
            if (File.Exists(gitignorePath))
            {
                LoadGitIgnoreFile(relativePath);
            }

            // Recurse into subdirectories
            foreach (var subDir in Directory.GetDirectories(fullPath))
            {
                var subRelativePath =
                    string.IsNullOrEmpty(relativePath) ? Path.GetFileName(subDir) : relativePath + "/" + Path.GetFileName(subDir);
                LoadGitIgnoreFilesRecursive(subRelativePath, visited);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to scan directory {Path} for .gitignore files", relativePath);
        }
    }

    private void LoadGitIgnoreFile(string relativeDirPath)
    {
        try
        {
            var gitignorePath =
                string.IsNullOrEmpty(relativeDirPath)
                    ? Path.Combine(_repositoryPath, ".gitignore")
                    : Path.Combine(_repositoryPath, relativeDirPath.Replace('/', Path.DirectorySeparatorChar), ".gitignore");

            if (!File.Exists(gitignorePath)) return;

            // Parse .gitignore rules using the library - parse both accept and deny rules separately
            var (accept, deny) = GitignoreParser.Parse(gitignorePath, true);

            // When the library gives no regex for one side, "^$" is used instead, which matches
            // only an empty string and so in practice never matches a file path.
            var acceptRegex = accept.Item1 ?? new Regex("^$"); // No match
            var denyRegex = deny.Item1 ?? new Regex("^$"); // No match

            // Store rules for this directory
            _directoryRules[relativeDirPath] = (acceptRegex, denyRegex);

            _logger.LogDebug("Loaded .gitignore rules from {Path} (relative dir: {Dir})",
                gitignorePath, relativeDirPath == "" ? "root" : relativeDirPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load .gitignore file from directory {Dir}", relativeDirPath);
        }
    }
}
