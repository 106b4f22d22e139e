/*
 * Versioned set of server configurations keyed by name, with version defaulting to "1.0".
 */
using System.Collections.Generic;

namespace Code.Models;

public class McpConfig
{
    public string Version { get; set; } = "1.0";
    public Dictionary<string, McpServerConfig> Servers { get; set; } = new();
}
