namespace Code.Models;

/// <summary>
/// Stored tool permissions: a tool name maps to true (always allowed) or to the allowed Bash commands.
/// </summary>
public class PermissionSettings
{
    public Dictionary<string, object> AlwaysAllow { get; set; } = new();
}
