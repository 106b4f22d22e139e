using System.Diagnostics;
using System.Text;
using Code.Services.Deploy.Configurations;
using Microsoft.Extensions.Logging;

namespace Code.Services.Deploy.Methods;

/// <summary>
/// Deployment that runs its command on this machine (method: debug, the default): the command runs through the
/// shell in its path with its env until it exits or is stopped, and its output goes to {name}.log in the deploy
/// folder. <c>watch</c> names builds (and <c>chat</c>) whose completion restarts it after <c>delay</c> seconds.
/// </summary>
public class DebugDeployMethod : DeployMethod
{
    private readonly Guid _instanceId = Guid.NewGuid();
    private readonly DebugDeployConfiguration _config;
    private readonly Lock _lock = new();
    private readonly string _outputDir;
    private readonly string _outputLogFile;
    private readonly string _projectRoot;
    private readonly StringBuilder _outputBuilder = new();
    private Process? _process;
    private Task _exitTask = Task.CompletedTask;

    public DebugDeployMethod(string name, DebugDeployConfiguration config, string projectRoot, ILogger logger,
        Action<string, DeployMethod, string>? onStatusUpdated, DeploySettingsService deploySettingsService,
        IServiceProvider serviceProvider)
        : base(name, logger, onStatusUpdated, serviceProvider, deploySettingsService)
    {
        _config = config;
        _projectRoot = projectRoot;
        _outputDir = BrandService.GetConfigFilePath(projectRoot, "deploy");
        _outputLogFile = Path.Combine(_outputDir, $"{name}.log");
    }

    public override string InstanceId => _instanceId.ToString();

    public override void StartDeploy()
    {
        lock (_lock)
        {
            if (IsRunning)
            {
                _logger.LogInformation("Debug deploy {Name} is already running", _name);
                return;
            }

            var startInfo = Extensions.ShellStartInfo(_config.Command,
                string.IsNullOrWhiteSpace(_config.Path) ? _projectRoot : Path.GetFullPath(_config.Path, _projectRoot));
            foreach (var (key, value) in _config.Env) startInfo.Environment[key] = value;

            var process = new Process { StartInfo = startInfo };
            process.OutputDataReceived += (_, e) => AppendOutput(e.Data);
            process.ErrorDataReceived += (_, e) => AppendOutput(e.Data);

            _logger.LogInformation("Starting debug deploy {Name}: '{Command}' in {Dir}", _name, _config.Command, startInfo.WorkingDirectory);
            LastTrigger = DateTime.UtcNow;
            _outputBuilder.Clear();
            CurrentOutput = string.Empty;
            try
            {
                Directory.CreateDirectory(_outputDir);
                File.WriteAllText(_outputLogFile, string.Empty);
                process.Start();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to start debug deploy {Name}", _name);
                process.Dispose();
                AppendOutput($"ERROR: Failed to start debug deploy '{_name}': {ex.Message}");
                _onStatusUpdated?.Invoke(_name, this, "deployFailed");
                return;
            }

            _process = process;
            IsRunning = true;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            _onStatusUpdated?.Invoke(_name, this, "deployStarted");
            _exitTask = WatchExitAsync(process);
        }
    }

    private void AppendOutput(string? line)
    {
        if (line == null) return;

        lock (_lock)
        {
            _outputBuilder.AppendLine(line);
            CurrentOutput = _outputBuilder.ToString();
            try
            {
                File.AppendAllText(_outputLogFile, line + "\n");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to write output to log file for debug deploy {Name}", _name);
            }
        }
    }

    /// <summary>
    /// Waits for the command and its last lines of output; when it ended by itself (not by
    /// <see cref="StopDeploy"/>), the deploy ends with it.
    /// </summary>
    private async Task WatchExitAsync(Process process)
    {
        await process.WaitForExitAsync();
        lock (_lock)
        {
            if (_process == process)
            {
                _process = null;
                IsRunning = false;
                AppendOutput($"Process exited with code {process.ExitCode}");
                _onStatusUpdated?.Invoke(_name, this, process.ExitCode == 0 ? "deployStopped" : "deployFailed");
            }
        }

        process.Dispose();
    }

    public override void StopDeploy()
    {
        Process? process;
        Task exitTask;
        lock (_lock)
        {
            process = _process;
            if (!IsRunning || process == null) return;

            _process = null;
            IsRunning = false;
            exitTask = _exitTask;
        }

        _logger.LogInformation("Stopping debug deploy {Name}", _name);
        try
        {
            process.Kill(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping debug deploy {Name}", _name);
        }

        exitTask.Wait();
        _onStatusUpdated?.Invoke(_name, this, "deployStopped");
    }

    public override void RestartDeploy()
    {
        StopDeploy();
        StartDeploy();
    }

    public override async Task<string> GetCurrentOutputFromFileAsync()
    {
        try
        {
            if (File.Exists(_outputLogFile)) return await File.ReadAllTextAsync(_outputLogFile);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read output file for debug deploy {Name}", _name);
        }

        return string.Empty;
    }

    public override DateTime? GetDeployTime()
    {
        if (LastTrigger != default) return LastTrigger;

        return File.Exists(_outputLogFile) ? File.GetLastWriteTime(_outputLogFile) : null;
    }

    public override bool IsChatWatch() => GetWatchEntries().Any(e => e.Equals("chat", StringComparison.OrdinalIgnoreCase));

    public override List<string> GetParentBuildNames() =>
        GetWatchEntries().Where(e => !e.Equals("chat", StringComparison.OrdinalIgnoreCase)).ToList();

    public override bool HasParentBuildInWatch() => GetParentBuildNames().Count > 0;

    public override int GetBuildWatchDelay() => _config.Delay;

    private List<string> GetWatchEntries() =>
        _config.Watch.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    public override void Dispose()
    {
        try
        {
            StopDeploy();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing debug deploy manager for {Name}", _name);
        }
    }
}
