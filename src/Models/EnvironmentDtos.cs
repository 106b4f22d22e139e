/*
 * Transfer shapes for a named environment and its variables. Each variable has a name, a value and
 * a system-reference flag, with strings empty by default.
 */
using System.Collections.Generic;

namespace Code.Models;

public class EnvironmentDto
{
    public string Name { get; set; } = string.Empty;
    public List<EnvironmentVariableDto> Variables { get; set; } = new();
}

public class EnvironmentVariableDto
{
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public bool IsSystemReference { get; set; }
}
