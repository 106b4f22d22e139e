namespace Code.Models;

/// <summary>
/// One MCP server of mcp.yml, as McpService hands it to "claude mcp add".
/// </summary>
public class McpServerConfig
{
    public bool Enabled { get; set; } = true;

    /// <summary>Transport: "stdio", "http" or "sse".</summary>
    public string Type { get; set; } = "stdio";

    /// <summary>The command a stdio server runs.</summary>
    public string? Command { get; set; }

    public string[]? Args { get; set; }

    public Dictionary<string, string>? Env { get; set; }

    /// <summary>The address of an http or sse server.</summary>
    public string? Url { get; set; }

    public Dictionary<string, string>? Headers { get; set; }
}

/// <summary>
/// A server that "claude mcp list" reports, marked as managed by mcp.yml ("app") or not ("external").
/// </summary>
public class McpServerInfo
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public string Source { get; set; } = string.Empty;
    public McpServerConfig? Config { get; set; }
}
