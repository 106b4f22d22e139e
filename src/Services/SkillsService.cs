/*
 * Manages a folder of skills under the project's .claude/skills directory, where each skill is a
 * subfolder whose SKILL.md begins with YAML frontmatter between "---" lines. The CRUD, export and
 * import methods read and write these folders directly on disk. Export reuses GetSkillAsync, and
 * import goes through CreateSkillAsync, so both share its name and path checks. When a skills Git
 * URL is configured, InitializeGitRepositoryAsync must run first to turn the folder into its own
 * repository tied to "origin". The Git methods then act on that repository through the shared
 * GitService, and each one throws InvalidOperationException when Git is not configured.
 */
using System.Text.RegularExpressions;
using Code.Models;
using Microsoft.Extensions.Logging;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Code.Services;

public class SkillsService
{
    /// <summary>
    /// Absolute root for all skill folders. It is built from the project root, and every skill name
    /// and file path is combined onto it.
    /// </summary>
    private readonly string _skillsPath;
    private readonly string _projectRoot;
    private readonly ILogger<SkillsService> _logger;
    /// <summary>
    /// Built once in the constructor. Unknown keys are ignored, so a frontmatter block with extra
    /// fields still parses.
    /// </summary>
    private readonly IDeserializer _yamlDeserializer;
    /// <summary>
    /// The remote URL, which may carry an embedded login and password. It is therefore written to
    /// logs only after passing through MaskCredentialsInUrl.
    /// </summary>
    private readonly string _skillsGitUrl;
    private readonly GitService _gitService;
    /// <summary>
    /// Fixed at construction: true exactly when the resolved URL is non-empty. Every Git entry
    /// point checks this flag before touching the repository.
    /// </summary>
    private readonly bool _isGitEnabled;

    public SkillsService(
        ProjectSettingsService projectSettingsService,
        ILogger<SkillsService> logger,
        GitService gitService,
        BrandService brandService)
    {
        _logger = logger;
        _projectRoot = projectSettingsService.GetProjectRoot();
        // The skills folder sits inside the project tree. That is why InitializeGitRepositoryAsync
        // must keep the project's own repository from tracking it.
        _skillsPath = Path.Combine(_projectRoot, ".claude", "skills");

        // Get skills git URL from environment variable and embed credentials if provided
        var skillsGitUrl = brandService.GetEnvVar("SKILLS_GIT_URL") ?? string.Empty;
        var skillsGitLogin = brandService.GetEnvVar("SKILLS_GIT_LOGIN");
        var skillsGitPassword = brandService.GetEnvVar("SKILLS_GIT_PASSWORD");

        // Credentials are embedded only when the URL, login and password are all present; with any
        // one missing, the URL is kept as given.
        if (!string.IsNullOrEmpty(skillsGitLogin) && !string.IsNullOrEmpty(skillsGitPassword) && !string.IsNullOrEmpty(skillsGitUrl))
        {
            skillsGitUrl = GitService.EmbedCredentialsInGitUrl(skillsGitUrl, skillsGitLogin, skillsGitPassword);
        }

        _skillsGitUrl = skillsGitUrl;
        _gitService = gitService;
        _isGitEnabled = !string.IsNullOrEmpty(_skillsGitUrl);

        // Log git URL with masked credentials for debugging
        var maskedUrl = MaskCredentialsInUrl(_skillsGitUrl);
        _logger.LogInformation(
            "SkillsService constructed: ProjectRoot={ProjectRoot}, SkillsPath={SkillsPath}, IsGitEnabled={IsGitEnabled}, SkillsGitUrl={SkillsGitUrl}",
            _projectRoot, _skillsPath, _isGitEnabled, maskedUrl);

        // Frontmatter is deserialized into a plain dictionary, not a typed object.
        // ParseSkillMetadata then looks up keys such as "allowed-tools" exactly as they are
        // written.
        _yamlDeserializer = new DeserializerBuilder()
            .WithNamingConvention(UnderscoredNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        // Creating the folder at construction lets the listing methods and Git initialization
        // assume it exists.
        EnsureSkillsDirectoryExists();
    }

    private void EnsureSkillsDirectoryExists()
    {
        // CreateDirectory also creates missing parents, so a project with no .claude folder gets
        // both levels.
        if (!Directory.Exists(_skillsPath))
        {
            Directory.CreateDirectory(_skillsPath);
            _logger.LogInformation("Created skills directory: {Path}", _skillsPath);
        }
    }

    /// <summary>
    /// Ensures .claude/skills is listed in the project's .gitignore.
    /// </summary>
    private void EnsureSkillsGitIgnored()
    {
        // Any I/O failure here is logged as a warning and swallowed, so Git initialization
        // continues without the ignore entry.
        try
        {
            string gitignorePath = Path.Combine(_projectRoot, ".gitignore");
            const string skillsPattern = ".claude/skills";

            if (File.Exists(gitignorePath))
            {
                var content = File.ReadAllText(gitignorePath);
                // This is a plain substring test. Any existing text containing ".claude/skills",
                // even inside a longer pattern or a comment line, counts as already ignored.
                if (content.Contains(skillsPattern))
                {
                    return;
                }
            }

            // The leading newline keeps the entry from joining a last line that lacks a trailing
            // newline. AppendAllText creates .gitignore when it does not exist.
            File.AppendAllText(gitignorePath, $"\n{skillsPattern}\n");
            _logger.LogInformation("Added {Entry} to {Path}", skillsPattern, gitignorePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to ensure .claude/skills is in .gitignore");
        }
    }

    /// <summary>
    /// Removes the orphaned gitlink for .claude/skills from the project's Git index.
    /// </summary>
    private async Task RemoveSkillsGitLinkFromProjectIndex()
    {
        try
        {
            // "ls-files --stage" prints the mode first. Mode 160000 marks a gitlink, the entry the
            // project repository records for a nested repository.
            var stageOutput = await _gitService.ExecuteGitCommandInDirectoryAsync(
                _projectRoot,
                "ls-files", "--stage", ".claude/skills");

            // Only a gitlink entry is removed. Empty output, or ordinary tracked files under the
            // path, leave the project index untouched.
            if (string.IsNullOrWhiteSpace(stageOutput) || !stageOutput.StartsWith("160000"))
            {
                return;
            }

            _logger.LogInformation("Removing orphaned gitlink for .claude/skills from project index");
            // "--cached" removes the entry from the project's index only; the skills folder and
            // its own .git stay on disk.
            await _gitService.ExecuteGitCommandInDirectoryAsync(
                _projectRoot,
                "rm", "--cached", ".claude/skills");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to remove skills gitlink from project index");
        }
    }

    /// <summary>
    /// Initialize Git repository in skills directory if SKILLS_GIT_URL is set.
    /// </summary>
    public async Task InitializeGitRepositoryAsync()
    {
        // Without a configured URL this returns silently instead of throwing, unlike the other Git
        // methods, so callers may run it unconditionally.
        if (!_isGitEnabled)
        {
            // Don't initialize git if SKILLS_GIT_URL is not set
            return;
        }

        // Both project-side steps run before the nested repository is created or checked, and
        // neither throws.
        EnsureSkillsGitIgnored();
        await RemoveSkillsGitLinkFromProjectIndex();

        try
        {
            var gitDir = Path.Combine(_skillsPath, ".git");
            // The presence of .git is the only test for an existing repository. A folder that
            // already has one skips init and only has its remote reconciled.
            var isInitialized = Directory.Exists(gitDir);
            _logger.LogInformation("InitializeGitRepositoryAsync: GitDir exists={Exists}", isInitialized);

            if (!isInitialized)
            {
                _logger.LogInformation(
                    "SKILLS_GIT_URL is set, initializing git repository in {Path}", _skillsPath);

                // Create directory if it doesn't exist
                if (!Directory.Exists(_skillsPath))
                {
                    Directory.CreateDirectory(_skillsPath);
                }

                // "init" must come before "remote add", because the remote is registered in the
                // new repository's config.
                await ExecuteGitCommandInSkillsDir("init");
                await ExecuteGitCommandInSkillsDir("remote", "add", "origin", _skillsGitUrl);

                // Try to fetch and checkout main, or create initial branch
                try
                {
                    // Any failure in fetch, checkout or the following pull, such as a remote with
                    // no main branch yet, falls through to creating a local main branch.
                    await ExecuteGitCommandInSkillsDir("fetch", "origin", "main");
                    await ExecuteGitCommandInSkillsDir("checkout", "main");
                    await PullFromRemoteAsync();
                }
                catch
                {
                    // If fetch/checkout fails, initialize with empty commit
                    _logger.LogInformation("Remote appears empty, creating initial branch");
                    // If this fallback fails too, the outer catch logs the error and the method
                    // still returns normally.
                    await ExecuteGitCommandInSkillsDir("checkout", "-b", "main");
                }

                _logger.LogInformation("Git repository initialized successfully");
            }
            else
            {
                // Repository exists, ensure remote is configured
                var currentRemote = await ExecuteGitCommandInSkillsDir("remote", "get-url", "origin");

                // Changing the URL or credentials in the environment changes _skillsGitUrl, and
                // the stored remote is then rewritten to match. Both sides are masked in the log.
                if (currentRemote.Trim() != _skillsGitUrl)
                {
                    _logger.LogInformation(
                        "Updating skills remote from {OldUrl} to {NewUrl}", 
                        MaskCredentialsInUrl(currentRemote.Trim()), 
                        MaskCredentialsInUrl(_skillsGitUrl));
                    await ExecuteGitCommandInSkillsDir("remote", "set-url", "origin", _skillsGitUrl);
                }
                else
                {
                    _logger.LogInformation("Git repository already exists in {Path}", _skillsPath);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize git repository for skills");
            // Don't throw - allow service to continue without git
        }
    }

    /// <summary>
    /// Pull latest changes from skills remote repository.
    /// </summary>
    public async Task PullFromRemoteAsync()
    {
        if (!_isGitEnabled)
        {
            // Throws before any Git work, so callers must check IsGitEnabled or handle the
            // exception.
            throw new InvalidOperationException(BrandService.Current.CurrentBrand.EnvPrefix + "_CODE_SKILLS_GIT_URL is not configured");
        }

        try
        {
            _logger.LogInformation("Pulling skills from remote...");
            // "--rebase --autostash" replays local commits on top of origin/main and stashes
            // uncommitted edits around the rebase, so a pull does not require a clean tree.
            await ExecuteGitCommandInSkillsDir("pull", "--rebase", "--autostash", "origin", "main");
            _logger.LogInformation("Successfully pulled skills from remote");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to pull from remote");
            throw;
        }
    }

    /// <summary>
    /// Push local changes to skills remote repository.
    /// </summary>
    public async Task PushToRemoteAsync(string commitMessage)
    {
        if (!_isGitEnabled)
        {
            throw new InvalidOperationException(BrandService.Current.CurrentBrand.EnvPrefix + "_CODE_SKILLS_GIT_URL is not configured");
        }

        try
        {
            _logger.LogInformation("Pushing skills to remote...");

            // Check if there are changes to commit
            await ExecuteGitCommandInSkillsDir("add", "-A");
            // "add -A" stages edits, new files and deletions. Porcelain status then lists one line
            // per change, so empty output means nothing differs from HEAD.
            var status = await ExecuteGitCommandInSkillsDir("status", "--porcelain");

            // With nothing to commit, the method returns before both commit and push. Commits made
            // earlier but not yet pushed are therefore not pushed by this call.
            if (string.IsNullOrWhiteSpace(status))
            {
                _logger.LogInformation("No changes to commit and push");
                return;
            }

            // Commit and push
            await ExecuteGitCommandInSkillsDir("commit", "-m", commitMessage);
            await ExecuteGitCommandInSkillsDir("push", "origin", "main");

            _logger.LogInformation("Successfully pushed skills to remote");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to push to remote");
            throw;
        }
    }

    /// <summary>
    /// Check if Git is enabled (SKILLS_GIT_URL is set).
    /// </summary>
    public bool IsGitEnabled => _isGitEnabled;

    /// <summary>
    /// Get the skills directory path.
    /// </summary>
    public string GetSkillsPath() => _skillsPath;

    // ==================== Git Operations ====================

    /// <summary>
    /// Get current Git status for skills repository.
    /// </summary>
    public async Task<GitStatus> GetGitStatusAsync()
    {
        if (!_isGitEnabled)
        {
            throw new InvalidOperationException(BrandService.Current.CurrentBrand.EnvPrefix + "_CODE_SKILLS_GIT_URL is not configured");
        }

        // Status, staging, commit, push and undo below all delegate to GitService, with the skills
        // folder passed as the working directory.
        return await _gitService.GetStatusForDirectoryAsync(_skillsPath);
    }


    /// <summary>
    /// Stage a file in skills repository.
    /// </summary>
    public async Task StageFileAsync(string filePath)
    {
        if (!_isGitEnabled)
        {
            throw new InvalidOperationException(BrandService.Current.CurrentBrand.EnvPrefix + "_CODE_SKILLS_GIT_URL is not configured");
        }

        await _gitService.StageFileInDirectoryAsync(_skillsPath, filePath);
    }

    /// <summary>
    /// Unstage a file in skills repository.
    /// </summary>
    public async Task UnstageFileAsync(string filePath)
    {
        if (!_isGitEnabled)
        {
            throw new InvalidOperationException(BrandService.Current.CurrentBrand.EnvPrefix + "_CODE_SKILLS_GIT_URL is not configured");
        }

        await _gitService.UnstageFileInDirectoryAsync(_skillsPath, filePath);
    }

    /// <summary>
    /// Commit staged changes in skills repository.
    /// </summary>
    public async Task CommitAsync(string message)
    {
        if (!_isGitEnabled)
        {
            throw new InvalidOperationException(BrandService.Current.CurrentBrand.EnvPrefix + "_CODE_SKILLS_GIT_URL is not configured");
        }

        // An empty or whitespace message is rejected before anything is staged.
        if (string.IsNullOrWhiteSpace(message))
        {
            throw new ArgumentException("Commit message is required");
        }

        // Stage all changes before committing
        await _gitService.StageAllInDirectoryAsync(_skillsPath);

        // Check if there are any changes to commit
        var status = await GetGitStatusAsync();
        // Status is read after staging everything, so IsClean reflects the full working tree. A
        // clean tree ends the method without calling commit.
        if (status.IsClean)
        {
            _logger.LogInformation("No changes to commit in skills repository");
            return;
        }

        await _gitService.CommitInDirectoryAsync(_skillsPath, message);
    }

    /// <summary>
    /// Push committed changes to skills remote repository.
    /// </summary>
    public async Task PushAsync()
    {
        if (!_isGitEnabled)
        {
            throw new InvalidOperationException(BrandService.Current.CurrentBrand.EnvPrefix + "_CODE_SKILLS_GIT_URL is not configured");
        }

        await _gitService.PushInDirectoryAsync(_skillsPath);
    }

    /// <summary>
    /// Undo all changes in skills repository.
    /// </summary>
    public async Task UndoAllChangesAsync()
    {
        if (!_isGitEnabled)
        {
            throw new InvalidOperationException(BrandService.Current.CurrentBrand.EnvPrefix + "_CODE_SKILLS_GIT_URL is not configured");
        }

        await _gitService.UndoAllChangesInDirectoryAsync(_skillsPath);
    }

    /// <summary>
    /// Undo changes for a specific file in skills repository.
    /// </summary>
    public async Task UndoFileChangesAsync(string filePath, bool isUntracked)
    {
        if (!_isGitEnabled)
        {
            throw new InvalidOperationException(BrandService.Current.CurrentBrand.EnvPrefix + "_CODE_SKILLS_GIT_URL is not configured");
        }

        await _gitService.UndoFileChangesInDirectoryAsync(_skillsPath, filePath, isUntracked);
    }

    /// <summary>
    /// Get diff for a specific file in skills repository.
    /// </summary>
    public async Task<string> GetFileDiffAsync(string filePath, bool isUntracked = false)
    {
        if (!_isGitEnabled)
        {
            throw new InvalidOperationException(BrandService.Current.CurrentBrand.EnvPrefix + "_CODE_SKILLS_GIT_URL is not configured");
        }

        return await _gitService.GetFileDiffInDirectoryAsync(_skillsPath, filePath, isUntracked);
    }

    /// <summary>
    /// Invalidate the Git status cache for skills repository.
    /// </summary>
    public void InvalidateCache()
    {
        // Nothing is invalidated when Git is disabled. The cache belongs to the shared GitService,
        // so invalidating may also affect other directories it tracks.
        if (_isGitEnabled)
        {
            _gitService.InvalidateCache();
        }
    }

    /// <summary>
    /// Execute a git command in the skills directory.
    /// </summary>
    private Task<string> ExecuteGitCommandInSkillsDir(params string[] args)
    {
        // Every raw Git command built in this class runs with the skills folder as its working
        // directory. Git failures surface as exceptions that callers either catch or rethrow.
        return _gitService.ExecuteGitCommandInDirectoryAsync(_skillsPath, args);
    }

    // ==================== Skills CRUD Operations ====================

    /// <summary>
    /// List all skills with metadata.
    /// </summary>
    public async Task<List<SkillListItem>> ListSkillsAsync()
    {
        // Only direct subfolders containing SKILL.md are listed, in the order the file system
        // returns them. A skill whose file cannot be read is logged and left out.
        var skills = new List<SkillListItem>();

        if (!Directory.Exists(_skillsPath))
            return skills;

        foreach (var skillDir in Directory.GetDirectories(_skillsPath))
        {
            var skillName = Path.GetFileName(skillDir);
            var skillMdPath = Path.Combine(skillDir, "SKILL.md");

            if (File.Exists(skillMdPath))
            {
                try
                {
                    var content = await File.ReadAllTextAsync(skillMdPath);
                    var metadata = ParseSkillMetadata(content);
                    // Counts files at any depth, except those with a path segment starting with
                    // ".". For example, "scripts/run.py" counts, while ".git/HEAD" and "docs/.env"
                    // do not.
                    var fileCount = Directory.GetFiles(skillDir, "*", SearchOption.AllDirectories)
                        .Count(f => !f.Substring(skillDir.Length + 1).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(seg => seg.StartsWith(".")));

                    skills.Add(new SkillListItem
                    {
                        Name = skillName,
                        Description = metadata.Description,
                        FileCount = fileCount
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to read skill: {SkillName}", skillName);
                }
            }
        }

        return skills;
    }

    /// <summary>
    /// Get compact list of skills for typeahead field.
    /// </summary>
    public async Task<List<object>> GetAvailableSkillsForTypeaheadAsync()
    {
        var skills = new List<object>();

        if (!Directory.Exists(_skillsPath))
            return skills;

        foreach (var skillDir in Directory.GetDirectories(_skillsPath))
        {
            var skillName = Path.GetFileName(skillDir);
            var skillMdPath = Path.Combine(skillDir, "SKILL.md");

            if (File.Exists(skillMdPath))
            {
                try
                {
                    var content = await File.ReadAllTextAsync(skillMdPath);
                    var metadata = ParseSkillMetadata(content);

                    // Anonymous objects carry the full SKILL.md text as well as the description.
                    // The consumer therefore receives each skill's complete content.
                    skills.Add(new
                    {
                        value = skillName,
                        title = skillName,
                        description = metadata.Description,
                        content = content
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to read skill for typeahead: {SkillName}", skillName);
                }
            }
        }

        // The dynamic cast reads the anonymous type's "value" property, which sorts the items by
        // skill folder name.
        return skills.OrderBy(s => ((dynamic)s).value).ToList();
    }

    /// <summary>
    /// Parse SKILL.md YAML frontmatter.
    /// </summary>
    private SkillMetadata ParseSkillMetadata(string skillMdContent)
    {
        // These defaults survive when there is no frontmatter or parsing fails, so Description is
        // never null and reads "No description".
        var metadata = new SkillMetadata { Name = string.Empty, Description = "No description" };
        var lines = skillMdContent.Split('\n');

        // Find YAML frontmatter between --- markers
        int yamlStart = -1, yamlEnd = -1;
        // The first "---" line anywhere in the file opens the block and the next one closes it.
        // Trim also strips the "\r" left by splitting CRLF text on '\n'.
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].Trim() == "---")
            {
                if (yamlStart == -1)
                    yamlStart = i + 1;
                else
                {
                    yamlEnd = i;
                    break;
                }
            }
        }

        // At least one line must sit between the markers. For "---","name: x","---", yamlStart is
        // 1 and yamlEnd is 2, so the single line "name: x" is parsed; two adjacent markers give 1
        // and 1 and are skipped.
        if (yamlStart > 0 && yamlEnd > yamlStart)
        {
            try
            {
                // Skip and Take drop both marker lines and keep only the lines between them.
                var yamlContent = string.Join('\n', lines.Skip(yamlStart).Take(yamlEnd - yamlStart));
                var parsed = _yamlDeserializer.Deserialize<Dictionary<string, object>>(yamlContent);

                // Each value is turned into text with ToString. A scalar keeps its text, and a
                // YAML null becomes the field's default.
                if (parsed.TryGetValue("name", out var name))
                    metadata.Name = name?.ToString() ?? string.Empty;

                if (parsed.TryGetValue("description", out var desc))
                    metadata.Description = desc?.ToString() ?? "No description";

                if (parsed.TryGetValue("allowed-tools", out var tools))
                    metadata.AllowedTools = tools?.ToString() ?? string.Empty;

                if (parsed.TryGetValue("model", out var model))
                    metadata.Model = model?.ToString() ?? string.Empty;
            }
            catch (Exception ex)
            {
                // Malformed YAML is only logged, and the caller still receives the default
                // metadata.
                _logger.LogWarning(ex, "Failed to parse skill metadata");
            }
        }

        return metadata;
    }

    /// <summary>
    /// Get all files in a skill directory recursively.
    /// </summary>
    private async Task<List<SkillFile>> GetSkillFilesAsync(string skillPath)
    {
        // Paths are relative to the skill folder, so the result can be written back with the same
        // paths under any other skill folder.
        var files = new List<SkillFile>();
        await EnumerateFilesRecursiveAsync(skillPath, skillPath, files);
        return files;
    }

    private async Task EnumerateFilesRecursiveAsync(string basePath, string currentPath, List<SkillFile> files)
    {
        // Depth-first: files in subfolders are added before the current folder's own files. For
        // example, "scripts/a.py" comes before "SKILL.md".
        foreach (var dir in Directory.GetDirectories(currentPath))
        {
            var dirName = Path.GetFileName(dir);
            // Folders whose name starts with "." are never entered, which keeps a nested .git out
            // of the results.
            if (!dirName.StartsWith("."))
            {
                await EnumerateFilesRecursiveAsync(basePath, dir, files);
            }
        }

        foreach (var filePath in Directory.GetFiles(currentPath))
        {
            var fileName = Path.GetFileName(filePath);
            if (!fileName.StartsWith("."))
            {
                try
                {
                    // Backslashes become "/" so paths match the format ValidateSkillFilePath
                    // accepts, whatever the host OS.
                    var relativePath = Path.GetRelativePath(basePath, filePath).Replace('\\', '/');
                    var content = await File.ReadAllTextAsync(filePath);
                    files.Add(new SkillFile { Path = relativePath, Content = content });
                }
                catch (Exception ex)
                {
                    // An unreadable file is logged and left out, so the returned list can be
                    // shorter than the files on disk.
                    _logger.LogError(ex, "Failed to read file: {FilePath}", filePath);
                }
            }
        }
    }

    /// <summary>
    /// Get skill by name with all files.
    /// </summary>
    public async Task<Skill?> GetSkillAsync(string name)
    {
        // Returns null, rather than throwing, for an invalid name, a missing folder or a missing
        // SKILL.md. A failure while reading SKILL.md itself does propagate.
        if (!ValidateSkillName(name))
            return null;

        var skillPath = Path.Combine(_skillsPath, name);
        if (!Directory.Exists(skillPath))
            return null;

        var skillMdPath = Path.Combine(skillPath, "SKILL.md");
        if (!File.Exists(skillMdPath))
            return null;

        var content = await File.ReadAllTextAsync(skillMdPath);
        var metadata = ParseSkillMetadata(content);
        var files = await GetSkillFilesAsync(skillPath);

        return new Skill
        {
            Name = name,
            Metadata = metadata,
            Files = files
        };
    }

    /// <summary>
    /// Create a new skill by writing files directly to disk.
    /// </summary>
    public async Task<Skill> CreateSkillAsync(CreateSkillRequest request)
    {
        // The name check runs before any path is built, so the folder created below is always a
        // direct child of the skills root.
        if (!ValidateSkillName(request.Name))
            throw new ArgumentException("Invalid skill name");

        var skillPath = Path.Combine(_skillsPath, request.Name);
        if (Directory.Exists(skillPath))
            throw new InvalidOperationException($"Skill '{request.Name}' already exists");

        // File paths are checked up front only when SKILL.md is among the files. That matches the
        // branch below that actually writes the supplied files.
        var invalidFile = request.Files.Any(f => f.Path == "SKILL.md") ? request.Files.FirstOrDefault(f => !ValidateSkillFilePath(f.Path)) : null;
        if (invalidFile != null)
            throw new ArgumentException($"Invalid file path: {invalidFile.Path}");

        // When no supplied file is named exactly "SKILL.md", only a default SKILL.md is written,
        // and the other supplied files are not written.
        Directory.CreateDirectory(skillPath);

        // If no files provided, create a default SKILL.md
        if (request.Files.Count == 0 || request.Files.All(f => f.Path != "SKILL.md"))
        {
            var defaultContent = $"---\nname: {request.Name}\ndescription: New skill\n---\n\n# {request.Name}\n\nDescribe your skill here.";
            var skillMdPath = Path.Combine(skillPath, "SKILL.md");
            await File.WriteAllTextAsync(skillMdPath, defaultContent);
        }
        else
        {
            foreach (var file in request.Files)
            {
                // Each path is checked again right before writing. Only paths made of validated
                // segments are combined with the skill folder.
                if (!ValidateSkillFilePath(file.Path))
                    throw new ArgumentException($"Invalid file path: {file.Path}");

                var filePath = Path.Combine(skillPath, file.Path);
                var dir = Path.GetDirectoryName(filePath);
                if (dir != null && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // A null Content is written as an empty file. An existing file is overwritten.
                await File.WriteAllTextAsync(filePath, file.Content ?? string.Empty);
            }
        }

        _logger.LogInformation("Created skill: {SkillName}", request.Name);

        // The result is re-read from disk, so it reflects exactly what was written, minus hidden
        // files.
        var skill = await GetSkillAsync(request.Name);
        return skill ?? throw new InvalidOperationException("Failed to create skill");
    }

    /// <summary>
    /// Update skill by writing files directly to disk.
    /// </summary>
    public async Task UpdateSkillAsync(string name, UpdateSkillRequest request)
    {
        if (!ValidateSkillName(name))
            throw new ArgumentException("Invalid skill name");

        var skillPath = Path.Combine(_skillsPath, name);
        if (!Directory.Exists(skillPath))
            throw new DirectoryNotFoundException($"Skill '{name}' not found");

        // Every path is validated before any deletion, so one bad path throws with the folder
        // still untouched.
        foreach (var file in request.Files)
        {
            if (!ValidateSkillFilePath(file.Path))
                throw new ArgumentException($"Invalid file path: {file.Path}");
        }

        // Delete existing files that are not in the request (cleanup)
        var existingFiles = Directory.GetFiles(skillPath, "*", SearchOption.AllDirectories);
        // Requested paths are compared as whole strings against full paths from the file system.
        // Only exact matches are kept.
        var requestedFilePaths = request.Files.Select(f => Path.Combine(skillPath, f.Path)).ToHashSet();

        foreach (var existingFile in existingFiles)
        {
            // Every file under the skill folder is a candidate, at any depth and including hidden
            // files. Folders left empty are not removed.
            if (!requestedFilePaths.Contains(existingFile))
            {
                File.Delete(existingFile);
                _logger.LogInformation("Deleted file: {FilePath}", existingFile);
            }
        }

        // Files are written after cleanup. Missing parent folders are created, and existing files
        // are overwritten.
        foreach (var file in request.Files)
        {
            var filePath = Path.Combine(skillPath, file.Path);
            var dir = Path.GetDirectoryName(filePath);
            if (dir != null && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            await File.WriteAllTextAsync(filePath, file.Content ?? string.Empty);
        }

        _logger.LogInformation("Updated skill: {SkillName}", name);
    }

    public void DeleteSkill(string name)
    {
        if (!ValidateSkillName(name))
            throw new ArgumentException("Invalid skill name");

        var skillPath = Path.Combine(_skillsPath, name);
        if (!Directory.Exists(skillPath))
            throw new DirectoryNotFoundException($"Skill '{name}' not found");

        // A recursive delete removes the whole skill folder, including hidden files and
        // subfolders.
        Directory.Delete(skillPath, recursive: true);
        _logger.LogInformation("Deleted skill: {SkillName}", name);
    }

    /// <summary>
    /// Export a single skill.
    /// </summary>
    public async Task<SkillExport> ExportSkillAsync(string name)
    {
        var skill = await GetSkillAsync(name);
        if (skill == null)
            throw new DirectoryNotFoundException($"Skill '{name}' not found");

        // Keys are relative "/"-separated paths from GetSkillFilesAsync, so hidden files are never
        // exported.
        var filesDict = new Dictionary<string, string>();
        foreach (var file in skill.Files)
        {
            filesDict[file.Path] = file.Content;
        }

        // ExportedAt uses the round-trip "O" format, which gives an ISO 8601 UTC timestamp.
        return new SkillExport
        {
            Name = skill.Name,
            Description = skill.Metadata.Description,
            Files = filesDict,
            ExportedAt = DateTime.UtcNow.ToString("O")
        };
    }

    /// <summary>
    /// Export all skills.
    /// </summary>
    public async Task<List<SkillExport>> ExportAllSkillsAsync()
    {
        // The names come from ListSkillsAsync, so only folders with a readable SKILL.md are
        // exported.
        var skills = await ListSkillsAsync();
        var exports = new List<SkillExport>();

        foreach (var skillItem in skills)
        {
            try
            {
                // A failure for one skill is logged, and that skill is left out of the result
                // instead of aborting the whole export.
                var export = await ExportSkillAsync(skillItem.Name);
                exports.Add(export);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error exporting skill: {SkillName}", skillItem.Name);
            }
        }

        return exports;
    }

    /// <summary>
    /// Import a skill.
    /// </summary>
    public async Task<Skill> ImportSkillAsync(SkillExport export)
    {
        // Generate a unique name if the skill already exists
        var name = export.Name;
        // The imported name is not checked here. CreateSkillAsync validates it and throws for an
        // invalid name.
        var skillPath = Path.Combine(_skillsPath, name);
        if (Directory.Exists(skillPath))
        {
            // On a clash the name gets a "-" and a 14-digit UTC yyyyMMddHHmmss suffix. For
            // example, a 50-character name grows to 65 characters, goes over the 64 limit and is
            // then rejected.
            name = $"{name}-{DateTime.UtcNow:yyyyMMddHHmmss}";
        }

        // The export's file map becomes the request's file list. The same rule then applies:
        // without a "SKILL.md" key, only a default SKILL.md is written.
        var files = export.Files.Select(kvp => new SkillFile { Path = kvp.Key, Content = kvp.Value }).ToList();

        var request = new CreateSkillRequest
        {
            Name = name,
            Files = files
        };

        return await CreateSkillAsync(request);
    }

    /// <summary>
    /// Import multiple skills.
    /// </summary>
    public async Task<List<Skill>> ImportSkillsAsync(List<SkillExport> exports)
    {
        var importedSkills = new List<Skill>();

        // Imports run one at a time. Each failure is logged and skipped, so the returned list
        // holds only the skills actually created.
        foreach (var export in exports)
        {
            try
            {
                var skill = await ImportSkillAsync(export);
                importedSkills.Add(skill);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error importing skill: {SkillName}", export.Name);
            }
        }

        return importedSkills;
    }

    // ==================== Validation ====================

    private bool ValidateSkillName(string name)
    {
        // A valid name is 1–64 characters of lowercase letters, digits, "-", "_" and ".". It must
        // not be "." or "..", and it must resolve to a direct child of the skills root.
        if (string.IsNullOrWhiteSpace(name))
            return false;

        if (name.Length > 64)
            return false;

        // The regex already excludes "/" and "\", so a name cannot name a nested folder.
        if (!Regex.IsMatch(name, @"^[a-z0-9\-_.]+$"))
            return false;

        // "." and ".." pass the regex, so they are rejected explicitly because they resolve to the
        // root itself or its parent.
        if (name == "." || name == "..")
            return false;

        // The skill folder must be a direct child of the skills directory
        var skillsRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_skillsPath));
        // Both sides are resolved with GetFullPath and trimmed of trailing separators. The
        // resolved parent must then equal the root exactly, compared ordinally.
        var skillFullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(skillsRoot, name)));
        return string.Equals(Path.GetDirectoryName(skillFullPath), skillsRoot, StringComparison.Ordinal);
    }

    /// <summary>
    /// A valid path is one or more "/"-separated segments, each a base name of letters, digits, "_"
    /// or "-" with at most one extension. For example, "scripts/run.py" passes, while "a.tar.gz",
    /// ".env", "../x" and "a//b" fail.
    /// </summary>
    private bool ValidateSkillFilePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        var parts = path.Split('/');

        foreach (var part in parts)
        {
            if (string.IsNullOrWhiteSpace(part))
                return false;

            // No segment can be "." or "..", because each must start with at least one allowed
            // non-dot character.
            if (!Regex.IsMatch(part, @"^[a-zA-Z0-9_-]+(\.[a-zA-Z0-9]+)?$"))
                return false;
        }

        return true;
    }

    private static string MaskCredentialsInUrl(string url)
    {
        // Replaces everything between "http(s)://" and the first "@" with "***:***". URLs without
        // that pattern, including empty ones, come back unchanged.
        return Regex.Replace(url, @"(https?://)[^@]+@", "$1***:***@");
    }
}
