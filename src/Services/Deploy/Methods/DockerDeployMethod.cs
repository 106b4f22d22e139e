/*
 * Deploys a project to a remote host over SSH: it copies the sources with rsync, then builds and
 * runs a Docker image there, and records all output in a log file for each deploy. StartDeploy
 * marks the deploy as running under the shared lock and passes the work to a background task. That
 * task builds five shell commands and runs them in order through the local shell, streaming each
 * output line into one StringBuilder, CurrentOutput and the log file. StopDeploy cancels the run's
 * token, which makes the current step kill its process, and then stops the remote container.
 * GetCurrentOutputFromFileAsync and GetDeployTime read the log file back, and the status callback
 * reports deployStarted, deployStopped or deployFailed.
 */
using System.Diagnostics;
using System.Text;
using Code.Services.Deploy.Configurations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Code.Services.Deploy.Methods;

/// <summary>
/// One instance serves one named deploy configuration; its log path and instance id are fixed at
/// construction, while each start replaces the cancellation source with one for the new run.
/// </summary>
public class DockerDeployMethod : DeployMethod
{
    /// <summary>
    /// Generated once per object, so two instances built for the same deploy name still report
    /// different InstanceId values.
    /// </summary>
    private readonly Guid _instanceId = Guid.NewGuid();
    private readonly DockerDeployConfiguration _config;
    /// <summary>
    /// Guards IsRunning and the run's shared output; start, stop, the stream handlers and the
    /// end-of-run blocks all take it, so a stop cannot interleave with a start or with an output
    /// line being appended.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly string _outputDir;
    private readonly string _outputLogFile;
    private readonly string _projectRoot;
    /// <summary>
    /// Limit in bytes, compared against the log file's length, above which
    /// GetCurrentOutputFromFileAsync returns only the tail of the file.
    /// </summary>
    private const int MaxOutputLength = 100000;
    /// <summary>
    /// Belongs to the current run only; each start replaces it and StopDeploy cancels whatever it
    /// holds at that moment.
    /// </summary>
    private CancellationTokenSource? _deployCancellation;

    public DockerDeployMethod(string name, DockerDeployConfiguration config, string projectRoot, ILogger logger,
        Action<string, DeployMethod, string>? onStatusUpdated, DeploySettingsService deploySettingsService,
        IServiceProvider serviceProvider)
        : base(name, logger, onStatusUpdated, serviceProvider, deploySettingsService)
    {
        _config = config;
        _projectRoot = projectRoot;
        // Directory for the log files; it is created before the first write, either by the worker
        // or by the start-failure path.
        _outputDir = BrandService.GetConfigFilePath(projectRoot, "deploy");
        // One log file per deploy name, so a deploy named web writes web.log; a run rewrites it
        // with the full accumulated output at step boundaries and appends single lines in between.
        _outputLogFile = Path.Combine(_outputDir, $"{name}.log");
    }

    /// <summary>
    /// Stays the same for the object's lifetime, independent of the deploy name.
    /// </summary>
    public override string InstanceId => _instanceId.ToString();

    /// <summary>
    /// Returns at once; the deploy itself runs on a thread-pool task, so the lock is held only
    /// while the run is set up and deployStarted is reported.
    /// </summary>
    public override void StartDeploy()
    {
        lock (_lock)
        {
            // A second start while a run is active is ignored, not queued.
            if (IsRunning)
            {
                _logger.LogInformation("Docker deploy {Name} is already running", _name);
                return;
            }

            try
            {
                _logger.LogInformation("Starting docker deploy {Name} to host {Host}", _name, _config.Host);

                // LastTrigger is the zero point for the elapsed times printed after each step and
                // in the summary, and GetDeployTime returns it.
                LastTrigger = DateTime.UtcNow;
                IsRunning = true;
                // The field lets StopDeploy cancel this run, while the local copy captured by the
                // task keeps the run tied to its own token even if a later start replaces the
                // field.
                var cancellation = _deployCancellation = new CancellationTokenSource();

                // Notify start
                _onStatusUpdated?.Invoke(_name, this, "deployStarted");

                // Execute docker deployment asynchronously
                _ = Task.Run(async () =>
                {
                    // The worker handles and reports its own failures, so anything reaching this
                    // catch was raised inside the worker's catch blocks, for example by a throwing
                    // status callback.
                    try
                    {
                        await ExecuteDockerDeployAsync(cancellation.Token);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Docker deploy task failed for {Name}", _name);
                    }
                });
            }
            catch (Exception ex)
            {
                // Reached only if setting up the run throws, for example in the deployStarted
                // callback before the task is queued; the error then goes to CurrentOutput, the
                // log file and the broadcast channel before deployFailed is reported.
                _logger.LogError(ex, "Failed to start docker deploy {Name}", _name);
                IsRunning = false;
                
                // Write start failure to output file
                var failureMessage = $"ERROR: Failed to start docker deploy '{_name}': {ex.Message}\n{ex.StackTrace}";
                CurrentOutput = failureMessage;
                
                try
                {
                    // The directory may not exist yet when the very first start fails, because
                    // otherwise only the worker creates it.
                    Directory.CreateDirectory(_outputDir);
                    File.WriteAllText(_outputLogFile, failureMessage);
                }
                catch (Exception writeEx)
                {
                    _logger.LogWarning(writeEx, "Failed to write start failure to output file for docker deploy {Name}", _name);
                }
                
                // Broadcast start failure to monitoring channel
                try
                {
                    // GetService returns null when no EventBroadcastService is registered, so
                    // broadcasting is optional; the send runs on its own task so the lock held
                    // here is not kept across the await.
                    var eventBroadcast = _serviceProvider.GetService<EventBroadcastService>();
                    if (eventBroadcast != null)
                    {
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await eventBroadcast.BroadcastDeployOutputAsync(_name, failureMessage, true, ex.Message);
                            }
                            catch (Exception broadcastEx)
                            {
                                _logger.LogWarning(broadcastEx, "Failed to broadcast docker deploy start failure for {Name}", _name);
                            }
                        });
                    }
                }
                catch (Exception broadcastEx)
                {
                    _logger.LogWarning(broadcastEx, "Failed to broadcast docker deploy start failure for {Name}", _name);
                }
                
                // Sent while still inside the lock and after IsRunning is already false, so a
                // callback that reads IsRunning sees the stopped state.
                _onStatusUpdated?.Invoke(_name, this, "deployFailed");
            }
        }
    }

    /// <summary>
    /// Builds the full command list first, then runs it step by step; success ends with
    /// deployStopped, any failure with deployFailed, and a requested cancellation ends silently
    /// because StopDeploy handles the state and the report.
    /// </summary>
    private async Task ExecuteDockerDeployAsync(CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(_outputDir);

            // Create the docker deployment commands
            var commands = new List<string>();
            // Accumulates the whole run's text; CurrentOutput is set to a fresh snapshot of it
            // after each change, except in the failure path, which appends to CurrentOutput
            // directly.
            var outputBuilder = new StringBuilder();
            
            // Add initial debug information
            outputBuilder.AppendLine("=== Docker Deploy Debug Information ===");
            outputBuilder.AppendLine($"Timestamp: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
            outputBuilder.AppendLine($"Deploy Name: {_name}");
            outputBuilder.AppendLine($"Host: {_config.Host}");
            outputBuilder.AppendLine($"Username: {_config.Username}");
            outputBuilder.AppendLine($"SSH Port: {_config.SshPort}");
            outputBuilder.AppendLine($"Image Name: {_config.ImageName}");
            outputBuilder.AppendLine($"Container Name: {_config.ContainerName}");
            outputBuilder.AppendLine($"Local Source Path: {_config.LocalSourcePath}");
            outputBuilder.AppendLine($"Remote Work Dir: {_config.RemoteWorkDir}");
            outputBuilder.AppendLine($"Dockerfile Path: {_config.DockerfilePath}");
            outputBuilder.AppendLine($"Build Context: {_config.BuildContext}");
            outputBuilder.AppendLine($"Pull Latest Image: {_config.PullLatestImage}");
            outputBuilder.AppendLine($"Remove Existing Container: {_config.RemoveExistingContainer}");
            outputBuilder.AppendLine("=========================================");
            // Published before any command runs, so a viewer polling CurrentOutput sees the
            // configuration at once; the log file is first written when step 1 starts.
            CurrentOutput = outputBuilder.ToString();

            // Build SSH command
            var sshArgs = new List<string>();
            // Port 22 is the ssh default, so -p is added only for other ports; port 2222 with key
            // path k gives ssh -p 2222 -i "k" user@host, while with neither option the command is
            // ssh followed by two spaces, which the shell ignores.
            if (_config.SshPort != 22) sshArgs.Add($"-p {_config.SshPort}");
            if (!string.IsNullOrEmpty(_config.SshKeyPath)) sshArgs.Add($"-i \"{_config.SshKeyPath}\"");
            var sshCommand = $"ssh {string.Join(" ", sshArgs)} {_config.Username}@{_config.Host}";

            // 1. Test SSH connection
            var testSshCommand = $"{sshCommand} \"echo 'SSH connection successful'\"";
            // Step 1 runs a harmless echo, so connection or login problems show up as a failing
            // first step before anything is copied.
            commands.Add(testSshCommand);

            // 2. Check if Docker is installed and accessible
            var checkDockerCommand = $"{sshCommand} \"docker --version && echo 'Docker is available'\"";
            // If docker is missing remotely, the && skips the echo and the non-zero status ends
            // step 2.
            commands.Add(checkDockerCommand);

            // 3. Ensure remote directory exists
            var mkdirCommand = $"{sshCommand} \"mkdir -p {_config.RemoteWorkDir} && echo 'Created remote directory: {_config.RemoteWorkDir}'\"";
            // mkdir -p succeeds whether or not the directory exists, so repeated deploys reuse the
            // same remote directory.
            commands.Add(mkdirCommand);

            // 4. Copy local source to remote using rsync - exclude MelreVex directory
            var localSourcePath = Path.GetFullPath(_config.LocalSourcePath, _projectRoot);
            outputBuilder.AppendLine($"Local source path resolved to: {localSourcePath}");
            CurrentOutput = outputBuilder.ToString();
            
            // The current brand's folder is always excluded together with .git and node_modules;
            // ExcludePaths adds more patterns after these.
            var brandFolderName = BrandService.Current.CurrentBrand.FolderName;
            var rsyncCommand = $"rsync -avz --exclude='.git' --exclude='node_modules' --exclude='{brandFolderName}'";
            foreach (var excludePath in _config.ExcludePaths) rsyncCommand += $" --exclude='{excludePath}'";
            // rsync is given the custom port or key only when there is one, and otherwise uses
            // plain ssh; the trailing slash on the local path copies the directory's contents into
            // RemoteWorkDir rather than creating a subdirectory.
            if (sshArgs.Count > 0) rsyncCommand += $" -e 'ssh {string.Join(" ", sshArgs)}'";
            rsyncCommand += $" \"{localSourcePath}/\" {_config.Username}@{_config.Host}:{_config.RemoteWorkDir}/";
            commands.Add(rsyncCommand);

            // 5. Build docker commands to run remotely with enhanced debugging
            var dockerCommands = new List<string>();
            
            // Check if Dockerfile exists
            dockerCommands.Add($"ls -la {_config.RemoteWorkDir}/{_config.DockerfilePath} || echo 'Dockerfile not found at {_config.RemoteWorkDir}/{_config.DockerfilePath}'");
            
            // Pull base image if requested
            if (_config.PullLatestImage)
            {
                dockerCommands.Add($"echo 'Pulling latest image: {_config.ImageName}'");
                // Pulls ImageName, the same tag the build step writes, and only when
                // PullLatestImage is set.
                dockerCommands.Add($"docker pull {_config.ImageName}");
            }

            // Remove existing container if requested
            if (_config.RemoveExistingContainer && !string.IsNullOrEmpty(_config.ContainerName))
            {
                dockerCommands.Add($"echo 'Removing existing container: {_config.ContainerName}'");
                dockerCommands.Add($"docker rm -f {_config.ContainerName} 2>&1 || echo 'No existing container to remove'");
            }

            // List build context contents for debugging
            dockerCommands.Add("echo 'Build context contents:'");
            // Lists BuildContext relative to RemoteWorkDir, because the combined remote script
            // begins with a cd into that directory.
            dockerCommands.Add($"ls -la {_config.RemoteWorkDir}/{_config.BuildContext}");

            // Build Docker image with verbose output
            var dockerBuildCommand = $"docker build -t {_config.ImageName}";
            // Each BuildArgs entry becomes one quoted option, so VERSION=1 turns into --build-arg
            // "VERSION=1".
            if (_config.BuildArgs.Any())
            {
                dockerCommands.Add($"echo 'Build args: {string.Join(", ", _config.BuildArgs)}'");
                foreach (var buildArg in _config.BuildArgs) dockerBuildCommand += $" --build-arg \"{buildArg}\"";
            }
            // The -f path and the context are both resolved on the remote side, relative to
            // RemoteWorkDir.
            dockerBuildCommand += $" -f {_config.DockerfilePath} {_config.BuildContext}";
            dockerCommands.Add($"echo 'Building Docker image: {dockerBuildCommand}'");
            dockerCommands.Add(dockerBuildCommand);

            // List images after build for verification
            dockerCommands.Add($"docker images {_config.ImageName} --format \"{{{{.ID}}}}\" | head -n1");

            // Run Docker container with debugging
            var dockerRunCommand = "docker run -d";
            
            // Add environment variables
            foreach (var env in _config.EnvironmentVariables) dockerRunCommand += $" -e {env}";

            // Add port mappings
            foreach (var portMapping in _config.PortMappings) dockerRunCommand += $" -p {portMapping.Key}:{portMapping.Value}";

            // Add volume mappings
            foreach (var volumeMapping in _config.VolumeMappings) dockerRunCommand += $" -v \"{volumeMapping.Key}\":\"{volumeMapping.Value}\"";

            // Add container name
            if (!string.IsNullOrEmpty(_config.ContainerName)) dockerRunCommand += $" --name {_config.ContainerName}";

            // Options must come before the image name, so ImageName is appended last; env A=1,
            // mapping 8080 to 80 and name web give docker run -d -e A=1 -p 8080:80 --name web
            // followed by the image.
            dockerRunCommand += $" {_config.ImageName}";
            dockerCommands.Add($"echo 'Running Docker container: {dockerRunCommand}'");
            dockerCommands.Add(dockerRunCommand);

            // Enhanced status checks and debugging
            if (!string.IsNullOrEmpty(_config.ContainerName))
            {
                // Check if container is running
                dockerCommands.Add("echo 'Checking container status:'");
                // These checks run only when a container name is set, because every filter, logs
                // and inspect command below targets the container by that name.
                dockerCommands.Add($"docker ps -a --filter name={_config.ContainerName}");
                
                // Check container logs for errors (even if just started)
                dockerCommands.Add($"docker logs {_config.ContainerName} 2>&1 || echo 'No logs available yet'");
                
                // Wait a moment for container to start up
                dockerCommands.Add("sleep 5");
                
                // Check container status again after delay
                dockerCommands.Add("echo 'Container status after 5 seconds:'");
                // The \t in the C# literal becomes a real tab inside docker's table format; the ||
                // echo runs only if docker ps itself fails, not when no container matches.
                dockerCommands.Add($"docker ps --filter name={_config.ContainerName} --format 'table {{{{.Names}}}}\t{{{{.Status}}}}\t{{{{.Ports}}}}' || echo 'Container not running'");
                
                // Check if container is accessible via network
                dockerCommands.Add($"CONTAINER_IP=$(docker inspect -f '{{{{range .NetworkSettings.Networks}}}}{{{{.IPAddress}}}}{{{{end}}}}' {_config.ContainerName} 2>/dev/null || echo 'N/A')");
                dockerCommands.Add($"echo 'Container IP: $CONTAINER_IP'");
                
                // Try to connect internally using localhost
                if (_config.PortMappings.Any())
                {
                    // Only the first port mapping is probed, through its key, which is the host
                    // side of the -p key:value built above, so curl targets the published port on
                    // the remote host itself.
                    var firstPortMapping = _config.PortMappings.First();
                    dockerCommands.Add($"echo 'Attempting to check health at http://localhost:{firstPortMapping.Key}{_config.HealthCheckPath}'");
                    // -f turns an HTTP error into a non-zero exit and --max-time caps the probe at
                    // 10 seconds; either way, the || echo keeps a failed probe from failing the
                    // deploy.
                    dockerCommands.Add($"curl -f -s --max-time 10 http://localhost:{firstPortMapping.Key}{_config.HealthCheckPath} || echo 'Health check failed or not accessible'");
                }
            }

            // Combine docker commands into SSH
            var dockerCombined = string.Join(" && ", dockerCommands);
            // The remote part becomes one ssh call as step 5; everything is joined with &&, so the
            // first unguarded command that fails, such as docker build or docker run, stops the
            // rest and makes the step's exit code non-zero.
            var dockerSshCommand = $"{sshCommand} \"cd {_config.RemoteWorkDir} && {dockerCombined}\"";
            commands.Add(dockerSshCommand);

            // Execute commands sequentially with enhanced error handling
            for (var i = 0; i < commands.Count; i++)
            {
                // Checked before each step, so a stop between steps never starts the next command.
                cancellationToken.ThrowIfCancellationRequested();
                var command = commands[i];
                // Steps are numbered from 1 out of the five commands built above, so the rsync
                // step prints Step 4/5.
                outputBuilder.AppendLine($"\n=== Step {i + 1}/{commands.Count} ===");
                outputBuilder.AppendLine($"Command: {command}");
                outputBuilder.AppendLine($"Timestamp: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
                CurrentOutput = outputBuilder.ToString();
                // Rewriting the whole snapshot at each step start keeps the file complete; the
                // handlers below only append lines between these rewrites.
                await File.WriteAllTextAsync(_outputLogFile, CurrentOutput);

                // Each step runs through the local shell; on non-Windows, inner double quotes are
                // escaped so the command survives being wrapped in bash -c, while cmd /c receives
                // it unescaped.
                var processInfo = new ProcessStartInfo
                {
                    FileName = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) ? "cmd.exe" : "/bin/bash",
                    Arguments = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) ? $"/c \"{command}\"" : $"-c \"{command.Replace("\"", "\\\"")}\"",
                    WorkingDirectory = _projectRoot,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };

                // These two hold only this step's output and feed the failure report, while
                // outputBuilder holds the whole run.
                var localOutputBuilder = new StringBuilder();
                var errorBuilder = new StringBuilder();

                using (var process = new Process())
                {
                    process.StartInfo = processInfo;
                    process.EnableRaisingEvents = true;

                    process.OutputDataReceived += (sender, e) =>
                    {
                        // A null Data marks the end of the stream and is skipped.
                        if (e.Data != null)
                        {
                            var line = e.Data;
                            string logEntry;
                            // Output events arrive on thread-pool threads, possibly for both
                            // streams at once, so the shared builders and CurrentOutput are
                            // changed under the lock, and the file append happens after it is
                            // released.
                            lock (_lock)
                            {
                                localOutputBuilder.AppendLine(line);
                                outputBuilder.AppendLine($"STDOUT: {line}");
                                CurrentOutput = outputBuilder.ToString();
                                logEntry = $"STDOUT: {line}\n";
                            }
                            // Write output to log file immediately
                            try
                            {
                                // A failed append is only logged so it cannot abort the step; the
                                // next full rewrite restores the file from outputBuilder.
                                File.AppendAllText(_outputLogFile, logEntry);
                            }
                            catch (Exception logEx)
                            {
                                _logger.LogWarning(logEx, "Failed to write STDOUT to log file");
                            }
                        }
                    };

                    process.ErrorDataReceived += (sender, e) =>
                    {
                        if (e.Data != null)
                        {
                            var line = e.Data;
                            string logEntry;
                            lock (_lock)
                            {
                                localOutputBuilder.AppendLine($"ERROR: {line}");
                                outputBuilder.AppendLine($"STDERR: {line}");
                                CurrentOutput = outputBuilder.ToString();
                                // stderr is also kept on its own, so the failure message can quote
                                // just the error text.
                                errorBuilder.AppendLine(line);
                                logEntry = $"STDERR: {line}\n";
                            }
                            // Write output to log file immediately
                            try
                            {
                                File.AppendAllText(_outputLogFile, logEntry);
                            }
                            catch (Exception logEx)
                            {
                                _logger.LogWarning(logEx, "Failed to write STDERR to log file");
                            }
                        }
                    };

                    try
                    {
                        // Both asynchronous reads must begin after Start and before waiting, or
                        // the handlers never fire and nothing is captured.
                        process.Start();
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();

                        // Add timeout protection
                        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(_config.Timeout), cancellationToken);
                        // The timeout applies per step, in seconds from the config; the delay also
                        // ends when the token is cancelled, which wakes WhenAny at once on a stop.
                        var processTask = process.WaitForExitAsync();
                        
                        // WhenAny does not throw for a cancelled delay; it only returns that task,
                        // so the check below is what ends the run.
                        var completedTask = await Task.WhenAny(processTask, timeoutTask);
                        
                        // Stopped by StopDeploy: end the step's process and this run
                        if (cancellationToken.IsCancellationRequested)
                        {
                            // Kill(true) ends the whole process tree, including the ssh or rsync
                            // child the shell started, before the OperationCanceledException is
                            // raised.
                            process.Kill(true);
                            cancellationToken.ThrowIfCancellationRequested();
                        }

                        // Reached only when the timeout expired without a stop request.
                        if (completedTask == timeoutTask)
                        {
                            outputBuilder.AppendLine($"\nCommand timed out after {_config.Timeout} seconds!");
                            CurrentOutput = outputBuilder.ToString();
                            
                            try
                            {
                                process.Kill(true);
                                // Waiting after the kill makes sure the process has exited before
                                // the exception leaves the using block.
                                await process.WaitForExitAsync(); // Wait for kill to complete
                            }
                            catch (Exception killEx)
                            {
                                outputBuilder.AppendLine($"Failed to kill timed out process: {killEx.Message}");
                                CurrentOutput = outputBuilder.ToString();
                            }
                            
                            // A plain Exception rather than a TimeoutException, so the catch below
                            // still adds its PROCESS EXCEPTION block before rethrowing.
                            throw new Exception($"Command timed out after {_config.Timeout} seconds: {command}");
                        }
                        
                        // Already finished at this point; awaiting it rethrows if the wait itself
                        // failed.
                        await processTask; // Ensure process has completed
                        
                        outputBuilder.AppendLine($"\nProcess completed with exit code: {process.ExitCode}");
                        // Measured from LastTrigger, so this is the time since the deploy began,
                        // growing from step to step, not the duration of this step alone.
                        outputBuilder.AppendLine($"Process execution time: {(DateTime.UtcNow - LastTrigger).TotalSeconds:F2} seconds");
                        CurrentOutput = outputBuilder.ToString();

                        // Any non-zero exit ends the deploy; remote commands guarded with || echo
                        // never cause this through their own failure.
                        if (process.ExitCode != 0)
                        {
                            // Enhanced error information
                            outputBuilder.AppendLine($"\n=== COMMAND FAILED ===");
                            outputBuilder.AppendLine($"Exit Code: {process.ExitCode}");
                            outputBuilder.AppendLine($"Command: {command}");
                            outputBuilder.AppendLine($"Error Output:\n{errorBuilder}");
                            outputBuilder.AppendLine($"Full Output:\n{localOutputBuilder}");
                            CurrentOutput = outputBuilder.ToString();
                            await File.WriteAllTextAsync(_outputLogFile, CurrentOutput);
                            
                            // For example, step 5 exiting with 1 gives Step 5 failed with exit
                            // code 1, followed by the captured stderr.
                            var errorMessage = $"Step {i + 1} failed with exit code {process.ExitCode}: {errorBuilder}";
                            throw new Exception($"Docker deployment failed: {errorMessage}");
                        }
                        
                        outputBuilder.AppendLine($"=== Step {i + 1} completed successfully ===");
                        CurrentOutput = outputBuilder.ToString();
                        await File.WriteAllTextAsync(_outputLogFile, CurrentOutput);
                    }
                    catch (Exception procEx) when (!(procEx is TimeoutException or OperationCanceledException))
                    {
                        outputBuilder.AppendLine($"\n=== PROCESS EXCEPTION ===");
                        outputBuilder.AppendLine($"Exception: {procEx.GetType().Name}");
                        outputBuilder.AppendLine($"Message: {procEx.Message}");
                        outputBuilder.AppendLine($"Command: {command}");
                        outputBuilder.AppendLine($"Stack Trace: {procEx.StackTrace}");
                        CurrentOutput = outputBuilder.ToString();
                        await File.WriteAllTextAsync(_outputLogFile, CurrentOutput);
                        throw;
                    }
                }
            }

            // Perform final health check if container name is specified
            if (!string.IsNullOrEmpty(_config.ContainerName))
            {
                // Runs only after all five steps succeeded and a container name is set; its result
                // is added to the output but never changes the SUCCESS status.
                outputBuilder.AppendLine($"\n=== FINAL CONTAINER STATUS ===");
                await PerformFinalHealthCheck(outputBuilder);
            }

            outputBuilder.AppendLine($"\n=== DEPLOYMENT SUMMARY ===");
            outputBuilder.AppendLine($"Status: SUCCESS");
            // Always five here, since reaching the summary means every command in the list
            // completed.
            outputBuilder.AppendLine($"Total Steps Completed: {commands.Count}");
            outputBuilder.AppendLine($"Completion Time: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
            outputBuilder.AppendLine($"Total Duration: {(DateTime.UtcNow - LastTrigger).TotalSeconds:F2} seconds");
            
            if (!string.IsNullOrEmpty(_config.ContainerName))
            {
                outputBuilder.AppendLine($"Container Name: {_config.ContainerName}");
                outputBuilder.AppendLine($"Image Name: {_config.ImageName}");
            }
            outputBuilder.AppendLine($"=========================");
            
            CurrentOutput = outputBuilder.ToString();
            await File.WriteAllTextAsync(_outputLogFile, CurrentOutput);

            // Clearing IsRunning and reporting deployStopped under the lock keeps StopDeploy or
            // StartDeploy from acting on a half-finished transition.
            lock (_lock)
            {
                IsRunning = false;
                _logger.LogInformation("Docker deploy {Name} completed successfully", _name);

                _onStatusUpdated?.Invoke(_name, this, "deployStopped");
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // StopDeploy has ended this run and reported it
        }
        catch (Exception ex)
        {
            // Every other failure lands here, including a failed step, a timeout, or an
            // OperationCanceledException raised without a stop request.
            _logger.LogError(ex, "Error executing docker deploy {Name}", _name);
            
            // Add detailed failure information
            var failureBuilder = new StringBuilder();
            failureBuilder.AppendLine($"\n=== DEPLOYMENT FAILED ===");
            failureBuilder.AppendLine($"Status: FAILED");
            failureBuilder.AppendLine($"Exception Type: {ex.GetType().Name}");
            failureBuilder.AppendLine($"Error Message: {ex.Message}");
            failureBuilder.AppendLine($"Failure Time: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
            // Uses the text before the first colon when the message mentions Step, and Unknown
            // otherwise.
            failureBuilder.AppendLine($"Failed Step: {(ex.Message.Contains("Step") ? ex.Message.Split(':')[0] : "Unknown")}");
            
            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                failureBuilder.AppendLine($"Stack Trace (first 5 lines):");
                // Keeps only the first five stack lines, each trimmed, so the summary stays short.
                foreach (var stackLine in ex.StackTrace.Split('\n').Take(5))
                    failureBuilder.AppendLine($"  {stackLine.Trim()}");
            }
            
            failureBuilder.AppendLine($"========================");
            
            // Update current output with failure information
            bool shouldBroadcast;
            string finalOutput;
            lock (_lock)
            {
                // Appended to CurrentOutput instead of outputBuilder, so the failure block follows
                // whatever snapshot was published last.
                CurrentOutput += failureBuilder.ToString();
                finalOutput = CurrentOutput;
                shouldBroadcast = true;
            }
            
            // Write error to output file for caching
            try
            {
                // Rewrites the file with the full output plus the failure block, so the file
                // matches CurrentOutput.
                await File.WriteAllTextAsync(_outputLogFile, finalOutput);
            }
            catch (Exception writeEx)
            {
                _logger.LogWarning(writeEx, "Failed to write error output to log file for docker deploy {Name}", _name);
            }

            // Ended only once its output is in the file, which the status of a stopped deploy reads
            lock (_lock)
            {
                IsRunning = false;
            }

            // Broadcast the complete failure information if monitoring is enabled
            if (shouldBroadcast)
            {
                try
                {
                    // The broadcast carries only a one-line summary, not the full output, and runs
                    // on its own task so a slow or failing channel cannot delay the deployFailed
                    // report.
                    var eventBroadcast = _serviceProvider.GetService<EventBroadcastService>();
                    if (eventBroadcast != null)
                    {
                        var errorSummary = $"Docker deploy '{_name}' failed: {ex.Message}";
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await eventBroadcast.BroadcastDeployOutputAsync(_name, errorSummary, true, ex.Message);
                            }
                            catch (Exception broadcastEx)
                            {
                                _logger.LogWarning(broadcastEx, "Failed to broadcast docker deploy error for {Name}", _name);
                            }
                        });
                    }
                }
                catch (Exception broadcastEx)
                {
                    _logger.LogWarning(broadcastEx, "Failed to broadcast docker deploy error for {Name}", _name);
                }
            }

            // Comes after the file write and the IsRunning reset, so listeners that read the file
            // or the state see the final values.
            _onStatusUpdated?.Invoke(_name, this, "deployFailed");
        }
    }

    /// <summary>
    /// Runs one more ssh call with diagnostic commands and appends everything to the caller's
    /// buffer with a HEALTH_CHECK prefix; unlike the steps, it has no timeout and ignores
    /// cancellation, and errors become output lines instead of exceptions.
    /// </summary>
    private async Task PerformFinalHealthCheck(StringBuilder outputBuilder)
    {
        try
        {
            outputBuilder.AppendLine("Performing final container health check...");
            
            // Build health check command
            var sshArgs = new List<string>();
            // Builds the same ssh prefix as the deploy steps.
            if (_config.SshPort != 22) sshArgs.Add($"-p {_config.SshPort}");
            if (!string.IsNullOrEmpty(_config.SshKeyPath)) sshArgs.Add($"-i \"{_config.SshKeyPath}\"");
            var sshCommand = $"ssh {string.Join(" ", sshArgs)} {_config.Username}@{_config.Host}";
            
            // Comprehensive health check
            var healthCheckCommands = new List<string>
            {
                $"echo '=== Container Information ==='",
                $"docker inspect {_config.ContainerName} --format '{{{{json .}}}}' 2>/dev/null || echo 'Container not found'",
                $"echo '=== Container Status ==='",
                $"docker ps --filter name={_config.ContainerName} --format 'table {{{{.Names}}}}\t{{{{.Status}}}}\t{{{{.Ports}}}}\t{{{{.Status}}}}'",
                $"echo '=== Recent Container Logs (last 20 lines) ==='",
                $"docker logs --tail 20 {_config.ContainerName} 2>&1 || echo 'No logs available'",
                $"echo '=== Docker System Info ==='",
                $"docker system df",
                $"echo '=== Available Disk Space ==='",
                $"df -h | grep -E '^/dev/' || echo 'No disk info available'"
            };
            
            // Joined with &&, so an unguarded command that fails, such as docker system df, skips
            // the remaining diagnostics and gives a non-zero exit code that is only reported as
            // text.
            var healthCheckCommand = $"{sshCommand} \"{string.Join(" && ", healthCheckCommands)}\"";
            
            var processInfo = new ProcessStartInfo
            {
                FileName = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) ? "cmd.exe" : "/bin/bash",
                Arguments = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) ? $"/c \"{healthCheckCommand}\"" : $"-c \"{healthCheckCommand.Replace("\"", "\\\"")}\"",
                WorkingDirectory = _projectRoot,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            
            using (var process = new Process())
            {
                process.StartInfo = processInfo;
                var healthOutputBuilder = new StringBuilder();
                
                process.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        healthOutputBuilder.AppendLine(e.Data);
                        // The lock is needed because outputBuilder is the run-wide buffer and is
                        // also published to CurrentOutput here.
                        lock (_lock)
                        {
                            outputBuilder.AppendLine($"HEALTH_CHECK: {e.Data}");
                            CurrentOutput = outputBuilder.ToString();
                        }
                    }
                };
                
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        healthOutputBuilder.AppendLine($"HEALTH_CHECK_ERROR: {e.Data}");
                        lock (_lock)
                        {
                            outputBuilder.AppendLine($"HEALTH_CHECK_ERROR: {e.Data}");
                            CurrentOutput = outputBuilder.ToString();
                        }
                    }
                };
                
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Waits with no time limit; the caller writes its summary only after this returns.
                await process.WaitForExitAsync();
                
                if (process.ExitCode != 0)
                {
                    outputBuilder.AppendLine($"Health check failed with exit code {process.ExitCode}");
                }
                else
                {
                    outputBuilder.AppendLine($"Health check completed successfully");
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, for example from Process.Start, becomes one output line, so the
            // deploy still ends as SUCCESS.
            outputBuilder.AppendLine($"Failed to perform health check: {ex.Message}");
        }
    }

    /// <summary>
    /// Does nothing when no run is active; otherwise it cancels the worker and, if a container name
    /// is set, stops and removes the remote container, blocking until that finishes while the lock
    /// is held, and only then marks the run stopped.
    /// </summary>
    public override void StopDeploy()
    {
        lock (_lock)
        {
            if (!IsRunning) return;

            _logger.LogInformation("Stopping docker deploy {Name}", _name);
            // Cancelling makes the worker's current step kill its process and leave through its
            // silent cancellation catch.
            _deployCancellation?.Cancel();

            try
            {
                // Stop the Docker container on remote host
                if (!string.IsNullOrEmpty(_config.ContainerName))
                {
                    var sshArgs = new List<string>();
                    if (_config.SshPort != 22) sshArgs.Add($"-p {_config.SshPort}");
                    if (!string.IsNullOrEmpty(_config.SshKeyPath)) sshArgs.Add($"-i \"{_config.SshKeyPath}\"");
                    var sshCommand = $"ssh {string.Join(" ", sshArgs)} {_config.Username}@{_config.Host}";

                    // Because of the &&, docker rm runs only if docker stop succeeded.
                    var stopContainerCommand =
                        $"{sshCommand} \"docker stop {_config.ContainerName} && docker rm {_config.ContainerName}\"";
                    var processInfo = new ProcessStartInfo
                    {
                        FileName =
                            System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices
                                .OSPlatform.Windows)
                                ? "cmd.exe"
                                : "/bin/bash",
                        Arguments =
                            System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime
                                .InteropServices.OSPlatform.Windows)
                                ? $"/c \"{stopContainerCommand}\""
                                : $"-c \"{stopContainerCommand.Replace("\"", "\\\"")}\"",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    // The exit code is not inspected, so the deploy is marked stopped whatever the
                    // remote result was.
                    using (var process = new Process())
                    {
                        process.StartInfo = processInfo;
                        process.Start();
                        process.WaitForExit();
                    }
                }

                IsRunning = false;
                _onStatusUpdated?.Invoke(_name, this, "deployStopped");
            }
            catch (Exception ex)
            {
                // If starting the stop process throws, IsRunning stays true and no deployStopped
                // is sent, although the worker's token has already been cancelled.
                _logger.LogError(ex, "Error stopping docker deploy {Name}", _name);
            }
        }
    }

    public override void RestartDeploy()
    {
        // StopDeploy blocks until the remote stop returns; the fixed two-second pause then comes
        // before the new start, which would be ignored if IsRunning were still true.
        StopDeploy();
        Thread.Sleep(2000); // Wait a bit before starting again
        StartDeploy();
    }

    /// <summary>
    /// Reads the log back for display; files up to 100,000 bytes are returned whole, and larger
    /// ones come back as a marker line plus roughly their last 100,000 bytes.
    /// </summary>
    public override async Task<string> GetCurrentOutputFromFileAsync()
    {
        try
        {
            if (File.Exists(_outputLogFile))
            {
                var fileInfo = new FileInfo(_outputLogFile);
                if (fileInfo.Length <= MaxOutputLength)
                    // File is small enough, read the entire file
                    return await File.ReadAllTextAsync(_outputLogFile);

                // File is too large, read only the last MaxOutputLength characters
                await using var stream = new FileStream(_outputLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var buffer = new byte[MaxOutputLength];
                // The file is longer than MaxOutputLength here, so this is always MaxOutputLength;
                // a 250,000-byte file is read from byte 150,000 to its end.
                var bytesToRead = Math.Min(MaxOutputLength, (int)fileInfo.Length);

                // Seek to the position where we want to start reading
                stream.Seek(-bytesToRead, SeekOrigin.End);

                // ReadAsync may return fewer bytes than requested, so only bytesRead bytes are
                // decoded.
                var bytesRead = await stream.ReadAsync(buffer, 0, bytesToRead);
                // The cut can fall inside a multi-byte character, which then decodes as a
                // replacement character; the trim below drops that first partial line when a
                // newline follows.
                var content = Encoding.UTF8.GetString(buffer, 0, bytesRead);

                // Find the first newline to avoid cutting off mid-line
                var firstNewlineIndex = content.IndexOf('\n');
                // Drops the partial first line, so for content abc, newline, def the newline at
                // index 3 leaves def; a newline at index 0 or as the last character leaves the
                // text unchanged.
                if (firstNewlineIndex > 0 && firstNewlineIndex < content.Length - 1)
                    content = content.Substring(firstNewlineIndex + 1);

                return "[...output truncated - showing last 100KB...]\n" + content;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read output file for docker deploy {Name}", _name);
        }

        // Empty both when no log exists yet and when reading failed.
        return string.Empty;
    }

    public override DateTime? GetDeployTime()
    {
        // Prefers the UTC start time of this instance's last run; when none has started, it falls
        // back to the log file's last write time, which File.GetLastWriteTime returns in local
        // time.
        if (LastTrigger != default) return LastTrigger;

        try
        {
            if (File.Exists(_outputLogFile)) return File.GetLastWriteTime(_outputLogFile);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get deploy time for docker deploy {Name}", _name);
        }

        return null;
    }


    /// <summary>
    /// Stops any active run, including its remote container; StopDeploy returns early when nothing
    /// runs and logs its own errors, so this catch covers what escapes it, such as the Cancel call
    /// outside its try.
    /// </summary>
    public override void Dispose()
    {
        try
        {
            StopDeploy();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing docker deploy manager for {Name}", _name);
        }
    }
}
