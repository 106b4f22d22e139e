/*
 * Exposes file operations over HTTP under api/files, where each action takes a repo query value
 * that defaults to "project". Path work goes to IFilesService, and token counts come from
 * ITokenCounterService. Most actions follow one pattern: check the required input, await the
 * service, map the outcome to a status code, and log any exception before answering 500 with a
 * small error object. Operations that return FileOperationResponseDto answer 400 with that same
 * DTO when Success is false, so callers see the service's own result. GetFilesList is different:
 * it reads the process's current directory straight from disk and takes no repo.
 */
using Code.DTOs;
using Code.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Code.Controllers;

/// <summary>
/// ApiController makes ASP.NET Core answer 400 on its own when model validation fails, before the
/// action body runs.
/// </summary>
[ApiController]
[Route("api/files")]
public class FilesController : ControllerBase
{
    /// <summary>
    /// All three dependencies are assigned once in the constructor and are only read after that.
    /// </summary>
    private readonly IFilesService _filesService;
    private readonly ILogger<FilesController> _logger;
    private readonly ITokenCounterService _tokenCounterService;

    public FilesController(
        ILogger<FilesController> logger,
        IFilesService filesService,
        WorkspaceService workspaceService,
        ITokenCounterService tokenCounterService)
    {
        _logger = logger;
        _filesService = filesService;
        _tokenCounterService = tokenCounterService;
    }

    /// <summary>
    /// Path and repo go to the service unchanged, and an empty path is not rejected here, so the
    /// service decides what an empty path lists.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetFiles(
        [FromQuery] string path = "",
        [FromQuery] string repo = "project")
    {
        try
        {
            FileListResponseDto result = await _filesService.GetFilesAsync(path, repo);
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get files for path: {Path}, repo: {Repo}", path, repo);
            return StatusCode(500, new { error = "Failed to load files".Translate() });
        }
    }

    /// <summary>
    /// This action works like GetFiles but returns the tree DTO. Any failure, including a bad path,
    /// becomes a 500 response.
    /// </summary>
    [HttpGet("tree")]
    public async Task<IActionResult> GetFileTree(
        [FromQuery] string path = "",
        [FromQuery] string repo = "project")
    {
        try
        {
            FileTreeResponseDto result = await _filesService.GetFileTreeAsync(path, repo);
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get file tree for path: {Path}, repo: {Repo}", path, repo);
            return StatusCode(500, new { error = "Failed to load file tree".Translate() });
        }
    }

    [HttpGet("content")]
    public async Task<IActionResult> GetFileContent(
        [FromQuery] string path,
        [FromQuery] string repo = "project")
    {
        try
        {
            // A null, empty or whitespace-only path is rejected before the service is called.
            if (string.IsNullOrWhiteSpace(path))
            {
                return BadRequest(new { error = "Path is required".Translate() });
            }

            string? content = await _filesService.GetFileContentAsync(path, repo);
            // A null result from the service means the file is missing or unreadable. It gets a
            // 404, separate from the thrown-exception cases below.
            if (content == null)
                return NotFound(new { error = "File not found or cannot be read".Translate() });


            // The content is returned as raw text with an explicit UTF-8 charset instead of being
            // wrapped in JSON.
            return Content(content, "text/plain; charset=utf-8");
        }
        catch (UnauthorizedAccessException ex)
        {
            // Denied access is logged only as a warning and answers 403, not 500. The specific
            // catch clauses come before the general Exception one, as C# requires.
            _logger.LogWarning(ex, "Access denied to file: {Path}", path);
            return StatusCode(403, new { error = "Access denied".Translate() });
        }
        catch (FileNotFoundException ex)
        {
            // A FileNotFoundException thrown by the service also maps to 404, with a shorter
            // message than the null-content case.
            _logger.LogWarning(ex, "File not found: {Path}", path);
            return NotFound(new { error = "File not found".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get file content: {Path}", path);
            return StatusCode(500, new { error = "Failed to read file".Translate() });
        }
    }

    [HttpPost("folder")]
    public async Task<IActionResult> CreateFolder(
        [FromBody] CreateFolderRequestDto request,
        [FromQuery] string repo = "project")
    {
        try
        {
            // The parent path and the new folder name travel separately, and the service combines
            // them.
            FileOperationResponseDto result = await _filesService.CreateFolderAsync(request.ParentPath, request.Name, repo);

            if (!result.Success)
            {
                // The failed DTO itself is the body, so its own fields reach the client unchanged.
                return BadRequest(result);
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create folder: {ParentPath}/{Name}, repo: {Repo}", request.ParentPath, request.Name, repo);
            return StatusCode(500, new { error = "Failed to create folder".Translate() });
        }
    }

    [HttpPut("rename")]
    public async Task<IActionResult> RenameItem(
        [FromBody] RenameItemRequestDto request,
        [FromQuery] string repo = "project")
    {
        try
        {
            // RenameItem takes a new name, while move and copy take a full new path.
            FileOperationResponseDto result = await _filesService.RenameItemAsync(request.OldPath, request.NewName, repo);

            if (!result.Success)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to rename item: {OldPath} to {NewName}, repo: {Repo}", request.OldPath, request.NewName, repo);
            return StatusCode(500, new { error = "Failed to rename item".Translate() });
        }
    }

    [HttpPut("move")]
    public async Task<IActionResult> MoveItem(
        [FromBody] MoveItemRequestDto request,
        [FromQuery] string repo = "project")
    {
        try
        {
            // The move request has the same OldPath/NewPath shape as copy and differs only in the
            // service call.
            FileOperationResponseDto result = await _filesService.MoveItemAsync(request.OldPath, request.NewPath, repo);

            if (!result.Success)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to move item: {OldPath} to {NewPath}, repo: {Repo}", request.OldPath, request.NewPath, repo);
            return StatusCode(500, new { error = "Failed to move item".Translate() });
        }
    }

    [HttpPut("copy")]
    public async Task<IActionResult> CopyItem(
        [FromBody] CopyItemRequestDto request,
        [FromQuery] string repo = "project")
    {
        try
        {
            FileOperationResponseDto result = await _filesService.CopyItemAsync(request.OldPath, request.NewPath, repo);

            if (!result.Success)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to copy item: {OldPath} to {NewPath}, repo: {Repo}", request.OldPath, request.NewPath, repo);
            return StatusCode(500, new { error = "Failed to copy item".Translate() });
        }
    }

    [HttpDelete]
    public async Task<IActionResult> DeleteItem(
        [FromQuery] string path,
        [FromQuery] string repo = "project")
    {
        try
        {
            // Unlike the read endpoints, delete does no blank-path check before calling the
            // service.
            FileOperationResponseDto result = await _filesService.DeleteItemAsync(path, repo);

            if (!result.Success)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete item: {Path}, repo: {Repo}", path, repo);
            return StatusCode(500, new { error = "Failed to delete item".Translate() });
        }
    }

    [HttpPost("upload")]
    public async Task<IActionResult> UploadFiles(
        [FromForm] string? parentPath,
        [FromForm] IFormFileCollection files,
        [FromQuery] string repo = "project")
    {
        try
        {
            // files may be null when the form lacks that field, so its count is logged as 0
            // instead of throwing. This log runs before validation.
            _logger.LogInformation("FilesController.UploadFiles called with parentPath: '{ParentPath}', files count: {FilesCount}, repo: {Repo}", 
                parentPath ?? "NULL", files?.Count ?? 0, repo);

            // A null collection and an empty one are rejected alike, before any service call.
            if (files == null || files.Count == 0)
            {
                return BadRequest(new { success = false, error = "No files provided".Translate() });
            }

            // Handle null parentPath by converting to empty string
            if (parentPath == null)
            {
                parentPath = string.Empty;
            }
            
            _logger.LogInformation("After null handling, parentPath: '{ParentPath}'", parentPath);

            // From here parentPath is never null, so an omitted form field and an empty one reach
            // the service the same way.
            FileOperationResponseDto result = await _filesService.UploadFilesAsync(parentPath, files, repo);

            if (!result.Success)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            // At this point parentPath is already the converted value whenever the failure came
            // from the service call.
            _logger.LogError(ex, "Failed to upload files to: {ParentPath}, repo: {Repo}", parentPath, repo);
            return StatusCode(500, new { error = "Failed to upload files".Translate() });
        }
    }

    [HttpGet("download")]
    public async Task<IActionResult> DownloadFile(
        [FromQuery] string path,
        [FromQuery] string repo = "project")
    {
        try
        {
            (Stream, string, string) result = await _filesService.DownloadFileAsync(path, repo);

            // The tuple is read by position: Item1 is the stream, Item3 becomes the content type
            // and Item2 becomes the download file name. The returned file result takes over the
            // stream and disposes it after the response is written.
            return File(result.Item1, result.Item3, result.Item2);
        }
        catch (FileNotFoundException ex)
        {
            // A missing file answers 404. Every other error, including a blank path that the
            // service rejects, answers 500.
            _logger.LogWarning(ex, "File not found: {Path}, repo: {Repo}", path, repo);
            return NotFound(new { error = "File not found".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download file: {Path}, repo: {Repo}", path, repo);
            return StatusCode(500, new { error = "Failed to download file".Translate() });
        }
    }

    [HttpGet("folder-size")]
    public async Task<IActionResult> GetFolderSize(
        [FromQuery] string path,
        [FromQuery] string repo = "project")
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return BadRequest(new { error = "Path is required".Translate() });
            }

            // The service's total is returned under the JSON property "size", with no unit
            // attached here.
            long size = await _filesService.GetFolderSizeAsync(path, repo);

            return Ok(new { size });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get folder size: {Path}, repo: {Repo}", path, repo);
            return StatusCode(500, new { error = "Failed to get folder size".Translate() });
        }
    }

    [HttpGet("token-count")]
    public async Task<IActionResult> GetTokenCount(
        [FromQuery] string path,
        [FromQuery] string repo = "project")
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return BadRequest(new { error = "Path is required".Translate() });
            }

            // The count comes from the service reading the stored file, not from any request body.
            int tokenCount = await _tokenCounterService.CountTokensInFileAsync(path, repo);

            return Ok(new { tokenCount });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get token count: {Path}, repo: {Repo}", path, repo);
            return StatusCode(500, new { error = "Failed to get token count".Translate() });
        }
    }

    [HttpGet("folder-token-count")]
    public async Task<IActionResult> GetFolderTokenCount(
        [FromQuery] string path,
        [FromQuery] string repo = "project")
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return BadRequest(new { error = "Path is required".Translate() });
            }

            // A folder count returns a single int total in the same shape as the single-file
            // endpoint.
            int tokenCount = await _tokenCounterService.CountTokensInFolderAsync(path, repo);

            return Ok(new { tokenCount });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get folder token count: {Path}, repo: {Repo}", path, repo);
            return StatusCode(500, new { error = "Failed to get folder token count".Translate() });
        }
    }
    [HttpPost("save")]
    public async Task<IActionResult> SaveFile(
        [FromBody] SaveFileRequestDto request,
        [FromQuery] string repo = "project")
    {
        try
        {
            // Content is not checked here, so an empty string is saved as an empty file if the
            // service accepts it.
            if (string.IsNullOrWhiteSpace(request.Path))
            {
                return BadRequest(new { error = "Path is required".Translate() });
            }

            FileOperationResponseDto result = await _filesService.SaveFileContentAsync(request.Path, request.Content, repo);

            if (!result.Success)
            {
                return BadRequest(result);
            }

            // The token count runs only after a successful save, and it is taken from
            // request.Content instead of rereading the file. A failed save therefore returns 400
            // with TokenCount left unset.
            result.TokenCount = await _tokenCounterService.CountTokensAsync(request.Content);
            return Ok(result);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Denied access maps to 403 here, just as in GetFileContent.
            _logger.LogWarning(ex, "Access denied to file: {Path}, repo: {Repo}", request.Path, repo);
            return StatusCode(403, new { error = "Access denied".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save file: {Path}, repo: {Repo}", request.Path, repo);
            return StatusCode(500, new { error = "Failed to save file".Translate() });
        }
    }


    [HttpGet("list")]
    public IActionResult GetFilesList()
    {
        try
        {
            // The list holds anonymous objects as object, so they serialize by their property
            // names.
            List<object> files = [];

            // Add the current directory's entries to the list
            string[] commonPaths = [
                Directory.GetCurrentDirectory()
            ];

            // The array holds just the current working directory, so the loop runs once.
            foreach (string basePath in commonPaths)
            {
                // If the directory is missing, the result is an empty list rather than an error.
                if (Directory.Exists(basePath))
                {
                    // Get files from this directory (limit to avoid huge lists)
                    var directoryFiles = Directory
                        .GetFileSystemEntries(basePath, "*", SearchOption.TopDirectoryOnly)
                        .Take(50) // Limit to 50 items per directory
                        .Select(entry =>
                        {
                            // entry is a full path because the base path is absolute, so Path is
                            // returned as an absolute path.
                            string name = Path.GetFileName(entry);
                            string path = entry;
                            // Anything that is not a directory is labelled "file", even if it has
                            // been deleted since it was enumerated.
                            string type = Directory.Exists(entry) ? "directory" : "file";
                            // Size and LastModified are filled only for files and stay null for
                            // directories. Each File.Exists call and each new FileInfo reads the
                            // disk again.
                            long? size = System.IO.File.Exists(entry) ? new FileInfo(entry).Length : null;
                            // LastWriteTime is in the server's local time zone.
                            DateTime? lastModified = System.IO.File.Exists(entry) ? new FileInfo(entry).LastWriteTime : null;

                            return new
                            {
                                Name = name,
                                Path = path,
                                Type = type,
                                Size = size,
                                LastModified = lastModified
                            };
                        })
                        .ToList();
                    // The results from the directory are appended in enumeration order, with no
                    // sorting.
                    files.AddRange(directoryFiles);
                }
            }

            // The files are wrapped under a "files" property instead of being returned as a bare
            // array.
            return Ok(new { files });
        }
        catch (Exception ex)
        {
            // Any I/O error while listing, such as a permission failure on one entry, stops the
            // whole listing and answers 500.
            _logger.LogError(ex, "Failed to get files list");
            return StatusCode(500, new { error = "Failed to load files".Translate() });
        }
    }
}
