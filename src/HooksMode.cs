/*
 * Acts as a pre-tool-use hook: RunAsync reads one JSON request from standard input, and for
 * PreToolUse events loads the YAML rule file and asks CheckToolAgainstRules for the first matching
 * deny rule. A match is printed as a JSON deny decision carrying the rule's message. Any other
 * outcome, including parse or load errors, prints nothing, so the tool runs. Paths come from
 * static fields built once from the project root variable.
 */
using Code.Models;
using Code.Services;
using Newtonsoft.Json;
using YamlDotNet.Serialization;

namespace Code;

public static class HooksMode
{
  // Configuration
  private static string GetProjectRoot()
  {
    // An empty or missing value throws here, and because the static fields below call this during
    // type initialization, the failure appears on first use of the class.
    var path = BrandService.GetEnv("PROJECT_PATH");
    if (string.IsNullOrEmpty(path))
      throw new InvalidOperationException(BrandService.Current.CurrentBrand.EnvPrefix + "_CODE_PROJECT_PATH environment variable must be set");
    return path;
  }
  private static readonly string LogPath = Path.Combine(GetProjectRoot(), "temp", "hooks.log");
  private static readonly string ToolsConfigPath = BrandService.GetConfigFilePath(GetProjectRoot(), "hooks.yml");
  private static readonly bool EnableLogging = false; // Disabled by default for clean operation
  
  // Logging helper
  private static void Log(string message)
  {
    if (!EnableLogging) return;
    // Write errors are swallowed so logging can never change the hook's decision.
    try
    {
      var logDir = Path.GetDirectoryName(LogPath);
      if (logDir != null && !Directory.Exists(logDir)) Directory.CreateDirectory(logDir);

      var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
      File.AppendAllText(LogPath, $"[{timestamp}] {message}\n");
    }
    catch { }
  }
  
  // Load tool configuration with YAML support
  private static async Task<HooksConfig> LoadToolsConfigAsync()
  {
    if (!File.Exists(ToolsConfigPath))
    {
      Log("Tools config not found at " + ToolsConfigPath + ", allowing all tools");
      return new HooksConfig();
    }

    try
    {
      var content = await File.ReadAllTextAsync(ToolsConfigPath);

      // Use YAML deserializer
      var deserializer = new DeserializerBuilder()
          .IgnoreUnmatchedProperties()
          .Build();

      // Empty YAML deserializes to null, so the next line throws and the catch returns a default
      // config. Unknown keys are ignored rather than failing the load.
      var config = deserializer.Deserialize<HooksConfig>(content);
      Log($"Loaded {config.PreToolUse.Count} tool configurations from {ToolsConfigPath}");

      return config;
    }
    catch (Exception ex)
    {
      Log("Error loading tools config: " + ex.Message);
      Log("Stack trace: " + ex.StackTrace);
      return new HooksConfig(); // Default to allowing all
    }
  }
  
  // Check if tool command matches restrictions
  private static HookDefinition? CheckToolAgainstRules(string toolName, HookRequest hookRequest, HooksConfig config)
  {
    // Rules are keyed by tool name, and a tool with no entry gets null, meaning it is allowed.
    if (!config.PreToolUse.TryGetValue(toolName, out var hooks))
    {
      Log($"Tool {toolName} not in configuration (allowing)");
      return null; // Tool not in config, allow
    }

    Log($"Checking {toolName} against {hooks.Count} hooks");

    // Check all "deny" hooks
    foreach (var denyRule in hooks.Where(h => h.Type == "deny"))
    {
      // Rules are scanned in file order and the first matching deny rule wins. Only entries whose
      // Type is exactly "deny" count. Bash rules test the command text, while any other tool is
      // denied only by a rule whose Pattern is literally ".*".
      if (toolName == "Bash")
      {
        // Check Bash commands
        var command = hookRequest.ToolInput?.GetValueOrDefault("command")?.ToString();
        Log($"Bash command: {command}");

        var usingRegex = denyRule.Regex;
        var ruleType = usingRegex ? "Regex" : "String";
        Log($"  Testing {ruleType} pattern: {denyRule.Pattern}");

        // Both modes ignore case, so pattern "rm -rf" denies "sudo RM -rf /". A missing command
        // makes the substring test compare null >= 0, which is false. A regex still runs against
        // an empty string, so ".*" would match.
        var isMatch = usingRegex
          ? System.Text.RegularExpressions.Regex.IsMatch(command ?? "", denyRule.Pattern ?? "", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
          : (command?.IndexOf(denyRule.Pattern ?? "", StringComparison.OrdinalIgnoreCase) >= 0);

        if (isMatch)
        {
          Log($"  ✓ MATCHED ({ruleType})");
          return denyRule;
        }
        else
        {
          Log($"  ✗ No match");
        }
      }
      else if (denyRule.Pattern == ".*")
      {
        // Simple deny all
        Log($"Tool {toolName} has catch-all pattern");
        return denyRule;
      }
    }

    Log($"No patterns matched for: {toolName}");
    return null;
  }
  
  public static async Task<int> RunAsync(string[] args)
  {
    // Read hook data from stdin
    var inputJson = await Console.In.ReadToEndAsync();
    Log("Raw input JSON: " + inputJson);
    
    try
    {
      HookRequest? hookRequest;
      try
      {
        // A body that deserializes to null makes the next line throw into the catch below, which
        // allows the tool.
        hookRequest = JsonConvert.DeserializeObject<HookRequest>(inputJson);
        Log($"Hook received: {hookRequest.HookEventName} / {hookRequest.ToolName} / {hookRequest.SessionId}");
      }
      catch (Exception parseEx)
      {
        Log("Error parsing hook input: " + parseEx.Message);
        Log("Input JSON: " + inputJson);
        // Invalid input, allow operation
        return 0;
      }
      
      // Check if blocked
      if (hookRequest.HookEventName == "PreToolUse")
      {
        Log("Checking blocked tools for: " + hookRequest.ToolName);
        // The rule file is reread on every PreToolUse call, so edits take effect without a
        // restart.
        var config = await LoadToolsConfigAsync();
        var blockRule = CheckToolAgainstRules(hookRequest.ToolName, hookRequest, config);
        if (blockRule != null)
        {
          Log("Tool BLOCKED: " + hookRequest.ToolName);
          Log("  Pattern: " + blockRule.Pattern);
          Log("  Message: " + blockRule.Message);
          Log("  Session: " + hookRequest.SessionId);
          // Return JSON response with hookSpecificOutput format
          var response = new
          {
            hookSpecificOutput = new
            {
              hookEventName = "PreToolUse",
              permissionDecision = "deny",
              permissionDecisionReason = blockRule.Message
            }
          };

          Console.WriteLine(JsonConvert.SerializeObject(response));
          // The caller reads the deny decision and reason from the printed JSON, not from the exit
          // code.
          return 0; // Return 0 with JSON response to block
        }
        Log("Tool ALLOWED: " + hookRequest.ToolName);
      }
      
      // Default: allow operation
      Log("Allowing operation (default)");
      return 0;
    }
    catch (Exception ex)
    {
      Log("Hook processing error: " + ex.Message);
      // On error, allow operation
      return 0;
    }
  }
}
