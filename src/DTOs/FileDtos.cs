namespace Code.DTOs;

/// <summary>
/// A file or directory in a file list.
/// </summary>
public class FileItemDto
{
    public string Name { get; set; } = string.Empty;

    /// <summary>Path relative to the repository root, with forward slashes.</summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>"directory" or "file".</summary>
    public string Type { get; set; } = "file";

    /// <summary>
    /// Nullable, so an item can carry no size or modification time.
    /// </summary>
    public long? Size { get; set; }
    public DateTime? LastModified { get; set; }
}

/// <summary>
/// A node of the file tree; <see cref="Children"/> is null for files and for directories not loaded.
/// </summary>
public class FileTreeItemDto
{
    public string Name { get; set; } = string.Empty;

    /// <summary>Path relative to the repository root, with forward slashes.</summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>"directory" or "file".</summary>
    public string Type { get; set; } = "file";

    /// <summary>
    /// Null means a file or an unloaded directory. An empty list means a loaded directory with no
    /// entries.
    /// </summary>
    public List<FileTreeItemDto>? Children { get; set; }
}

/// <summary>
/// Result of a file operation (create, rename, move, copy, delete, upload, save).
/// </summary>
public class FileOperationResponseDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;

    /// <summary>Token count of the saved content (set after a save).</summary>
    public int? TokenCount { get; set; }
}

/// <summary>
/// Request to save the content of a file.
/// </summary>
public class SaveFileRequestDto
{
    public string Path { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}

/// <summary>
/// Request to rename a file or directory.
/// </summary>
public class RenameItemRequestDto
{
    public string OldPath { get; set; } = string.Empty;
    /// <summary>
    /// A name only, unlike MoveItemRequestDto, which carries a full new path.
    /// </summary>
    public string NewName { get; set; } = string.Empty;
}

/// <summary>
/// Request to move a file or directory.
/// </summary>
public class MoveItemRequestDto
{
    public string OldPath { get; set; } = string.Empty;
    public string NewPath { get; set; } = string.Empty;
}

/// <summary>
/// Request to copy a file or directory.
/// </summary>
public class CopyItemRequestDto
{
    public string OldPath { get; set; } = string.Empty;
    public string NewPath { get; set; } = string.Empty;
}

/// <summary>
/// Request to create a folder.
/// </summary>
public class CreateFolderRequestDto
{
    public string ParentPath { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
