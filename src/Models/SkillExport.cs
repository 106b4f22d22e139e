namespace Code.Models;

/// <summary>
/// A skill in export/import form: files keyed by their relative path.
/// </summary>
public class SkillExport
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public Dictionary<string, string> Files { get; set; } = new();
    public string ExportedAt { get; set; } = string.Empty;
}
