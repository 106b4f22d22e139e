namespace Code.DTOs;

/// <summary>
/// DTO for the file list response.
/// </summary>
public class FileListResponseDto
{
    /// <summary>
    /// Items and Path default to empty values, so neither is null unless set so.
    /// </summary>
    public List<FileItemDto> Items { get; set; } = new();
    public string Path { get; set; } = string.Empty;
}
