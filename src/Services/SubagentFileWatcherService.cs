/*
 * Polls a project folder for agent-*.jsonl files, imports each file that is new or has a newer
 * write time, and tells connected clients about the changed parent chat. ExecuteAsync waits for
 * the folder to appear and records the files already there as known, so they are not imported at
 * startup; it then scans every 500 ms. Each scan builds a fresh snapshot mapping relative path to
 * last write time, compares it with _knownFiles and replaces it, so removed files drop out. For
 * each changed file, ProcessAgentFile imports through SubagentImportService, broadcasts the chat
 * update and pushes recomputed agentic stats from a scoped ChatService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Code.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Code.Services
{
    public class SubagentFileWatcherService : BackgroundService
    {
        private readonly SubagentImportService _importService;
        private readonly EventBroadcastService _eventBroadcastService;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<SubagentFileWatcherService> _logger;

        private string? _watchPath;
        /// <summary>
        /// Relative key to last write time (UTC) as seen in the latest completed scan.
        /// </summary>
        private Dictionary<string, DateTime> _knownFiles = new();

        public SubagentFileWatcherService(
            SubagentImportService importService,
            EventBroadcastService eventBroadcastService,
            IServiceScopeFactory scopeFactory,
            ILogger<SubagentFileWatcherService> logger)
        {
            _importService = importService;
            _eventBroadcastService = eventBroadcastService;
            _scopeFactory = scopeFactory;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Start is delayed three seconds; stopping during any wait here ends ExecuteAsync
            // through the cancellation exception.
            await Task.Delay(3000, stoppingToken);

            // Retry detecting the project folder in case Claude hasn't created it yet
            while (!stoppingToken.IsCancellationRequested)
            {
                // Detection is retried every five seconds until it returns a path that exists.
                _watchPath = _importService.DetectProjectFolder();
                if (_watchPath != null && Directory.Exists(_watchPath))
                    break;

                _logger.LogDebug("Claude project folder not found yet, retrying in 5s...");
                await Task.Delay(5000, stoppingToken);
            }

            _logger.LogInformation(
                "SubagentFileWatcherService polling {Path} for agent-*.jsonl files every 500ms",
                _watchPath);

            // Files present now become the baseline, so only later additions or writes are
            // imported.
            InitializeKnownFiles();

            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));

            // Ticks missed during a slow scan coalesce into one, so scans never overlap; an error
            // in one scan is logged and polling goes on.
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                try
                {
                    ScanForAgentFiles();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error scanning for agent files");
                }
            }
        }

        private void InitializeKnownFiles()
        {
            if (!Directory.Exists(_watchPath))
                return;

            try
            {
                // Top-level agent files
                foreach (var file in Directory.EnumerateFiles(_watchPath, "agent-*.jsonl"))
                {
                    var info = new FileInfo(file);
                    _knownFiles[GetRelativeKey(file)] = info.LastWriteTimeUtc;
                }

                // Session-scoped agent files (/{session-uuid}/subagents/agent-*.jsonl)
                foreach (var sessionDir in Directory.EnumerateDirectories(_watchPath))
                {
                    var subagentsDir = Path.Combine(sessionDir, "subagents");
                    if (!Directory.Exists(subagentsDir))
                        continue;

                    foreach (var file in Directory.EnumerateFiles(subagentsDir, "agent-*.jsonl"))
                    {
                        var info = new FileInfo(file);
                        _knownFiles[GetRelativeKey(file)] = info.LastWriteTimeUtc;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error initializing known agent files in {Path}", _watchPath);
            }
        }

        /// <summary>
        /// A file is processed when its key is new or its write time is later than the recorded
        /// one. Because currentFiles records every file even when its import fails, a failed file
        /// is retried only after it is written again, and a deleted file that reappears counts as
        /// new.
        /// </summary>
        private void ScanForAgentFiles()
        {
            if (!Directory.Exists(_watchPath))
                return;

            try
            {
                var currentFiles = new Dictionary<string, DateTime>();

                // Top-level agent files
                foreach (var file in Directory.EnumerateFiles(_watchPath, "agent-*.jsonl"))
                {
                    var info = new FileInfo(file);
                    var key = GetRelativeKey(file);
                    currentFiles[key] = info.LastWriteTimeUtc;

                    if (!_knownFiles.TryGetValue(key, out var lastKnown) || info.LastWriteTimeUtc > lastKnown)
                        ProcessAgentFile(file);
                }

                // Session-scoped agent files (/{session-uuid}/subagents/agent-*.jsonl)
                foreach (var sessionDir in Directory.EnumerateDirectories(_watchPath))
                {
                    var subagentsDir = Path.Combine(sessionDir, "subagents");
                    if (!Directory.Exists(subagentsDir))
                        continue;

                    foreach (var file in Directory.EnumerateFiles(subagentsDir, "agent-*.jsonl"))
                    {
                        var info = new FileInfo(file);
                        var key = GetRelativeKey(file);
                        currentFiles[key] = info.LastWriteTimeUtc;

                        if (!_knownFiles.TryGetValue(key, out var lastKnown) || info.LastWriteTimeUtc > lastKnown)
                            ProcessAgentFile(file);
                    }
                }

                // The snapshot is replaced only after both passes finish; if enumeration throws
                // midway, the old snapshot stays and the same files are checked again on the next
                // tick.
                _knownFiles = currentFiles;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error enumerating agent files in {Path}", _watchPath);
            }
        }

        /// <summary>
        /// Returns a relative path key for known-file tracking.
        /// Top-level: "agent-abc.jsonl". Session subagent: "{uuid}/subagents/agent-abc.jsonl".
        /// </summary>
        private string GetRelativeKey(string filePath)
        {
            // Strips the watch path and the leading separator, so with _watchPath "/p" the file
            // "/p/abc/subagents/agent-1.jsonl" yields "abc/subagents/agent-1.jsonl"; paths outside
            // it are kept whole.
            if (filePath.StartsWith(_watchPath!))
                return filePath.Substring(_watchPath!.Length).TrimStart(Path.DirectorySeparatorChar);
            return filePath;
        }

        private void ProcessAgentFile(string filePath)
        {
            try
            {
                // A null parent chat means nothing is logged or broadcast for this file.
                var (parentChat, parentChatId, _, messageCount) = _importService.ImportSingleAgentFile(filePath);

                if (parentChat == null)
                    return;

                _logger.LogInformation(
                    "Message added to chat {ChatId}, total messages: {MessageCount}",
                    parentChatId,
                    messageCount);

                // Broadcast chat update
                _eventBroadcastService.BroadcastChatUpdatedAsync(parentChat.Id, parentChat.Title);

                // Also broadcast updated agentic stats for the parent chat
                try
                {
                    // A new scope is created per file because ChatService is resolved from a scope
                    // rather than held by this long-lived service. The stats broadcast is not
                    // awaited, and a failure here is only a warning, so the chat update already
                    // sent still stands.
                    using var scope = _scopeFactory.CreateScope();
                    var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
                    var stats = chatService.UpdateAgenticStats(parentChat.Id);
                    var subagentCount = chatService.GetSubagentCount(parentChat.Id);
                    _ = _eventBroadcastService.BroadcastSubagentStatsUpdateAsync(parentChat.Id, stats, subagentCount);
                }
                catch (Exception statsEx)
                {
                    _logger.LogWarning(statsEx, "Failed to update agentic stats for parent chat {ParentChatId}", parentChat.Id);
                }
            }
            catch (Exception ex)
            {
                // Only the file name is logged; the file's write time is still recorded by the
                // scan, so it is not retried until it changes.
                _logger.LogError(ex, "Error processing agent file {FilePath}", Path.GetFileName(filePath));
            }
        }

    }
}
