/*
 * Runs workspace shell scripts as background bash processes and streams their output to every
 * SignalR client. An execute request resolves the script path inside the workspace and registers
 * both the process and an output buffer under a "repo:scriptPath" key. It then returns at once
 * while a background task reads stdout and stderr line by line into that buffer. A shared 100 ms
 * timer drains every buffer to clients as "scriptOutput" events; at exit the rest is flushed, a
 * completion event is sent and the key is released. A stop request kills the process tree under
 * the same key.
 */
using Microsoft.AspNetCore.Mvc;
using System.Diagnostics;
using Microsoft.AspNetCore.SignalR;
using System.Collections.Concurrent;
using Code.Hubs;
using Code.Services;

namespace Code.Controllers;

[ApiController]
[Route("api/scripts")]
public class ScriptsController(
    ILogger<ScriptsController> logger,
    IHubContext<SvelteChatHub> hubContext,
    ProjectSettingsService projectSettingsService,
    WorkspaceService workspaceService)
  : ControllerBase
{
    // Track running processes by a composite key of repo:scriptPath
    private static readonly ConcurrentDictionary<string, Process> RunningProcesses = new();
    /// <summary>
    /// Per-run text waiting to be sent, keyed like RunningProcesses; the reader tasks append to it
    /// and the timer and final flush drain it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ScriptOutputBuffer> ScriptOutputBuffers = new();
    private static readonly Timer ScriptOutputTimer;
    /// <summary>
    /// The timer callback is static and cannot use the injected hub context, so it resolves one
    /// from here; SetServiceProvider must be called before timed flushes reach clients.
    /// </summary>
    private static IServiceProvider? _serviceProvider;

    static ScriptsController()
    {
        // Created once for the whole process lifetime; first tick after 100 ms, then every 100 ms,
        // regardless of whether any script is running.
        ScriptOutputTimer = new Timer(state => ProcessScriptOutputBuffers(state), null, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100));
    }

    /// <summary>
    /// Answers 200 as soon as the process starts, 400 for an empty path, a missing file or a run
    /// already active under the same key, and 500 for anything else, including a path that resolves
    /// outside its base directory.
    /// </summary>
    [HttpPost("execute")]
    public async Task<IActionResult> ExecuteScript([FromBody] ExecuteScriptRequest request)
    {
      try
      {
        logger.LogInformation("Executing script: {ScriptPath} in repo: {Repo}", request.ScriptPath, request.Repo);
        if (string.IsNullOrWhiteSpace(request.ScriptPath))
        {
          return BadRequest(new { success = false, error = "Script path is required".Translate() });
        }

        // Throws UnauthorizedAccessException for paths escaping the base directory; the outer
        // catch turns that into the 500 response.
        var scriptFullPath = GetFullPathForRepo(request.ScriptPath, request.Repo);
        if (!System.IO.File.Exists(scriptFullPath))
        {
          return BadRequest(new { success = false, error = "Script '{path}' not found in {repo} repo".Translate(null, new Dictionary<string, string> { { "path", request.ScriptPath }, { "repo", request.Repo } }) });
        }

        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
          // Set executable permissions for non-Windows OS
          try
          {
            // A chmod failure is only logged as a warning and does not stop the run.
            var chmodPsi = new ProcessStartInfo
            {
              FileName = "chmod",
              ArgumentList = { "+x", scriptFullPath },
              UseShellExecute = false,
              CreateNoWindow = true,
              RedirectStandardOutput = true,
              RedirectStandardError = true
            };
            using var chmodProcess = new Process();
            chmodProcess.StartInfo = chmodPsi;
            chmodProcess.Start();
            await chmodProcess.WaitForExitAsync();
            logger.LogInformation("Made script executable: {ScriptPath}", request.ScriptPath);
          }
          catch (Exception chmodEx)
          {
            logger.LogWarning(chmodEx, "Failed to make script executable: {ScriptPath}", request.ScriptPath);
          }
        }
        
        // Scripts run with the project root as working directory, not the folder that contains the
        // script.
        var projectRoot = projectSettingsService.GetProjectRoot();

        var startInfo = new ProcessStartInfo
        {
          FileName = "/bin/bash",
          ArgumentList = { scriptFullPath },
          WorkingDirectory = projectRoot,
          UseShellExecute = false,
          RedirectStandardOutput = true,
          RedirectStandardError = true,
          CreateNoWindow = true,
          WindowStyle = ProcessWindowStyle.Hidden,
          StandardOutputEncoding = System.Text.Encoding.UTF8,
          StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        // Ensure UTF-8 output from child processes (e.g., Python progress bars)
        startInfo.Environment["PYTHONIOENCODING"] = "utf-8";
        // Child tools inherit these variables, so their output matches the UTF-8 decoding used on
        // both streams.
        startInfo.Environment["LANG"] = "en_US.UTF-8";

        var process = new Process { StartInfo = startInfo };
        // For example repo "project" and path "scripts/build.sh" give "project:scripts/build.sh";
        // the same pair in StopScript finds this run.
        var processKey = $"{request.Repo}:{request.ScriptPath}";

        // TryAdd is atomic, so of two simultaneous requests for the same key only one starts a
        // process and the other gets 400.
        if (!RunningProcesses.TryAdd(processKey, process))
        {
          process.Dispose();
          return BadRequest(new { success = false, error = "Script is already running".Translate() });
        }

        // Initialize per-process output buffer
        var outputBufferEntry = new ScriptOutputBuffer();
        // Registered before Start so the first lines the reader produces already have a buffer to
        // land in.
        ScriptOutputBuffers[processKey] = outputBufferEntry;

        // Start the process
        try
        {
          process.Start();
        }
        catch
        {
          // The KeyValuePair overload removes the entry only if it still maps to this exact
          // process or buffer, leaving any other entry under the key untouched.
          RunningProcesses.TryRemove(new KeyValuePair<string, Process>(processKey, process));
          ScriptOutputBuffers.TryRemove(new KeyValuePair<string, ScriptOutputBuffer>(processKey, outputBufferEntry));
          process.Dispose();
          throw;
        }

        // Read output asynchronously using hybrid approach
        _ = Task.Run(async () =>
        {
          try
          {
            var outputStream = process.StandardOutput.BaseStream;
            var errorStream = process.StandardError.BaseStream;
            
            // Read from both streams concurrently
            var outputBuilder = new System.Text.StringBuilder();
            var errorBuilder = new System.Text.StringBuilder();
            
            var outputTask = Task.Run(async () =>
            {
              byte[] buffer = new byte[8192];
              var allBytes = new List<byte>();
              
              while (true)
              {
                // A read of 0 bytes means the child closed stdout, which ends the loop.
                int bytesRead = await outputStream.ReadAsync(buffer, 0, buffer.Length);
                if (bytesRead == 0) break;
                
                // Bytes accumulate across reads so a line, or a multibyte character, split between
                // two reads is decoded only once it is complete.
                allBytes.AddRange(buffer.Take(bytesRead));
                var lastNewline = allBytes.LastIndexOf((byte)'\n');
                if (lastNewline < 0) continue;
                // Only bytes up to the last newline are decoded; since byte 0x0A never occurs
                // inside a multibyte UTF-8 sequence, a trailing partial character stays intact.
                // For example, if a read ends with "ok\n" plus the first byte of "é", "ok\n" is
                // decoded and that one byte is kept for the next read.
                var text = System.Text.Encoding.UTF8.GetString(allBytes.ToArray(), 0, lastNewline + 1);
                
                // The decoded text ends in '\n', so Split yields a trailing empty element, which
                // is why the loop stops at Length - 1; blank lines are dropped.
                var lines = text.Split('\n');
                
                // Process complete lines
                for (int i = 0; i < lines.Length - 1; i++)
                {
                  var line = lines[i].TrimEnd('\r');
                  if (!string.IsNullOrEmpty(line))
                  {
                    logger.LogDebug("Script output line: {Line}", line);
                    outputBuilder.AppendLine(line);
                    BufferScriptOutput(processKey, line);
                  }
                }
                
                // Keep the incomplete line
                allBytes.RemoveRange(0, lastNewline + 1);
              }
              
              // Process any remaining content
              if (allBytes.Count > 0)
              {
                // Output whose last line lacks a newline is emitted here after end of stream.
                var finalLine = System.Text.Encoding.UTF8.GetString(allBytes.ToArray()).TrimEnd('\r');
                if (!string.IsNullOrEmpty(finalLine))
                {
                  outputBuilder.AppendLine(finalLine);
                  BufferScriptOutput(processKey, finalLine);
                }
              }
            });

            // Stderr is drained concurrently with stdout so neither pipe fills and blocks the
            // child; its lines go to the same buffer, so clients see both streams interleaved
            // without distinction.
            var errorTask = Task.Run(async () =>
            {
              byte[] buffer = new byte[8192];
              var allBytes = new List<byte>();
              
              while (true)
              {
                int bytesRead = await errorStream.ReadAsync(buffer, 0, buffer.Length);
                if (bytesRead == 0) break;
                
                allBytes.AddRange(buffer.Take(bytesRead));
                var lastNewline = allBytes.LastIndexOf((byte)'\n');
                if (lastNewline < 0) continue;
                var text = System.Text.Encoding.UTF8.GetString(allBytes.ToArray(), 0, lastNewline + 1);
                
                var lines = text.Split('\n');
                
                // Process complete lines
                for (int i = 0; i < lines.Length - 1; i++)
                {
                  var line = lines[i].TrimEnd('\r');
                  if (!string.IsNullOrEmpty(line))
                  {
                    errorBuilder.AppendLine(line);
                    BufferScriptOutput(processKey, line);
                  }
                }
                
                // Keep the incomplete line
                allBytes.RemoveRange(0, lastNewline + 1);
              }
              
              // Process any remaining content
              if (allBytes.Count > 0)
              {
                var finalLine = System.Text.Encoding.UTF8.GetString(allBytes.ToArray()).TrimEnd('\r');
                if (!string.IsNullOrEmpty(finalLine))
                {
                  errorBuilder.AppendLine(finalLine);
                  BufferScriptOutput(processKey, finalLine);
                }
              }
            });

            // Waits for exit, then for both readers, so every line is buffered before results are
            // built.
            await Task.Run(process.WaitForExit);
            await Task.WhenAll(outputTask, errorTask);
            
            await outputStream.DisposeAsync();
            await errorStream.DisposeAsync();
            
            var output = outputBuilder.ToString();
            var error = errorBuilder.ToString();
            
            // A run counts as successful only with exit code 0 and no stderr text, so a script
            // that exits 0 but writes a warning to stderr reports that text as its error. The
            // flush below removes the buffer before the completion event, so no later timer tick
            // can send output after completion.
            var success = process.ExitCode == 0 && string.IsNullOrEmpty(error);

            // Flush remaining buffered output before sending completion event
            await FlushAndSendScriptOutput(processKey, request.ScriptPath, request.Repo);

            // Broadcast completion via SignalR
            await BroadcastScriptCompletion(request.ScriptPath, request.Repo, output, success ? string.Empty : (string.IsNullOrEmpty(error) ? "Script exited with code {exitCode}".Translate(null, new Dictionary<string, string> { { "exitCode", process.ExitCode.ToString() } }) : error));

            logger.LogInformation("Script {ScriptPath} in repo {Repo} completed with exit code {ExitCode}", 
              request.ScriptPath, request.Repo, process.ExitCode);
          }
          finally
          {
            // Runs even if reading or broadcasting throws; the buffer entry is normally already
            // gone after the final flush.
            RunningProcesses.TryRemove(new KeyValuePair<string, Process>(processKey, process));
            ScriptOutputBuffers.TryRemove(new KeyValuePair<string, ScriptOutputBuffer>(processKey, outputBufferEntry));
            process.Dispose();
          }
        });

        // Return immediately - script is running in background
        return Ok(new { success = true, message = "Script started".Translate(), scriptPath = request.ScriptPath, repo = request.Repo });
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "Failed to execute script: {ScriptPath} in repo: {Repo}", request.ScriptPath, request.Repo);
        return StatusCode(500, new { success = false, error = "Failed to execute script".Translate() });
      }
    }

    /// <summary>
    /// Returns the raw text of the "output.parser" config file from the project root, or 404 when
    /// it does not exist.
    /// </summary>
    [HttpGet("parser")]
    public IActionResult GetOutputParserRules()
    {
      try
      {
        var projectRoot = projectSettingsService.GetProjectRoot();
        var parserFilePath = BrandService.GetConfigFilePath(projectRoot, "output.parser");

        if (!System.IO.File.Exists(parserFilePath))
        {
          return NotFound();
        }

        var content = System.IO.File.ReadAllText(parserFilePath);

        return Ok(new { content });
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "Error reading output parser rules");
        return StatusCode(500, new { error = ex.Message });
      }
    }

    /// <summary>
    /// Looks up the run by the same "repo:scriptPath" key as ExecuteScript; 400 when nothing is
    /// registered or the process has already exited.
    /// </summary>
    [HttpPost("stop")]
    public IActionResult StopScript([FromBody] StopScriptRequest request)
    {
      try
      {
        var processKey = $"{request.Repo}:{request.ScriptPath}";
        
        if (!RunningProcesses.ContainsKey(processKey))
        {
          return BadRequest(new { success = false, error = "No running script found".Translate() });
        }
        
        logger.LogInformation("Stopping script: {ScriptPath} in repo: {Repo}", request.ScriptPath, request.Repo);
        
        // Removing the key here frees it at once, so a new run of the same script can be started
        // right after the stop.
        if (RunningProcesses.TryRemove(processKey, out var process))
        {
          try
          {
            // Only a live process is killed; an exited one yields 400 and the finally still
            // disposes it.
            if (!process.HasExited)
            {
              KillProcessTree(process, request.ScriptPath);
              logger.LogInformation("Successfully stopped script: {ScriptPath} in repo: {Repo}", request.ScriptPath, request.Repo);
              
              // Flush any buffered output and broadcast the script stopped event via SignalR
              _ = Task.Run(async () =>
              {
                // Runs in the background so the HTTP response does not wait for SignalR delivery;
                // the flush goes first so buffered lines arrive before the completion event.
                try
                {
                  // Flush remaining buffered output first
                  await FlushAndSendScriptOutput(processKey, request.ScriptPath, request.Repo);
                  
                  // Then broadcast completion
                  await BroadcastScriptCompletion(request.ScriptPath, request.Repo, "Script stopped by user", "Script was terminated by user");
                }
                catch (Exception ex)
                {
                  logger.LogError(ex, "Failed to broadcast script stopped event");
                }
              });

              return Ok(new { success = true, message = "Script stopped successfully".Translate() });
            }
            else
            {
              logger.LogWarning("Attempted to stop already completed script: {ScriptPath} in repo: {Repo}", request.ScriptPath, request.Repo);
              return BadRequest(new { success = false, error = "Script has already completed".Translate() });
            }
          }
          finally
          {
            process.Dispose();
          }
        }
        else
        {
          logger.LogWarning("No running process found for script: {ScriptPath} in repo: {Repo}", request.ScriptPath, request.Repo);
          return BadRequest(new { success = false, error = "No running script found".Translate() });
        }
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "Failed to stop script: {ScriptPath} in repo: {Repo}", request.ScriptPath, request.Repo);
        return StatusCode(500, new { success = false, error = "Failed to stop script".Translate() });
      }
    }

    /// <summary>
    /// Resolves a request path to an absolute path and throws unless it stays within the workspace
    /// root, or within its ".claude/skills" folder for the "skills" repo.
    /// </summary>
    private string GetFullPathForRepo(string relativePath, string repo)
    {
      var workspaceRoot = workspaceService.GetWorkspacePath();
      
      if (string.IsNullOrEmpty(workspaceRoot))
      {
        logger.LogError("Workspace root is null or empty");
        throw new InvalidOperationException("Workspace root cannot be null or empty");
      }

      // Every repo value other than "skills" resolves against the workspace root itself.
      var baseDir = repo == "skills" 
        ? Path.Combine(workspaceRoot, ".claude", "skills") 
        : workspaceRoot;

      // Leading slashes are trimmed because Path.Combine would otherwise discard baseDir for a
      // rooted path such as "/run.sh".
      var fullPath = Path.Combine(baseDir, relativePath.TrimStart('/', '\\'));
      // The trailing separator keeps a sibling like "/ws2/a.sh" from passing a prefix check
      // against "/ws"; GetFullPath collapses "..", so "../etc/x" under "/ws" becomes "/etc/x" and
      // is rejected.
      var normalizedBasePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDir)) + Path.DirectorySeparatorChar;
      var normalizedTargetPath = Path.GetFullPath(fullPath);
      
      // Case-insensitive comparison also accepts paths that differ from the base only in letter
      // case.
      if (!normalizedTargetPath.StartsWith(normalizedBasePath, StringComparison.OrdinalIgnoreCase))
      {
        throw new UnauthorizedAccessException("Access to the requested path is denied");
      }

      return normalizedTargetPath;
    }

    /// <summary>
    /// Kills the process and its descendants, waits up to 2 seconds, then tries a plain Kill if it
    /// is still alive; errors are logged, never thrown.
    /// </summary>
    private void KillProcessTree(Process process, string scriptName)
    {
      try
      {
        if (process == null || process.HasExited)
        {
          logger.LogInformation("Process for script {ScriptName} already exited", scriptName);
          return;
        }

        logger.LogInformation("Killing process for script {ScriptName} (PID: {ProcessId})", scriptName, process.Id);
        
        process.Kill(entireProcessTree: true);
        process.WaitForExit(2000);
        
        if (!process.HasExited)
        {
          logger.LogWarning("Process for script {ScriptName} did not exit gracefully, forcing termination", scriptName);
          process.Kill();
        }
        
        logger.LogInformation("Successfully killed process for script {ScriptName}", scriptName);
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "Error killing process for script {ScriptName}", scriptName);
      }
    }

    /// <summary>
    /// Does nothing once the buffer has been removed by a flush or cleanup, so lines read after
    /// that point are not sent.
    /// </summary>
    private void BufferScriptOutput(string processKey, string line)
    {
      if (ScriptOutputBuffers.TryGetValue(processKey, out var buffer))
      {
        buffer.AppendLine(line);
        buffer.LastUpdate = DateTime.UtcNow;
      }
    }
    
    /// <summary>
    /// TryRemove makes the final flush happen at most once per key and hides the buffer from later
    /// timer ticks.
    /// </summary>
    private async Task FlushAndSendScriptOutput(string processKey, string scriptPath, string repo)
    {
      if (!ScriptOutputBuffers.TryRemove(processKey, out var buffer))
        return;
        
      var output = buffer.TakeBufferedOutput();
      if (!string.IsNullOrEmpty(output))
      {
        await hubContext.Clients.All.SendAsync("scriptOutput", new
        {
          scriptPath = scriptPath,
          output = output,
          isComplete = false,
          error = (string?)null,
          repo = repo,
          timestamp = DateTime.UtcNow
        });
      }
    }
    
    /// <summary>
    /// The isComplete = true event tells clients the run has ended; error carries any failure text.
    /// </summary>
    private async Task BroadcastScriptCompletion(string scriptPath, string repo, string output, string? error)
    {
      await hubContext.Clients.All.SendAsync("scriptOutput", new
      {
        scriptPath = scriptPath,
        output = output,
        isComplete = true,
        error = error,
        repo = repo,
        timestamp = DateTime.UtcNow
      });
    }

    /// <summary>
    /// Works on a snapshot of buffers that have text, then checks each key again because a run may
    /// have finished and removed its buffer in between.
    /// </summary>
    private static async Task ProcessScriptOutputBuffers(object? state)
    {
      var processesWithOutput = ScriptOutputBuffers.Where(kvp => 
        !string.IsNullOrEmpty(kvp.Value.GetBufferedOutput())).ToList();
      
      foreach (var kvp in processesWithOutput)
      {
        if (ScriptOutputBuffers.TryGetValue(kvp.Key, out var buffer))
        {
          var output = buffer.TakeBufferedOutput();
          if (!string.IsNullOrEmpty(output))
          {
            // We need to parse the repo from the key format "repo:scriptPath"
            var parts = kvp.Key.Split(':');
            // "project:scripts/build.sh" gives repo "project" and path "scripts/build.sh"; any
            // further colons are rejoined into the path, and a key without a colon falls back to
            // repo "project".
            var repo = parts.Length > 1 ? parts[0] : "project";
            var scriptPath = parts.Length > 1 ? string.Join(':', parts.Skip(1)) : kvp.Key;
            
            try
            {
              var hubContext = _serviceProvider?.GetService<IHubContext<SvelteChatHub>>();
              if (hubContext != null)
              {
                await hubContext.Clients.All.SendAsync("scriptOutput", new
                {
                  scriptPath = scriptPath,
                  output = output,
                  isComplete = false,
                  error = (string?)null,
                  repo = repo,
                  timestamp = DateTime.UtcNow
                });
              }
            }
            catch (Exception ex)
            {
              await Console.Error.WriteLineAsync($"Failed to send buffered script output: {ex.Message}");
            }
          }
        }
      }
    }

    /// <summary>
    /// Must be called during startup for timed output to reach clients.
    /// </summary>
    public static void SetServiceProvider(IServiceProvider provider)
    {
      _serviceProvider = provider;
    }
    
    // Method to cleanup timer when application shuts down
    public static void DisposeTimer()
    {
      // Stops the shared timer; without it, ticks continue for the process lifetime.
      ScriptOutputTimer?.Dispose();
    }
}

/// <summary>
/// Repo "skills" selects the .claude/skills folder; any other value resolves against the workspace
/// root.
/// </summary>
public class ExecuteScriptRequest
{
  public string ScriptPath { get; set; } = string.Empty;
  public string Repo { get; set; } = "project"; // Default to project repo
}

public class StopScriptRequest
{
  public string ScriptPath { get; set; } = string.Empty;
  public string Repo { get; set; } = "project"; // Default to project repo
}

/// <summary>
/// Thread-safe text accumulator shared by a run's reader tasks and the timer; every access goes
/// through the lock.
/// </summary>
internal class ScriptOutputBuffer
{
  private readonly System.Text.StringBuilder _outputBuffer = new();
  private readonly Lock _lock = new();
  
  public void AppendLine(string line)
  {
    lock (_lock)
    {
      _outputBuffer.Append(line);
      // Guarantees each appended entry ends in exactly one line break, whether or not the caller
      // included one.
      if (!line.EndsWith('\n'))
      {
        _outputBuffer.AppendLine();
      }
    }
  }
  
  public string GetBufferedOutput()
  {
    lock (_lock)
    {
      return _outputBuffer.ToString();
    }
  }
  
  public void Clear()
  {
    lock (_lock)
    {
      _outputBuffer.Clear();
    }
  }

  /// <summary>
  /// Reading and clearing under one lock means a line appended concurrently lands either in this
  /// result or in the next one, never in neither.
  /// </summary>
  public string TakeBufferedOutput()
  {
    lock (_lock)
    {
      var output = _outputBuffer.ToString();
      _outputBuffer.Clear();
      return output;
    }
  }
  
  public DateTime LastUpdate { get; set; } = DateTime.UtcNow;
}
