namespace Code.Data;

/// <summary>A remembered tool permission (table "permissions", see PermissionMapping).</summary>
public class Permission
{
    public virtual int Id { get; set; }

    public virtual string ToolName { get; set; } = string.Empty;

    /// <summary>Command or command pattern; empty for "the whole tool".</summary>
    public virtual string Command { get; set; } = string.Empty;

    public virtual bool Allowed { get; set; }

    /// <summary>
    /// Both defaults are UTC, taken at construction; nothing here refreshes UpdatedAt when the row
    /// changes.
    /// </summary>
    public virtual DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public virtual DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
