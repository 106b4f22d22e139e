/*
 * Writes debug output sent by clients into one text file per domain inside a deploy directory, and
 * keeps one cached writer object per domain. The clear and append methods look up or create that
 * writer through GetLogger and log any failure as a warning, so callers never see an exception.
 * Each writer serializes its file writes through its own lock, trims the file to its last 100
 * lines once it passes 100 MB, and records the UTC time of its last successful write. An hourly
 * timer drops writers that have been idle for more than two hours. StopAsync stops the timer, then
 * disposes and clears every remaining writer.
 */
using System.Collections.Concurrent;
using System.IO;

namespace Code.Services;

/// <summary>
/// Service for managing per-domain debug log files from widget clients
/// </summary>
public class ClientDebugLogService : IHostedService
{
    private readonly ILogger<ClientDebugLogService> _logger;
    private readonly string _outputDir;
    /// <summary>
    /// Keyed by the domain exactly as given, not by its sanitized file name. GetLogger adds
    /// entries, and the cleanup timer or StopAsync removes them.
    /// </summary>
    private readonly ConcurrentDictionary<string, ClientDebugLogger> _loggers = new();
    /// <summary>
    /// Due time and period are both one hour, so the first cleanup runs an hour after construction.
    /// </summary>
    private readonly Timer _cleanupTimer;

    public ClientDebugLogService(ILogger<ClientDebugLogService> logger, ProjectSettingsService projectSettingsService)
    {
        _logger = logger;
        var projectRoot = projectSettingsService.GetProjectRoot();
        // The directory is created here, once, so that later writes never have to handle a missing
        // folder.
        _outputDir = BrandService.GetConfigFilePath(projectRoot, "deploy");

        // Ensure output directory exists
        Directory.CreateDirectory(_outputDir);

        // Start cleanup timer  - run every hour to remove stale loggers
        _cleanupTimer = new Timer(CleanupStaleLoggers, null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
    }

    private ClientDebugLogger GetLogger(string domain)
    {
        // Under a race, GetOrAdd may run the factory more than once, but only one instance is
        // stored. That is harmless because constructing a writer does not touch the file.
        return _loggers.GetOrAdd(domain, d => new ClientDebugLogger(d, _outputDir, _logger, SanitizeDomain));
    }

    /// <summary>
    /// Clear/create log file for a domain
    /// </summary>
    public async Task ClearLogAsync(string domain)
    {
        // Exceptions are logged and swallowed, so a failing client log never breaks the caller's
        // request.
        try
        {
            var logger = GetLogger(domain);
            await logger.ClearLogAsync();
            _logger.LogDebug("Cleared debug log for domain: {Domain}", domain);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear debug log for domain: {Domain}", domain);
        }
    }

    /// <summary>
    /// Append log line for a domain
    /// </summary>
    public async Task AppendLogAsync(string domain, string logLine, string logLevel = "info")
    {
        try
        {
            var logger = GetLogger(domain);
            await logger.AppendLogAsync(logLine, logLevel);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to append debug log for domain: {Domain}", domain);
        }
    }

    /// <summary>
    /// Append error log for a domain
    /// </summary>
    public async Task AppendErrorAsync(string domain, string errorMessage, string stackTrace)
    {
        try
        {
            var logger = GetLogger(domain);
            await logger.AppendErrorAsync(errorMessage, stackTrace);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to append error log for domain: {Domain}", domain);
        }
    }

    /// <summary>
    /// Get log file path for reading (tail -f)
    /// </summary>
    public string GetLogFilePath(string domain)
    {
        // Must build the same path as the ClientDebugLogger constructor, or readers would tail a
        // different file than writers fill. For example, "api/v1" becomes "api_v1.log".
        var sanitizedDomain = SanitizeDomain(domain);
        return Path.Combine(_outputDir, $"{sanitizedDomain}.log");
    }

    private static string SanitizeDomain(string domain)
    {
        // Remove invalid filename characters
        var invalidChars = Path.GetInvalidFileNameChars();
        // Splitting on the invalid characters and joining with "_" turns each one into an
        // underscore, so "a//b" becomes "a__b". An empty domain stays empty and maps to ".log".
        return string.Join("_", domain.Split(invalidChars));
    }

    private void CleanupStaleLoggers(object? state)
    {
        var now = DateTime.UtcNow;
        var staleTimeout = TimeSpan.FromHours(2); // Remove loggers inactive for 2 hours

        // Enumerating a ConcurrentDictionary while removing from it is allowed. TryRemove ensures
        // only the caller that actually removed an entry disposes it.
        foreach (var kvp in _loggers)
        {
            // For example, a last write at 10:00 checked at 12:30 is 2.5 hours old, which is over
            // two hours, so the writer is removed. The file stays on disk, and the next call
            // recreates a writer through GetLogger.
            if (now - kvp.Value.LastActivity > staleTimeout)
            {
                if (_loggers.TryRemove(kvp.Key, out var logger))
                {
                    logger.Dispose();
                    _logger.LogDebug("Removed stale debug logger for domain: {Domain}", kvp.Key);
                }
            }
        }
    }

    #region IHostedService Implementation

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Client Debug Log Service started");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Disposing the timer first keeps further cleanup ticks from being scheduled while the
        // writers are torn down.
        _cleanupTimer?.Dispose();
        
        foreach (var logger in _loggers.Values)
        {
            logger.Dispose();
        }
        _loggers.Clear();

        _logger.LogInformation("Client Debug Log Service stopped");
        return Task.CompletedTask;
    }

    #endregion

    /// <summary>
    /// Domain-specific debug logger
    /// </summary>
    private class ClientDebugLogger : IDisposable
    {
        private readonly string _domain;
        private readonly string _logFilePath;
        private readonly ILogger _logger;
        /// <summary>
        /// A System.Threading.Lock, used both through the lock statement and through EnterScope in
        /// CheckLogSize.
        /// </summary>
        private readonly Lock _lock = new();
        /// <summary>
        /// Stored as raw ticks in a long so the timer thread and the writer threads can read and
        /// write it atomically with Interlocked.
        /// </summary>
        private long _lastActivityTicks;
        /// <summary>
        /// 100 × 1024 × 1024 = 104,857,600 bytes.
        /// </summary>
        private const long MaxLogFileSize = 100 * 1024 * 1024; // 100MB per domain

        /// <summary>
        /// Rebuilds the time with Utc kind so the cleanup can compare it directly against
        /// DateTime.UtcNow.
        /// </summary>
        public DateTime LastActivity => new(Interlocked.Read(ref _lastActivityTicks), DateTimeKind.Utc);

        public ClientDebugLogger(string domain, string outputDir, ILogger logger, Func<string, string> sanitizeDomain)
        {
            _domain = domain;
            _logger = logger;
            var sanitizedDomain = sanitizeDomain(domain);
            _logFilePath = Path.Combine(outputDir, $"{sanitizedDomain}.log");
            Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
        }

        public async Task ClearLogAsync()
        {
            try
            {
                _logger.LogInformation("ClearLogAsync called for domain: {Domain}, path: {LogPath}", _domain, _logFilePath);
                
                // Use lock to prevent concurrent writes during clear
                lock (_lock)
                {
                    if (File.Exists(_logFilePath))
                    {
                        File.Delete(_logFilePath);
                    }
                }

                // The header stamps local time of day only, with no date.
                var header = $"=== Client Debug Log: {_domain} ===\n" +
                            $"Time: {DateTime.Now:HH:mm:ss}\n" +
                            $"Status: Cleared and initialized\n" +
                            $"==============================\n";
                
                lock (_lock)
                {
                    File.WriteAllText(_logFilePath, header);
                }
                _logger.LogInformation("Log file created successfully at: {LogPath}", _logFilePath);
                
                // Activity is refreshed only after the file is rewritten; a failure skips this
                // line and leaves the old timestamp.
                UpdateActivity();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to clear log file: {LogPath}", _logFilePath);
            }
        }

        public async Task AppendLogAsync(string logLine, string logLevel)
        {
            try
            {
                // The size is checked before each write, so the file can exceed the limit by one
                // entry before it gets trimmed.
                CheckLogSize();
                
                var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
                // This produces lines such as "[14:03:07.125] [WARN] message". ToUpper normalizes
                // whatever case the client sent for the level.
                var formattedLine = $"[{timestamp}] [{logLevel.ToUpper()}] {logLine}";
                
                lock (_lock)
                {
                    File.AppendAllText(_logFilePath, formattedLine + "\n");
                }
                await Task.CompletedTask;
                UpdateActivity();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to append log line to: {LogPath}", _logFilePath);
            }
        }

        public async Task AppendErrorAsync(string errorMessage, string stackTrace)
        {
            try
            {
                CheckLogSize();
                
                var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
                // The leading newline separates the entry from the previous line. The stack trace
                // is written verbatim and may span many lines.
                var errorEntry = $"\n❌ Error at {timestamp}\n" +
                               $"Message: {errorMessage}\n" +
                               $"Stack:\n{stackTrace}\n" +
                               $"====================\n";
                
                lock (_lock)
                {
                    File.AppendAllText(_logFilePath, errorEntry);
                }
                await Task.CompletedTask;
                UpdateActivity();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to append error to: {LogPath}", _logFilePath);
            }
        }

        private void CheckLogSize()
        {
            try
            {
                if (File.Exists(_logFilePath))
                {
                    var fileInfo = new FileInfo(_logFilePath);
                    if (fileInfo.Length > MaxLogFileSize)
                    {
                        // Keep last 100 lines
                        using (_lock.EnterScope())
                        {
                            // ReadAllLines splits multi-line error entries, so each stack-trace
                            // line counts separately toward the 100 kept lines.
                            var lines = File.ReadAllLines(_logFilePath);
                            var keepLines = Math.Min(lines.Length, 100);
                            // With 5,000 lines this skips 4,900 and keeps the last 100. With fewer
                            // than 100 lines, every line is kept.
                            var newLines = lines.Skip(lines.Length - keepLines);
                            
                            // Records the size measured before trimming, so the log shows how much
                            // was dropped.
                            var header = $"=== Log truncated at {DateTime.Now:HH:mm:ss} ===\n" +
                                        $"Previous size: {fileInfo.Length} bytes\n" +
                                        $"=============================\n\n";
                            
                            File.WriteAllText(_logFilePath, header + string.Join("\n", newLines));
                            _logger.LogWarning("Client debug log truncated for domain: {Domain}", _domain);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to check log size for: {LogPath}", _logFilePath);
            }
        }

        private void UpdateActivity()
        {
            // Called after successful writes only, so a writer that keeps failing ages out and is
            // removed by the cleanup timer.
            Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Nothing is held open between writes, because each File call opens and closes the file
        /// itself.
        /// </summary>
        public void Dispose()
        {
            // File-based logger doesn't need explicit disposal
        }
    }
}
