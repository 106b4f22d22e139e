namespace Code.Services;

/// <summary>
/// Path is relative to the workspace root. FsPath is the path as enumerated on disk.
/// </summary>
public class WorkspaceFile
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string FsPath { get; set; } = "";
}
