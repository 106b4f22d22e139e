using Code.DTOs;
using GitignoreParserNet;
using Microsoft.AspNetCore.Http;

namespace Code.Services;

/// <summary>
/// Service for file system operations with security and proper error handling.
/// </summary>
public interface IFilesService
{
    /// <summary>
    /// Gets information about files and directories at the specified path.
    /// </summary>
    Task<FileListResponseDto> GetFilesAsync(string path, string repo = Repos.Project);
    
    /// <summary>
    /// Gets a hierarchical file tree structure starting from the specified target path.
    /// </summary>
    Task<FileTreeResponseDto> GetFileTreeAsync(string targetPath, string repo = Repos.Project);
    
    /// <summary>
    /// Gets the content of a file at the specified path.
    /// </summary>
    Task<string> GetFileContentAsync(string path, string repo = Repos.Project);
    
    /// <summary>
    /// Saves content to an existing file at the specified path.
    /// </summary>
    Task<FileOperationResponseDto> SaveFileContentAsync(string path, string content, string repo = Repos.Project);
    
    /// <summary>
    /// Creates a new folder within the specified parent directory.
    /// </summary>
    Task<FileOperationResponseDto> CreateFolderAsync(string parentPath, string name, string repo = Repos.Project);
    
    /// <summary>
    /// Renames a file or directory by moving it to the same directory with a new name.
    /// </summary>
    Task<FileOperationResponseDto> RenameItemAsync(string oldPath, string newName, string repo = Repos.Project);
    
    /// <summary>
    /// Moves a file or directory from one location to another.
    /// </summary>
    Task<FileOperationResponseDto> MoveItemAsync(string oldPath, string newPath, string repo = Repos.Project);
    
    /// <summary>
    /// Copies a file or directory from one location to another.
    /// </summary>
    Task<FileOperationResponseDto> CopyItemAsync(string oldPath, string newPath, string repo = Repos.Project);
    
    /// <summary>
    /// Deletes a file or directory at the specified path.
    /// </summary>
    Task<FileOperationResponseDto> DeleteItemAsync(string path, string repo = Repos.Project);
    
    /// <summary>
    /// Uploads one or more files to the specified directory.
    /// </summary>
    Task<FileOperationResponseDto> UploadFilesAsync(string parentPath, IFormFileCollection files, string repo = Repos.Project);
    
    /// <summary>
    /// Downloads a file by streaming its content and determining proper MIME type.
    /// </summary>
    Task<(Stream stream, string fileName, string contentType)> DownloadFileAsync(string path, string repo = Repos.Project);
    
    /// <summary>
    /// Gets the total size of a folder and all its contents in bytes.
    /// </summary>
    Task<long> GetFolderSizeAsync(string path, string repo = Repos.Project);

    /// <summary>
    /// Gets the root path of the specified repository.
    /// </summary>
    string GetRootPathForRepo(string repo);

    /// <summary>
    /// Gets the full path for a relative path, optionally below the given root path.
    /// </summary>
    string GetFullPath(string relativePath, string? rootPath = null);

    /// <summary>
    /// Gets the root path of the workspace.
    /// </summary>
    string GetWorkspaceRoot();
}
