using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Code.Services.Build;

/// <summary>
/// Runs one build of build.yml: watches what its <c>watch</c> names (paths, <c>chat</c>, other builds),
/// waits its delay, runs its command (or its prompt as a chat build), parses the output with the
/// build.parser rules and the build's own <c>errors</c>/<c>warnings</c> patterns, and saves
/// {name}.output.txt / .errors.txt / .warnings.txt in the build folder.
/// </summary>
public class BuildManager : IDisposable
{
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

    private readonly BuildConfiguration _config;
    private readonly string _projectRoot;
    private readonly ILogger _logger;
    private readonly Action<string, BuildManager, string> _onStatusUpdated;
    private readonly BuildParser _parser;
    private readonly GitIgnoreParser _gitIgnoreParser;
    private readonly BuildService _buildService;
    private readonly SourceService _sourceService;
    private readonly List<BuildReplacement> _replacements;
    private readonly List<FileSystemWatcher> _watchers = [];
    private readonly Lock _lock = new();

    private Timer? _delayTimer;
    private CancellationTokenSource? _runCts;
    private bool _pendingRun;
    private bool _disposed;
    private int? _parentChatId;
    private string? _chatTranscriptPath;

    public BuildManager(
        string name,
        BuildConfiguration config,
        string projectRoot,
        ILogger logger,
        Action<string, BuildManager, string> onStatusUpdated,
        ILogger<BuildParser> buildParserLogger,
        ILogger<GitIgnoreParser> gitIgnoreParserLogger,
        BuildService buildService,
        SourceService sourceService,
        List<BuildReplacement>? replacements)
    {
        Name = name;
        _config = config;
        _projectRoot = projectRoot;
        _logger = logger;
        _onStatusUpdated = onStatusUpdated;
        _buildService = buildService;
        _sourceService = sourceService;
        _replacements = replacements ?? [];
        _parser = new BuildParser(BrandService.GetConfigFilePath(projectRoot, "build.parser"), buildParserLogger);
        _gitIgnoreParser = new GitIgnoreParser(projectRoot, gitIgnoreParserLogger);
        StartFileWatchers();
    }

    public string Name { get; }
    public bool IsRunning { get; private set; }
    public bool IsWaitingForDelay { get; private set; }
    public DateTime LastTrigger { get; private set; } = DateTime.MinValue;

    public BuildConfiguration GetBuildConfiguration() => _config;

    public void SetParentChatId(int? parentChatId) => _parentChatId = parentChatId;

    public void SetCurrentChatTranscriptPath(string? transcriptPath) => _chatTranscriptPath = transcriptPath;

    public void SetWaitingForDelay(bool waiting) => IsWaitingForDelay = waiting;

    /// <summary>
    /// True when <c>watch</c> holds <c>chat</c>: the build runs when a user chat finishes.
    /// </summary>
    public bool IsChatWatch() => GetWatchEntries().Any(e => e.Equals("chat", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Names of other builds of build.yml that <c>watch</c> holds.
    /// </summary>
    public List<string> GetParentBuildNames()
    {
        var builds = _buildService.GetBuildConfigurations();
        return GetWatchEntries().Where(e => e != Name && builds.ContainsKey(e)).ToList();
    }

    public bool HasParentBuildInWatch() => GetParentBuildNames().Count > 0;

    /// <summary>
    /// Runs the build now; if it is running, runs it again once it ends.
    /// </summary>
    public void TriggerBuild()
    {
        using (_lock.EnterScope())
        {
            CancelDelayTimer();
            if (_disposed)
            {
                return;
            }

            if (IsRunning)
            {
                _pendingRun = true;
                return;
            }

            IsRunning = true;
        }

        _ = Task.Run(RunAsync);
    }

    /// <summary>
    /// Cancels a running build and runs it afresh.
    /// </summary>
    public void TriggerRebuild()
    {
        using (_lock.EnterScope())
        {
            if (IsRunning)
            {
                _runCts?.Cancel();
            }
        }

        TriggerBuild();
    }

    /// <summary>
    /// Called when a build this one watches has finished without errors.
    /// </summary>
    private void OnParentBuildCompleted(string parentName)
    {
        _logger.LogInformation("Build {Name}: watched build {Parent} finished", Name, parentName);
        ScheduleBuild();
    }

    private void ScheduleBuild()
    {
        using (_lock.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            IsWaitingForDelay = true;
            _delayTimer?.Dispose();
            _delayTimer = new Timer(_ => TriggerBuild(), null, TimeSpan.FromSeconds(Math.Max(0, _config.Delay)),
                Timeout.InfiniteTimeSpan);
        }

        _onStatusUpdated(Name, this, "buildWaiting");
    }

    private void CancelDelayTimer()
    {
        _delayTimer?.Dispose();
        _delayTimer = null;
        IsWaitingForDelay = false;
    }

    private async Task RunAsync()
    {
        var cts = new CancellationTokenSource();
        using (_lock.EnterScope())
        {
            _runCts = cts;
        }

        LastTrigger = DateTime.UtcNow;
        _onStatusUpdated(Name, this, "buildStarted");

        var errors = new List<string>();
        var warnings = new List<string>();
        string output;
        try
        {
            var exitCode = 0;
            string? failure = null;
            using (_sourceService.LockSourceUpdates())
            {
                if (_config.IsChatBuild)
                {
                    await _buildService.ExecuteChatBuildPublic(Name, _config, _chatTranscriptPath ?? "", _parentChatId);
                    var outputFile = Path.Combine(GetBuildDirectory(), $"{Name}.output.txt");
                    output = File.Exists(outputFile) ? await File.ReadAllTextAsync(outputFile, Encoding.UTF8) : "";
                }
                else
                {
                    (output, exitCode, failure) = await RunCommandAsync(cts.Token);
                }
            }

            ParseOutput(output, errors, warnings);
            if (failure != null)
            {
                errors.Add(failure);
            }
            else if (exitCode != 0 && errors.Count == 0)
            {
                errors.Add($"{Name}: command '{_config.Command}' exited with code {exitCode}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Build {Name} failed to run", Name);
            output = ex.ToString();
            errors.Add($"{Name}: {ex.Message}");
        }

        var cancelled = cts.IsCancellationRequested;
        if (!cancelled)
        {
            try
            {
                SaveResults(output, errors, warnings);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Build {Name} failed to save its results", Name);
                errors.Add($"{Name}: {ex.Message}");
            }
        }

        bool runAgain;
        using (_lock.EnterScope())
        {
            _runCts = null;
            runAgain = _pendingRun && !_disposed;
            _pendingRun = false;
            IsRunning = runAgain;
            LastTrigger = DateTime.UtcNow;
        }

        cts.Dispose();

        if (!cancelled)
        {
            var eventType = errors.Count > 0 ? "buildFailed" :
                warnings.Count > 0 ? "buildCompletedWithWarnings" : "buildCompleted";
            _logger.LogInformation("Build {Name} finished: {Errors} errors, {Warnings} warnings",
                Name, errors.Count, warnings.Count);
            _onStatusUpdated(Name, this, eventType);

            if (errors.Count == 0)
            {
                foreach (var manager in _buildService.GetBuildManagers().Values)
                {
                    if (manager != this && manager.GetParentBuildNames().Contains(Name))
                    {
                        manager.OnParentBuildCompleted(Name);
                    }
                }
            }
        }

        if (runAgain)
        {
            _ = Task.Run(RunAsync);
        }
    }

    /// <summary>
    /// Runs the command through the shell in the build's path; returns its output (stdout and stderr
    /// in arrival order), exit code, and a failure message on timeout or start failure.
    /// </summary>
    private async Task<(string Output, int ExitCode, string? Failure)> RunCommandAsync(CancellationToken token)
    {
        var workingDirectory = string.IsNullOrWhiteSpace(_config.Path)
            ? _projectRoot
            : Path.GetFullPath(_config.Path, _projectRoot);
        var startInfo = Extensions.ShellStartInfo(_config.Command, workingDirectory);
        startInfo.ForceEnglishOutput();

        var output = new StringBuilder();
        using var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };

        _logger.LogInformation("Build {Name}: running '{Command}' in {Dir}", Name, _config.Command, workingDirectory);
        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            return ($"Failed to start '{_config.Command}': {ex.Message}", -1, $"{Name}: failed to start command: {ex.Message}");
        }

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        if (_config.Timeout > 0)
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(_config.Timeout));
        }

        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            try
            {
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Build {Name}: failed to stop the command", Name);
            }

            var message = token.IsCancellationRequested
                ? $"{Name}: build cancelled"
                : $"{Name}: command timed out after {_config.Timeout} seconds";
            lock (output) output.AppendLine(message);
            return (output.ToString(), -1, message);
        }

        process.WaitForExit();
        lock (output)
        {
            return (output.ToString(), process.ExitCode, null);
        }
    }

    private void ParseOutput(string output, List<string> errors, List<string> warnings)
    {
        var (parsedErrors, parsedWarnings) = _parser.ParseOutput(output, _replacements);
        errors.AddRange(parsedErrors);
        warnings.AddRange(parsedWarnings);

        if (_config.Errors.Count == 0 && _config.Warnings.Count == 0)
        {
            return;
        }

        foreach (var line in output.Split('\n').Select(l => l.TrimEnd('\r')))
        {
            if (_config.Errors.Any(p => Regex.IsMatch(line, p)))
            {
                errors.Add(line);
            }
            else if (_config.Warnings.Any(p => Regex.IsMatch(line, p)))
            {
                warnings.Add(line);
            }
        }
    }

    private void SaveResults(string output, List<string> errors, List<string> warnings)
    {
        var buildDir = GetBuildDirectory();
        Directory.CreateDirectory(buildDir);

        File.WriteAllText(Path.Combine(buildDir, $"{Name}.output.txt"), output, Utf8NoBom);
        File.WriteAllText(Path.Combine(buildDir, $"{Name}.errors.txt"),
            errors.Count > 0 ? $"{errors.Count} errors\n{string.Join('\n', errors)}" : "0 errors", Utf8NoBom);
        File.WriteAllText(Path.Combine(buildDir, $"{Name}.warnings.txt"),
            warnings.Count > 0 ? $"{warnings.Count} warnings\n{string.Join('\n', warnings)}" : "0 warnings", Utf8NoBom);
    }

    private string GetBuildDirectory() => BrandService.GetConfigFilePath(_projectRoot, "build");

    private List<string> GetWatchEntries()
    {
        return (_config.Watch ?? "")
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
    }

    /// <summary>
    /// Watches each <c>watch</c> entry that is a file or folder of the project.
    /// </summary>
    private void StartFileWatchers()
    {
        var builds = _buildService.GetBuildConfigurations();
        foreach (var entry in GetWatchEntries())
        {
            if (entry.Equals("chat", StringComparison.OrdinalIgnoreCase) || builds.ContainsKey(entry))
            {
                continue;
            }

            var fullPath = Path.GetFullPath(entry, _projectRoot);
            FileSystemWatcher watcher;
            if (Directory.Exists(fullPath))
            {
                watcher = new FileSystemWatcher(fullPath) { IncludeSubdirectories = true };
            }
            else if (File.Exists(fullPath))
            {
                watcher = new FileSystemWatcher(Path.GetDirectoryName(fullPath)!, Path.GetFileName(fullPath));
            }
            else
            {
                _logger.LogWarning("Build {Name}: watch path '{Path}' not found", Name, entry);
                continue;
            }

            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite |
                                   NotifyFilters.Size;
            watcher.Changed += OnFileChanged;
            watcher.Created += OnFileChanged;
            watcher.Deleted += OnFileChanged;
            watcher.Renamed += OnFileChanged;
            watcher.EnableRaisingEvents = true;
            _watchers.Add(watcher);
        }
    }

    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        var relativePath = Path.GetRelativePath(_projectRoot, e.FullPath).Replace('\\', '/');
        if (IsIgnored(relativePath))
        {
            return;
        }

        _logger.LogDebug("Build {Name}: {Path} changed", Name, relativePath);
        ScheduleBuild();
    }

    /// <summary>
    /// Files of the config folder and .git, files .gitignore excludes, and files under the build's
    /// <c>ignore</c> entries do not trigger it.
    /// </summary>
    private bool IsIgnored(string relativePath)
    {
        var segments = relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0 || segments[0] == ".git" || segments[0] == BrandService.Current.CurrentBrand.FolderName)
        {
            return true;
        }

        foreach (var ignore in _config.Ignore)
        {
            var pattern = ignore.Trim().Trim('/');
            if (pattern.Length > 0 && (relativePath == pattern || relativePath.StartsWith(pattern + "/") ||
                                       segments.Contains(pattern)))
            {
                return true;
            }
        }

        return _gitIgnoreParser.ShouldIgnoreFile(relativePath);
    }

    public void Dispose()
    {
        using (_lock.EnterScope())
        {
            _disposed = true;
            CancelDelayTimer();
            _runCts?.Cancel();
        }

        foreach (var watcher in _watchers)
        {
            watcher.Dispose();
        }

        _watchers.Clear();
    }
}
