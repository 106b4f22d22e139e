using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Code.Services;
using Microsoft.AspNetCore.Mvc;

namespace Code.Controllers;

[ApiController]
[Route("api/[controller]")]
public class CommandController : ControllerBase
{
	/// <summary>
	/// Shared by all requests because controller instances are per request. Keys are
	/// "ChatId:Command", e.g. chat 5 running "/build.sh" gives "5:/build.sh". StopCommand must
	/// build the key the same way to find the entry.
	/// </summary>
	private static readonly ConcurrentDictionary<string, Process> RunningProcesses = new();
	private readonly EventBroadcastService _eventBroadcastService;
	private readonly ILogger<CommandController> _logger;
	private readonly ServerSoundService _serverSoundService;
	private readonly SourceService _sourceService;
	private readonly WorkspaceService _workspaceService;

	static CommandController()
	{
		// Register encoding provider to support Windows-1251 and other encodings
		// on systems where they might not be included by default
		try
		{
			// Encoding.GetEncoding(1251) and GetEncoding(866), which ConvertBytesToText uses,
			// throw unless a code-pages provider is registered.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}
		catch (Exception)
		{
		}
	}

	public CommandController(ILogger<CommandController> logger, EventBroadcastService eventBroadcastService,
		WorkspaceService workspaceService, ServerSoundService serverSoundService, SourceService sourceService)
	{
		_logger = logger;
		_eventBroadcastService = eventBroadcastService;
		_workspaceService = workspaceService;
		_serverSoundService = serverSoundService;
		_sourceService = sourceService;
	}

	[HttpPost("execute")]
	public async Task<IActionResult> ExecuteCommand([FromBody] ExecuteCommandRequest request)
	{
		// Lock source updates during command execution to prevent repository updates
		// which could disrupt running commands or mess up file modifications
		using (_sourceService.LockSourceUpdates())
		{
			// The lock from LockSourceUpdates is disposed only when this method returns, so it
			// spans the whole script run, including the wait for exit.
			_logger.LogInformation("Locked source updates for command execution: {Command}", request.Command);

			try
			{
				_logger.LogInformation("Executing command: {Command}", request.Command);

				// An empty command fails the StartsWith check, so the whitespace test only matters
				// for strings that begin with '/'.
				if (!request.Command.StartsWith('/') || string.IsNullOrWhiteSpace(request.Command))
					return BadRequest(new { success = false, error = "Invalid command format. Commands must start with '/'" });

				// "/build.sh " becomes "build.sh". A bare "/" gives an empty name, and that path
				// is the commands folder itself, which File.Exists rejects.
				var commandName = request.Command.Substring(1).Trim();
				var workspacePath = _workspaceService.GetWorkspacePath();
				var commandsPath = Path.Combine(workspacePath, ".code", "commands");

				string? scriptPath = null;

				// Try exact match with the file name
				var exactPath = Path.Combine(commandsPath, commandName);
				// Only the exact file name with its extension is accepted here. Update and delete
				// also try known extensions. IsInsideDirectory rejects names such as "../x" that
				// resolve outside the commands folder.
				if (System.IO.File.Exists(exactPath) && IsInsideDirectory(exactPath, commandsPath))
				{
					scriptPath = exactPath;
				}

				if (string.IsNullOrEmpty(scriptPath))
					return BadRequest(new { success = false, error = $"Command '{request.Command}' not found" });

				// Check if this is a markdown file - handle specially
				if (Path.GetExtension(scriptPath).ToLower() == ".md")
				{
					try
					{
						var output = await System.IO.File.ReadAllTextAsync(scriptPath);

						_logger.LogInformation("Executing markdown command: {Command}", request.Command);

						// Broadcast the command output immediately for markdown commands
						_ = _eventBroadcastService.BroadcastCommandOutputAsync(request.ChatId, request.Command, output, true, string.Empty);

						// Play complete sound after command execution (if enabled)
						if (_serverSoundService.IsServerSidePlaybackEnabled())
						{
							// Not awaited, so the response does not wait for playback.
							_ = _serverSoundService.PlaySoundAsync("complete");
						}

						return Ok(new { success = true, output, error = (object?)null, executionTime = 0 });
					}
					catch (Exception ex)
					{
						_logger.LogError(ex, "Failed to read markdown file: {ScriptPath}", scriptPath);
						return StatusCode(500, new { success = false, error = "Failed to read markdown command file" });
					}
				}

				// Create process info for the script
				var processStartInfo = new ProcessStartInfo
				{
					FileName = GetExecutableForScript(scriptPath!),
					Arguments = GetScriptArguments(scriptPath!),
					WorkingDirectory = workspacePath,
					UseShellExecute = false,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					CreateNoWindow = true,
					WindowStyle = ProcessWindowStyle.Hidden
				};

				// Explicitly set output encoding to handle Cyrillic
				processStartInfo.StandardOutputEncoding = Encoding.UTF8;
				processStartInfo.StandardErrorEncoding = Encoding.UTF8;

				// Set environment variables for UTF-8 support
				processStartInfo.Environment["PYTHONIOENCODING"] = "utf-8";
				processStartInfo.Environment["LANG"] = "en_US.UTF-8";

				// Force English output by setting environment variables
				processStartInfo.ForceEnglishOutput();

				// Created before the TryAdd below so that this exact instance is what StopCommand
				// finds. It is started only after the key is claimed.
				var process = new Process { StartInfo = processStartInfo };

				// Generate unique process key
				var processKey = $"{request.ChatId}:{request.Command}";

				// Make script executable if it's a shell script (Unix-like systems)
				if (Environment.OSVersion.Platform != PlatformID.Win32NT)
					try
					{
						// An extensionless file is run directly, because GetExecutableForScript
						// returns its path, so on Unix it needs the execute bit. The check
						// lowercases the extension, so ".SH" files written by CreateCommand
						// without chmod are covered here. ArgumentList passes the path as one
						// argument, without quoting.
						var fileInfo = new FileInfo(scriptPath!);
						var extension = fileInfo.Extension.ToLower();

						if (string.IsNullOrEmpty(extension) || extension == ".sh" || extension == ".bash")
						{
							// Make file executable
							var chmodStartInfo = new ProcessStartInfo
							{
								FileName = "chmod",
								UseShellExecute = false,
								CreateNoWindow = true,
								RedirectStandardOutput = true,
								RedirectStandardError = true
							};
							chmodStartInfo.ArgumentList.Add("+x");
							chmodStartInfo.ArgumentList.Add(scriptPath!);

							using (var chmodProcess = new Process())
							{
								chmodProcess.StartInfo = chmodStartInfo;
								chmodProcess.Start();
								await chmodProcess.WaitForExitAsync();
								_logger.LogInformation("Made file executable: {ScriptPath}", scriptPath);
							}
						}
					}
					catch (Exception ex)
					{
						_logger.LogWarning(ex, "Failed to make file executable: {ScriptPath}", scriptPath);
					}

				// Ensure encoding provider is registered again to be safe
				try
				{
					Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
					_logger.LogInformation("Encoding provider registered successfully");
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "Failed to register encoding provider");
				}

				// Test if Windows-1251 encoding is available
				try
				{
					var testEncoding = Encoding.GetEncoding(1251);
					_logger.LogInformation("Successfully loaded Windows-1251 encoding for command: {Command}", request.Command);
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "Failed to load Windows-1251 encoding, falling back to UTF-8");
				}

				var outputBuilder = new StringBuilder();
				var errorBuilder = new StringBuilder();

				// The finally below also runs when TryAdd fails. Its TryRemove takes a key/value
				// pair, so it removes the entry only while it still maps to this process. A
				// concurrent run's entry, or one already taken by StopCommand, is left alone.
				try
				{
					// Track the running process
					if (!RunningProcesses.TryAdd(processKey, process))
						return BadRequest(new { success = false, error = "Command is already running" });

					process.Start();

					// Use async methods with explicit encoding handling for Cyrillic support
					var outputStream = process.StandardOutput.BaseStream;
					// Both pipes are drained in parallel tasks. Reading only one could stall the
					// child once the other pipe's buffer fills.
					var errorStream = process.StandardError.BaseStream;

					// Read output with UTF-8 support
					var outputTask = Task.Run(async () =>
					{
						var buffer = new byte[8192];
						// Between reads this holds only the bytes after the last '\n', meaning a
						// partial line.
						var allBytes = new List<byte>();
						int bytesRead;

						while ((bytesRead = await outputStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
						{
							var currentChunk = new byte[bytesRead];
							Array.Copy(buffer, currentChunk, bytesRead);
							allBytes.AddRange(currentChunk);

							// Convert all accumulated bytes with proper encoding detection
							var allBytesArray = allBytes.ToArray();
							// Splitting on the '\n' byte is safe for UTF-8 and for the single-byte
							// code pages, because 0x0A never occurs inside a multibyte UTF-8
							// sequence. Example: "ab\ncd" gives lastNewline 2, "ab\n" is decoded
							// and "cd" is carried over. With no newline, lastNewline is -1, the
							// decoded text is empty and every byte is carried.
							var lastNewline = Array.LastIndexOf(allBytesArray, (byte)'\n');
							// The encoding is picked again for each batch of complete lines, so
							// different batches may be decoded differently.
							var allText = ConvertBytesToText(allBytesArray[..(lastNewline + 1)]);

							// Process complete lines
							var lines = allText.Split('\n');
							// After a trailing '\n', Split yields a final empty element, which is
							// skipped here.
							for (var i = 0; i < lines.Length - 1; i++)
							{
								var line = lines[i].TrimEnd('\r');
								// Blank lines are neither broadcast nor kept, so the final output
								// has no empty lines.
								if (!string.IsNullOrEmpty(line))
								{
									_logger.LogDebug("Raw line from bytes: {Line}", line);
									// Appended from this background task. The builder is read only
									// after Task.WhenAll has joined it.
									outputBuilder.AppendLine(line);
									try
									{
										// Stream the output line immediately but keep it in buildData for final response
										_ = _eventBroadcastService.BroadcastCommandOutputAsync(request.ChatId, request.Command, line, false, string.Empty);
									}
									catch (Exception ex)
									{
										_logger.LogError(ex, "Failed to broadcast output line: {Line}", line);
									}
								}
							}

							// Keep the remaining incomplete line in buffer
							allBytes = allBytesArray[(lastNewline + 1)..].ToList();
						}

						// Process any remaining data
						if (allBytes.Count > 0)
						{
							// Text left after EOF without a final newline is emitted as one last
							// line.
							var finalText = ConvertBytesToText(allBytes.ToArray()).TrimEnd('\r');
							if (!string.IsNullOrEmpty(finalText))
							{
								outputBuilder.AppendLine(finalText);
								try
								{
									// Stream the final output line but keep it in buildData for final response
									_ = _eventBroadcastService.BroadcastCommandOutputAsync(request.ChatId, request.Command, finalText, false, string.Empty);
								}
								catch (Exception ex)
								{
									_logger.LogError(ex, "Failed to broadcast final output line: {Line}", finalText);
								}
							}
						}
					});

					// Read error stream with UTF-8 support for Cyrillic characters
					var errorTask = Task.Run(async () =>
					{
						var buffer = new byte[8192];
						var allBytes = new List<byte>();
						int bytesRead;

						while ((bytesRead = await errorStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
						{
							var currentChunk = new byte[bytesRead];
							Array.Copy(buffer, currentChunk, bytesRead);
							allBytes.AddRange(currentChunk);

							// Convert all accumulated bytes with proper encoding detection
							var allBytesArray = allBytes.ToArray();
							var lastNewline = Array.LastIndexOf(allBytesArray, (byte)'\n');
							var allText = ConvertBytesToText(allBytesArray[..(lastNewline + 1)]);

							// Process complete lines
							var lines = allText.Split('\n');
							for (var i = 0; i < lines.Length - 1; i++)
							{
								var line = lines[i].TrimEnd('\r');
								if (!string.IsNullOrEmpty(line))
								{
									// Stderr lines are broadcast exactly like stdout lines, with
									// no error flag, so clients see one interleaved stream.
									errorBuilder.AppendLine(line);
									try
									{
										// Stream error line but keep it in errorData for final response
										_ = _eventBroadcastService.BroadcastCommandOutputAsync(request.ChatId, request.Command, line, false, string.Empty);
									}
									catch (Exception ex)
									{
										_logger.LogError(ex, "Failed to broadcast error line: {Line}", line);
									}
								}
							}

							// Keep the remaining incomplete line in buffer
							allBytes = allBytesArray[(lastNewline + 1)..].ToList();
						}

						// Process any remaining data
						if (allBytes.Count > 0)
						{
							var finalText = ConvertBytesToText(allBytes.ToArray()).TrimEnd('\r');
							if (!string.IsNullOrEmpty(finalText))
							{
								errorBuilder.AppendLine(finalText);
								try
								{
									// Stream the final error line but keep it in errorData for final response
									_ = _eventBroadcastService.BroadcastCommandOutputAsync(request.ChatId, request.Command, finalText, false, string.Empty);
								}
								catch (Exception ex)
								{
									_logger.LogError(ex, "Failed to broadcast final error line: {Line}", finalText);
								}
							}
						}
					});

					// Wait for the process to complete
					await Task.Run(() =>
					{
						// The blocking WaitForExit runs on the pool so the request thread is not
						// held. The reader tasks are awaited afterwards so both pipes are fully
						// drained before the builders are read.
						process.WaitForExit();
					});

					// Wait for output and error reading to complete
					await Task.WhenAll(outputTask, errorTask);

					// Clean up streams
					await errorStream.DisposeAsync();
					await outputStream.DisposeAsync();

					var output = outputBuilder.ToString();
					var error = errorBuilder.ToString();
					// Any stderr text counts as failure, even with exit code 0. Exit 0 with stderr
					// "warn" gives success false and error "warn". Exit 3 with empty stderr gives
					// "Command exited with code 3".
					var success = process.ExitCode == 0 && string.IsNullOrEmpty(error);

					// Broadcast the final command output
					_ = _eventBroadcastService.BroadcastCommandOutputAsync(request.ChatId, request.Command, output, true,
						success ? string.Empty : string.IsNullOrEmpty(error) ? $"Command exited with code {process.ExitCode}" : error);

					// Play complete sound after command execution (if enabled)
					if (_serverSoundService.IsServerSidePlaybackEnabled())
					{
						_ = _serverSoundService.PlaySoundAsync("complete");
					}

					_logger.LogInformation("Command {Command} completed with exit code {ExitCode}", request.Command, process.ExitCode);

					return Ok(new
					{
						success,
						output,
						error = success ? null : string.IsNullOrEmpty(error) ? $"Command exited with code {process.ExitCode}" : error,
						exitCode = process.ExitCode
					});
				}
				finally
				{
					// Remove process from tracking
					RunningProcesses.TryRemove(new KeyValuePair<string, Process>(processKey, process));
					process.Dispose();
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to execute command: {Command}", request.Command);
				return StatusCode(500, new { success = false, error = "Failed to execute command" });
			}
		}
	}

	[HttpGet("available")]
	public IActionResult GetAvailableCommands()
	{
		try
		{
			var workspacePath = _workspaceService.GetWorkspacePath();
			var commandsPath = Path.Combine(workspacePath, ".code", "commands");

			// A missing commands folder is an empty list, not an error.
			if (!Directory.Exists(commandsPath)) return Ok(new { commands = new List<object>() });

			// Check if we're on Windows (server-side)
			var isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
			_logger.LogInformation("Server OS: {OS}, isWindows: {IsWindows}", Environment.OSVersion.Platform, isWindows);

			var files = Directory.GetFiles(commandsPath);
			var commands = new List<object>();

			foreach (var file in files)
			{
				var fileName = Path.GetFileName(file);
				var commandName = Path.GetFileNameWithoutExtension(file);
				var extension = Path.GetExtension(file).ToLower();

				// Skip hidden files
				if (string.IsNullOrEmpty(fileName) || fileName.StartsWith(".")) continue;

				// Check if we should include this file based on OS
				if (extension.ToLower() != ".md") // Always include markdown files
				{
					// The listing filters by OS, but ExecuteCommand does not. A file without an
					// extension is never listed on either OS, though ExecuteCommand can still run
					// it by its exact name.
					if (isWindows)
					{
						// On Windows, only include .bat and .cmd files
						if (extension != ".bat" && extension != ".cmd")
							continue;
					}
					else
					{
						// On Unix-like systems (Linux/Mac), only include .sh and .bash files
						if (extension != ".sh" && extension != ".bash")
							continue;
					}
				}

				// Determine command type based on extension
				var scriptType = string.IsNullOrEmpty(extension) ? "File" : extension.ToUpper().Substring(1);

				// Create a description based on the file name
				var description = $"Execute {commandName} ({scriptType})";

				// Read the content of the file
				string? content = null;
				try
				{
					content = System.IO.File.ReadAllText(file);
				}
				catch (Exception ex)
				{
					_logger.LogWarning(ex, "Failed to read command file content: {FileName}", fileName);
				}

				// name carries the full file name with its extension, which is the form
				// ExecuteCommand matches exactly. displayName drops the extension.
				commands.Add(new
				{
					name = '/' + fileName,
					displayName = commandName,
					description,
					content,
					isScript = extension.ToLower() != ".md",
					isMarkdown = extension.ToLower() == ".md"
				});
			}

			// Sort commands alphabetically by name
			commands = commands.OrderBy(c => ((dynamic)c).name).ToList();

			return Ok(new { commands });
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to get available commands");
			return StatusCode(500, new { success = false, error = "Failed to get available commands" });
		}
	}

	[HttpPost]
	public async Task<IActionResult> CreateCommand([FromBody] CreateUpdateCommandRequest request)
	{
		try
		{
			_logger.LogInformation("Creating new command: {Name}", request.Name);

			if (string.IsNullOrWhiteSpace(request.Name))
				return BadRequest(new { success = false, error = "Command name is required" });

			if (string.IsNullOrWhiteSpace(request.Content))
				return BadRequest(new { success = false, error = "Command content is required" });

			// Validate command name (extension should be part of the name)
			if (!request.Name.Contains('.'))
				return BadRequest(new { success = false, error = "Command name must include a file extension (e.g., .bat, .cmd, .sh, .bash, .md)" });

			// Extract name without extension for validation
			var nameWithoutExtension = request.Name.Substring(0, request.Name.LastIndexOf('.'));
			// Only the last dot splits name from extension. "build_all.sh" passes, while
			// "my-build.sh" and "a.b.sh" fail. Because no separators can pass, the file always
			// lands directly in the commands folder.
			if (!Regex.IsMatch(nameWithoutExtension, @"^[a-zA-Z_][a-zA-Z0-9_]*$"))
				return BadRequest(new { success = false, error = "Command name must start with a letter or underscore and contain only letters, numbers, and underscores" });

			// Validate extension
			var extension = request.Name.Substring(request.Name.LastIndexOf('.'));
			// IgnoreCase lets "Build.SH" through. The chmod check below compares case-sensitively,
			// so such a file is made executable only when ExecuteCommand runs it.
			if (!Regex.IsMatch(extension, @"^\.(bat|cmd|sh|bash|md)$", RegexOptions.IgnoreCase))
				return BadRequest(new { success = false, error = "Extension must be one of: .bat, .cmd, .sh, .bash, .md" });

			var workspacePath = _workspaceService.GetWorkspacePath();
			var commandsPath = Path.Combine(workspacePath, ".code", "commands");

			// Ensure commands directory exists
			if (!Directory.Exists(commandsPath))
			{
				Directory.CreateDirectory(commandsPath);
			}

			// Written below as UTF-8 without a BOM. A leading BOM would sit before a script's
			// first line, such as a shebang.
			var fileName = request.Name; // Name already includes extension
			var filePath = Path.Combine(commandsPath, fileName);

			// Check if file already exists
			if (System.IO.File.Exists(filePath))
			{
				return Conflict(new { success = false, error = $"Command '{request.Name}' already exists" });
			}

			// Write command content to file
			await System.IO.File.WriteAllTextAsync(filePath, request.Content, new UTF8Encoding(false));

			// Make file executable if it's a shell script (Unix-like systems)
			var fileExtension = Path.GetExtension(fileName);
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
			{
				if (fileExtension == ".sh" || fileExtension == ".bash")
				{
					try
					{
						var chmodStartInfo = new ProcessStartInfo
						{
							FileName = "chmod",
							Arguments = $"+x \"{filePath}\"",
							UseShellExecute = false,
							CreateNoWindow = true,
							RedirectStandardOutput = true,
							RedirectStandardError = true
						};

						var chmodProcess = new Process { StartInfo = chmodStartInfo };
						chmodProcess.Start();
						await chmodProcess.WaitForExitAsync();
						_logger.LogInformation("Made command file executable: {FileName}", fileName);
					}
					catch (Exception ex)
					{
						_logger.LogWarning(ex, "Failed to make command file executable: {FileName}", fileName);
					}
				}
			}

			_logger.LogInformation("Successfully created command: {Name}", request.Name);

			// Example: "deploy.sh" gives the description "Execute deploy (SH)". Here displayName
			// keeps the extension, unlike the listing.
			var command = new
			{
				name = '/' + fileName,
				displayName = request.Name,
				description = $"Execute {Path.GetFileNameWithoutExtension(fileName)} ({fileExtension.ToUpper().Substring(1)})",
				content = request.Content
			};

			return Ok(new { success = true, command });
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to create command: {Name}", request.Name);
			return StatusCode(500, new { success = false, error = "Failed to create command" });
		}
	}

	[HttpPost("update")]
	public async Task<IActionResult> UpdateCommand([FromBody] UpdateCommandRequest request)
	{
		try
		{
			// Clean the command name by removing a leading slash
			var cleanCommandName = request.CommandName.StartsWith('/') ? request.CommandName.Substring(1) : request.CommandName;

			_logger.LogInformation("Updating command: {CommandName} to {NewName}", cleanCommandName, request.Name);

			if (string.IsNullOrWhiteSpace(request.CommandName))
				return BadRequest(new { success = false, error = "Command name is required" });

			if (string.IsNullOrWhiteSpace(request.Name))
				return BadRequest(new { success = false, error = "New command name is required" });

			if (string.IsNullOrWhiteSpace(request.Content))
				return BadRequest(new { success = false, error = "Command content is required" });

			// Validate command name (extension should be part of the name)
			if (!request.Name.Contains('.'))
				return BadRequest(new { success = false, error = "Command name must include a file extension (e.g., .bat, .cmd, .sh, .bash, .md)" });

			// Extract name without extension for validation
			var nameWithoutExtension = request.Name.Substring(0, request.Name.LastIndexOf('.'));
			if (!Regex.IsMatch(nameWithoutExtension, @"^[a-zA-Z_][a-zA-Z0-9_]*$"))
				return BadRequest(new { success = false, error = "Command name must start with a letter or underscore and contain only letters, numbers, and underscores" });

			// Validate extension
			var extension = request.Name.Substring(request.Name.LastIndexOf('.'));
			if (!Regex.IsMatch(extension, @"^\.(bat|cmd|sh|bash|md)$", RegexOptions.IgnoreCase))
				return BadRequest(new { success = false, error = "Extension must be one of: .bat, .cmd, .sh, .bash, .md" });

			var workspacePath = _workspaceService.GetWorkspacePath();
			var commandsPath = Path.Combine(workspacePath, ".code", "commands");

			// Find the existing command file using the cleaned command name
			string? oldFilePath = null;
			var exactPath = Path.Combine(commandsPath, cleanCommandName);
			// The exact name wins. Otherwise extensions are tried in the listed order and the
			// first existing file is taken, so "build" with build.sh and build.md present resolves
			// to build.sh.
			if (System.IO.File.Exists(exactPath))
			{
				oldFilePath = exactPath;
			}
			else
			{
				// Check if command name already has extension
				var hasExtension = Path.GetExtension(cleanCommandName).Length > 0;
				if (!hasExtension)
				{
					// Try with each extension
					var extensions = new[] { ".bat", ".cmd", ".sh", ".bash", ".md" };
					foreach (var ext in extensions)
					{
						var pathWithExt = Path.Combine(commandsPath, cleanCommandName + ext);
						if (System.IO.File.Exists(pathWithExt))
						{
							oldFilePath = pathWithExt;
							break;
						}
					}
				}
			}

			// CommandName does not pass the name regex, so containment is checked after the
			// lookup.
			if (oldFilePath == null || !IsInsideDirectory(oldFilePath, commandsPath))
				return BadRequest(new { success = false, error = $"Command '{request.CommandName}' not found" });

			var newFileName = request.Name; // Name already includes new extension
			var newFilePath = Path.Combine(commandsPath, newFileName);

			// Check if new name conflicts with existing command
			if (newFilePath != oldFilePath && System.IO.File.Exists(newFilePath))
			{
				return Conflict(new { success = false, error = $"Command '{request.Name}' already exists" });
			}

			// If the file name is different, delete the old file
			if (newFilePath != oldFilePath)
			{
				System.IO.File.Delete(oldFilePath);
				_logger.LogInformation("Deleted old command file: {OldPath}", oldFilePath);
			}

			// Write the new command content
			await System.IO.File.WriteAllTextAsync(newFilePath, request.Content, new UTF8Encoding(false));

			// Make file executable if it's a shell script (Unix-like systems)
			var newFileExtension = Path.GetExtension(newFileName);
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
			{
				if (newFileExtension == ".sh" || newFileExtension == ".bash")
				{
					try
					{
						var chmodStartInfo = new ProcessStartInfo
						{
							FileName = "chmod",
							Arguments = $"+x \"{newFilePath}\"",
							UseShellExecute = false,
							CreateNoWindow = true,
							RedirectStandardOutput = true,
							RedirectStandardError = true
						};

						var chmodProcess = new Process { StartInfo = chmodStartInfo };
						chmodProcess.Start();
						await chmodProcess.WaitForExitAsync();
						_logger.LogInformation("Made command file executable: {FileName}", newFileName);
					}
					catch (Exception ex)
					{
						_logger.LogWarning(ex, "Failed to make command file executable: {FileName}", newFileName);
					}
				}
			}

			_logger.LogInformation("Successfully updated command: {CommandName} to {NewName}", request.CommandName, request.Name);

			var command = new
			{
				name = '/' + newFileName,
				displayName = request.Name,
				description = $"Execute {Path.GetFileNameWithoutExtension(newFileName)} ({newFileExtension.ToUpper().Substring(1)})",
				content = request.Content
			};

			return Ok(new { success = true, command });
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to update command: {CommandName}", request.CommandName);
			return StatusCode(500, new { success = false, error = "Failed to update command" });
		}
	}

	[HttpPost("delete")]
	public IActionResult DeleteCommand([FromBody] DeleteCommandRequest request)
	{
		try
		{
			// Clean the command name by removing a leading slash
			var cleanCommandName = request.CommandName.StartsWith('/') ? request.CommandName.Substring(1) : request.CommandName;

			_logger.LogInformation("Deleting command: {CommandName}", cleanCommandName);

			if (string.IsNullOrWhiteSpace(request.CommandName))
				return BadRequest(new { success = false, error = "Command name is required" });

			var workspacePath = _workspaceService.GetWorkspacePath();
			var commandsPath = Path.Combine(workspacePath, ".code", "commands");

			// Find the command file using the cleaned command name
			string? commandFilePath = null;
			var exactPath = Path.Combine(commandsPath, cleanCommandName);
			// Same lookup order as UpdateCommand: exact name first, then .bat, .cmd, .sh, .bash,
			// .md.
			if (System.IO.File.Exists(exactPath))
			{
				commandFilePath = exactPath;
			}
			else
			{
				// Check if command name already has extension
				var hasExtension = Path.GetExtension(cleanCommandName).Length > 0;
				if (!hasExtension)
				{
					// Try with each extension
					var extensions = new[] { ".bat", ".cmd", ".sh", ".bash", ".md" };
					foreach (var ext in extensions)
					{
						var pathWithExt = Path.Combine(commandsPath, cleanCommandName + ext);
						if (System.IO.File.Exists(pathWithExt))
						{
							commandFilePath = pathWithExt;
							break;
						}
					}
				}
			}

			if (commandFilePath == null || !IsInsideDirectory(commandFilePath, commandsPath))
				return BadRequest(new { success = false, error = $"Command '{request.CommandName}' not found" });

			// Delete the command file
			System.IO.File.Delete(commandFilePath);
			_logger.LogInformation("Successfully deleted command file: {FilePath}", commandFilePath);

			return Ok(new { success = true, message = $"Command '{request.CommandName}' deleted successfully" });
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to delete command: {CommandName}", request.CommandName);
			return StatusCode(500, new { success = false, error = "Failed to delete command" });
		}
	}

	[HttpPost("stop")]
	public IActionResult StopCommand([FromBody] StopCommandRequest request)
	{
		try
		{
			_logger.LogInformation("Stopping command: {Command} for chat: {ChatId}", request.Command, request.ChatId);

			var processKey = $"{request.ChatId}:{request.Command}";

			// Removing the entry here makes the executing request's pair-based TryRemove a no-op.
			// A second stop for the same key gets "No running command found". Disposal stays with
			// ExecuteCommand.
			if (RunningProcesses.TryRemove(processKey, out var process))
			{
				try
				{
					if (!process.HasExited)
					{
						// Kill the process and all its children
						KillProcessTree(process, request.Command);

						_logger.LogInformation("Successfully stopped command: {Command}", request.Command);

						// Broadcast that the command was stopped
						_ = _eventBroadcastService.BroadcastCommandOutputAsync(request.ChatId, request.Command, "Command stopped by user", true, "Command was terminated by user");

						return Ok(new { success = true, message = "Command stopped successfully" });
					}
					else
					{
						_logger.LogWarning("Attempted to stop already completed command: {Command}", request.Command);
						return BadRequest(new { success = false, error = "Command has already completed" });
					}
				}
				finally
				{
					// The executing request disposes the process once it has finished
				}
			}
			else
			{
				_logger.LogWarning("No running process found for command: {Command}", request.Command);
				return BadRequest(new { success = false, error = "No running command found" });
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to stop command: {Command}", request.Command);
			return StatusCode(500, new { success = false, error = "Failed to stop command" });
		}
	}

	/// <summary>
	/// The caller owns the returned Process objects and must dispose them. Non-matching ones are
	/// disposed here.
	/// </summary>
	private static List<Process> GetChildProcesses(int parentId)
	{
		var result = new List<Process>();
		try
		{
			var allProcesses = Process.GetProcesses();
			foreach (var proc in allProcesses)
				try
				{
					var ppid = GetParentProcessId(proc);
					if (ppid == parentId) result.Add(proc);
					else proc.Dispose();
				}
				catch
				{
					try { proc.Dispose(); } catch { }
				}
		}
		catch (Exception)
		{
		}
		return result;
	}

	private static int GetParentProcessId(Process process)
	{
		try
		{
			return 0;
		}
		catch
		{
			return 0;
		}
	}

	private void KillProcessTree(Process process, string commandName)
	{
		try
		{
			if (process == null || process.HasExited)
			{
				_logger.LogInformation("Process for command {Command} already exited", commandName);
				return;
			}

			_logger.LogInformation("Killing main process for command {Command} (PID: {ProcessId})", commandName, process.Id);

			// Kill the main process and its process tree
			process.Kill(true); // true = kill entire process tree

			// Wait a bit for processes to exit
			process.WaitForExit(2000);

			// If still not exited, try to kill again
			if (!process.HasExited)
			{
				_logger.LogWarning("Process for command {Command} did not exit gracefully, forcing termination", commandName);
				process.Kill();
			}

			// Also try to kill child processes manually for Windows
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				try
				{
					var childProcesses = GetChildProcesses(process.Id);
					foreach (var child in childProcesses)
						try
						{
							if (!child.HasExited)
							{
								_logger.LogInformation("Killing child process {ProcessName} (PID: {ProcessId}) for command {Command}",
									child.ProcessName, child.Id, commandName);

								// Use taskkill to force kill the process on Windows
								var killStartInfo = new ProcessStartInfo
								{
									FileName = "taskkill",
									Arguments = $"/F /PID {child.Id}",
									UseShellExecute = false,
									CreateNoWindow = true,
									RedirectStandardOutput = true,
									RedirectStandardError = true
								};

								// Force English output by setting environment variables
								killStartInfo.ForceEnglishOutput();

								// /F forces termination. The wait is capped at 5 seconds per
								// child.
								var killProcess = Process.Start(killStartInfo);
								killProcess?.WaitForExit(5000);
							}
						}
						catch (Exception ex)
						{
							_logger.LogError(ex, "Error killing child process for command {Command}", commandName);
						}
						finally
						{
							try { child.Dispose(); } catch { }
						}
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "Error in child process cleanup for command {Command}", commandName);
				}
			}

			_logger.LogInformation("Successfully killed process tree for command {Command}", commandName);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error killing process tree for command {Command}", commandName);
		}
	}

	// Helper method to check that a path lies within a directory
	private static bool IsInsideDirectory(string path, string directory)
	{
		// The trailing separator stops "/w/commands2/x" from matching "/w/commands". GetFullPath
		// resolves "..", so "/w/commands/../s" becomes "/w/s" and fails. The folder itself also
		// fails, since it lacks the trailing separator. The comparison is ordinal, so it is
		// case-sensitive.
		var fullDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)) + Path.DirectorySeparatorChar;
		return Path.GetFullPath(path).StartsWith(fullDirectory, StringComparison.Ordinal);
	}

	// Helper method to convert bytes to text with encoding detection
	private static string ConvertBytesToText(byte[] bytes)
	{
		if (bytes == null || bytes.Length == 0)
			return string.Empty;

		// Try different encodings to find the best fit
		var encodings = new[]
		{
			(Encoding: Encoding.UTF8, Name: "UTF-8"),
			(Encoding: Encoding.GetEncoding(1251), Name: "Windows-1251"),
			(Encoding: Encoding.GetEncoding(866), Name: "CP866"),
			(Encoding: Encoding.GetEncoding("ISO-8859-1"), Name: "ISO-8859-1")
		};

		foreach (var encodingInfo in encodings)
			try
			{
				// Order matters. UTF-8 is accepted whenever it decodes without U+FFFD. The later
				// code pages are accepted only if their text also contains one of the marker
				// strings. If none qualifies, the bytes are decoded as UTF-8 anyway, with
				// replacement characters.
				var text = encodingInfo.Encoding.GetString(bytes);

				// Check if this encoding produces readable text
				// Simple heuristic: if it contains common Cyrillic characters, it's probably correct
				if (!text.Contains('�') && text.Length > 0)
				{
					// Output that decodes cleanly as UTF-8 is taken as UTF-8
					if (encodingInfo.Name == "UTF-8")
						return text;

					// Additional check for Russian text
					if (text.Contains("С") || text.Contains("с") || text.Contains("коп") ||
						text.Contains("файл") || text.Contains("Скопировано"))
						return text;

					// Check for common English build output
					if (text.Contains("Building") || text.Contains("Release") || text.Contains("Copying") ||
						text.Contains("frontend") || text.Contains("client"))
						return text;
				}
			}
			catch
			{
				// Continue to next encoding if this one fails
			}

		// Default fallback
		return Encoding.UTF8.GetString(bytes);
	}

	/// <summary>
	/// .bat/.cmd files and extensionless files are started directly, with UseShellExecute false.
	/// The .ps1, .py, .js and .pl branches apply only to files placed in the folder by other means,
	/// since CreateCommand and UpdateCommand accept only .bat, .cmd, .sh, .bash and .md.
	/// </summary>
	private static string GetExecutableForScript(string scriptPath)
	{
		var extension = Path.GetExtension(scriptPath).ToLower();
		var isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
		return extension switch
		{
			".bat" or ".cmd" => scriptPath, // Use full path for batch files on Windows
			".ps1" => "powershell.exe",
			".sh" or ".bash" => isWindows ? "bash.exe" : "/bin/bash", // Use bash on Linux/macOS
			".py" => isWindows ? "python.exe" : "python3", // Use python3 on Linux/macOS
			".js" => isWindows ? "node.exe" : "node",
			".pl" => isWindows ? "perl.exe" : "perl",
			_ => scriptPath // For executables, use them directly (should be executable files)
		};
	}

	/// <summary>
	/// Paired with GetExecutableForScript. Interpreters get the quoted script path, while files
	/// started directly get no arguments.
	/// </summary>
	private static string GetScriptArguments(string scriptPath)
	{
		var extension = Path.GetExtension(scriptPath).ToLower();
		return extension switch
		{
			".ps1" => $"-ExecutionPolicy Bypass -File \"{scriptPath}\"",
			".sh" or ".bash" or ".py" or ".js" or ".pl" => $"\"{scriptPath}\"",
			_ => "" // For batch files and executables, no additional arguments needed
		};
	}
}

/// <summary>
/// Command is the raw "/name.ext" string. Together with ChatId it forms the RunningProcesses key.
/// </summary>
public class ExecuteCommandRequest
{
	public string Command { get; set; } = string.Empty;
	public int ChatId { get; set; }
}

/// <summary>
/// Name must include the extension, e.g. "deploy.sh".
/// </summary>
public class CreateUpdateCommandRequest
{
	public string Name { get; set; } = string.Empty;
	public string Content { get; set; } = string.Empty;
}

/// <summary>
/// CommandName may have a leading slash and may omit the extension. Name is the new file name with
/// its extension.
/// </summary>
public class UpdateCommandRequest
{
	public string CommandName { get; set; } = string.Empty;
	public string Name { get; set; } = string.Empty;
	public string Content { get; set; } = string.Empty;
}

public class DeleteCommandRequest
{
	public string CommandName { get; set; } = string.Empty;
}

/// <summary>
/// Command must equal the string sent to execute, slash included, or no entry is found.
/// </summary>
public class StopCommandRequest
{
	public string Command { get; set; } = string.Empty;
	public int ChatId { get; set; }
}
