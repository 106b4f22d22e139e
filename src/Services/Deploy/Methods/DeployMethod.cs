/*
 * Abstract base for a named deployment: subclasses supply start, stop, restart, output and timing,
 * and this class adds shared logic that restarts the deploy when a build or chat it watches
 * finishes. OnBuildCompleted needs the build-watch flag to be on and the finished build to be
 * among the parent build names. OnChatCompleted needs only the chat-watch flag. In both cases a
 * deploy that is running is restarted after GetBuildWatchDelay seconds. IsRunning is read again
 * when the delay ends, so a stop in between cancels the restart. The virtual hooks at the end
 * default to no watching.
 */
using Microsoft.Extensions.Logging;

namespace Code.Services.Deploy.Methods;

public abstract class DeployMethod : IDisposable
{
    protected readonly DeploySettingsService _deploySettingsService;
    protected readonly ILogger _logger;
    protected readonly string _name;
    protected readonly Action<string, DeployMethod, string> _onStatusUpdated;
    protected readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Starts as an empty string, so callers get a non-null value before any output is set.
    /// </summary>
    public string CurrentOutput { get; protected set; } = string.Empty;

    protected DeployMethod(string name, ILogger logger, Action<string, DeployMethod, string> onStatusUpdated,
        IServiceProvider serviceProvider, DeploySettingsService deploySettingsService)
    {
        _name = name;
        _logger = logger;
        _onStatusUpdated = onStatusUpdated;
        _serviceProvider = serviceProvider;
        _deploySettingsService = deploySettingsService;
    }

    public string Name => _name;
    public bool IsRunning { get; protected set; }
    public abstract string InstanceId { get; }
    public DateTime LastTrigger { get; protected set; }

    public abstract void Dispose();

    public abstract void StartDeploy();

    public abstract void StopDeploy();

    public abstract void RestartDeploy();

    public abstract Task<string> GetCurrentOutputFromFileAsync();

    public abstract DateTime? GetDeployTime();

    // Base implementation for BuildWatch handling
    public virtual void OnBuildCompleted(string buildName, string eventType)
    {
        _logger.LogInformation("OnBuildCompleted called for {DeployName}: build={BuildName}, eventType={EventType}, running={IsRunning}",
            _name, buildName, eventType, IsRunning);
            
        // This check runs before GetParentBuildNames, so the name list is only built for deploys
        // that watch builds.
        if (!HasParentBuildInWatch())
        {
            _logger.LogInformation("Deploy {DeployName} not watching builds, skipping", _name);
            return;
        }

        var watchedBuilds = GetParentBuildNames();
        _logger.LogInformation("Deploy {DeployName} watching builds: [{BuildNames}]", _name, string.Join(", ", watchedBuilds));
        
        // The match is an exact, case-sensitive comparison of the whole build name against each
        // watched name.
        if (!watchedBuilds.Contains(buildName))
        {
            _logger.LogInformation("Deploy {DeployName} not watching build {BuildName}, skipping", _name, buildName);
            return;
        }

        _logger.LogInformation("Deploy {DeployName} watched build {BuildName} completed, running: {IsRunning}", _name, buildName, IsRunning);
        
        if (IsRunning) // It's running now and the watched build finished, we restart it.
        {
            var delay = GetBuildWatchDelay();
            _logger.LogInformation("Restarting deploy {DeployName} after {Delay}s delay from build {BuildName} completion", _name, delay, buildName);
            // The delay is in seconds, so the default of 3 waits 3000 ms. The task is not awaited,
            // so this method returns at once and the restart runs later as a continuation. Each
            // qualifying call schedules its own restart, so two watched builds finishing within
            // the delay lead to two restarts.
            Task.Delay(delay * 1000).ContinueWith(_ =>
            {
                _logger.LogInformation("Delayed restart executing for deploy {DeployName}, IsRunning={IsRunning}", _name, IsRunning);
                if (IsRunning) // We check again as it might have been stopped in the meantime so no restart
                {
                    _logger.LogInformation("Delayed restart executing for deploy {DeployName}", _name);
                    RestartDeploy();
                }
                else
                {
                    _logger.LogDebug("Deploy {DeployName} stopped before restart", _name);
                }
            });
        }
        else
        {
            _logger.LogInformation("Deploy {DeployName} stopped, not auto-starting", _name);
        }
    }

    public virtual bool IsChatWatch() => false;
    
    public virtual void OnChatCompleted()
    {
        if (!IsChatWatch())
        {
            _logger.LogInformation("Deploy {DeployName} not watching chat, skipping", _name);
            return;
        }

        _logger.LogInformation("Deploy {DeployName} watched chat completed, running: {IsRunning}", _name, IsRunning);
        
        if (IsRunning) // It's running now and the watched chat completed, we restart it.
        {
            // Chat-triggered restarts reuse the build-watch delay rather than having a separate
            // setting.
            var delay = GetBuildWatchDelay();
            _logger.LogInformation("Restarting deploy {DeployName} after {Delay}s delay from chat completion", _name, delay);
            Task.Delay(delay * 1000).ContinueWith(_ =>
            {
                // If the deploy stopped during the wait, this path skips the restart without
                // logging it.
                if (IsRunning) // We check again as it might have been stopped in the meantime so no restart
                {
                    _logger.LogInformation("Delayed restart executing for deploy {DeployName} after chat", _name);
                    RestartDeploy();
                }
            });
        }
        else
        {
            _logger.LogInformation("Deploy {DeployName} stopped, not auto-starting after chat", _name);
        }
    }

    /// <summary>
    /// A subclass that overrides only this hook still matches no build, because the default name
    /// list is empty.
    /// </summary>
    public virtual bool HasParentBuildInWatch() => false;
    public virtual List<string> GetParentBuildNames() => new();
    /// <summary>
    /// The value is in seconds and is multiplied by 1000 before it is passed to Task.Delay.
    /// </summary>
    public virtual int GetBuildWatchDelay() => 3;
}
