namespace Code.DTOs;

/// <summary>
/// DTO for the file tree response.
/// </summary>
public class FileTreeResponseDto
{
    public List<FileTreeItemDto> Tree { get; set; } = new();
    public List<string> ExpandedPaths { get; set; } = new();
    /// <summary>
    /// TargetType is "file" whenever the builder leaves it unset.
    /// </summary>
    public string TargetType { get; set; } = "file";
}
