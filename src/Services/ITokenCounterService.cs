using GitignoreParserNet;

namespace Code.Services;

/// <summary>
/// Service for counting tokens in text content and files using tiktoken encoding.
/// </summary>
public interface ITokenCounterService
{
    /// <summary>
    /// Count tokens in text content
    /// </summary>
    /// <param name="content">Text content to analyze</param>
    /// <returns>Number of tokens</returns>
    Task<int> CountTokensAsync(string content);
    
    /// <summary>
    /// Count tokens in a file
    /// </summary>
    /// <param name="path">File path</param>
    /// <param name="repo">Repository type (project, .claude, .allarel, workspace, skills)</param>
    /// <returns>Number of tokens</returns>
    Task<int> CountTokensInFileAsync(string path, string repo = Repos.Project);
    
    /// <summary>
    /// Count tokens in a folder (recursively counts all text files)
    /// </summary>
    /// <param name="path">Folder path</param>
    /// <param name="repo">Repository type (project, .claude, .allarel, workspace, skills)</param>
    /// <returns>Total number of tokens in all text files within the folder</returns>
    Task<int> CountTokensInFolderAsync(string path, string repo = Repos.Project);
}
