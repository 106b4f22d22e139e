using Code.DTOs;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;

namespace Code.Services;

/// <summary>
/// File system operations inside a repository folder (the project or the skills folder).
/// Every path is relative to the repository root; a path that leaves the root is refused
/// with <see cref="UnauthorizedAccessException"/>.
/// </summary>
public class FilesService : IFilesService
{
    private readonly ILogger<FilesService> _logger;
    private readonly WorkspaceService _workspaceService;
    private readonly SkillsService _skillsService;

    public FilesService(ILogger<FilesService> logger, WorkspaceService workspaceService, SkillsService skillsService)
    {
        _logger = logger;
        _workspaceService = workspaceService;
        _skillsService = skillsService;
    }

    /// <summary>
    /// Unlike the write operations, a missing directory throws here instead of returning a failure
    /// result.
    /// </summary>
    public Task<FileListResponseDto> GetFilesAsync(string path, string repo = Repos.Project)
    {
        string root = GetRootPathForRepo(repo);
        string fullPath = GetFullPath(path, root);
        if (!Directory.Exists(fullPath))
        {
            throw new DirectoryNotFoundException($"Directory not found: {path}");
        }

        // Directories come first, because false sorts before true. Within each group, names are
        // sorted ignoring case. Size stays null for directories.
        var items = new DirectoryInfo(fullPath).EnumerateFileSystemInfos()
            .OrderBy(e => e is FileInfo)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .Select(e => new FileItemDto
            {
                Name = e.Name,
                Path = RelativePath(root, e.FullName),
                Type = e is DirectoryInfo ? "directory" : "file",
                Size = e is FileInfo file ? file.Length : null,
                LastModified = e.LastWriteTimeUtc
            })
            .ToList();

        return Task.FromResult(new FileListResponseDto { Items = items, Path = RelativePath(root, fullPath) });
    }

    public Task<FileTreeResponseDto> GetFileTreeAsync(string targetPath, string repo = Repos.Project)
    {
        string root = GetRootPathForRepo(repo);
        string fullTarget = GetFullPath(targetPath, root);
        bool isDirectory = Directory.Exists(fullTarget);
        if (!isDirectory && !File.Exists(fullTarget))
        {
            throw new FileNotFoundException($"Path not found: {targetPath}");
        }

        // Expand the root's subdirectories that lead to the target, and the target itself when it is a directory
        var expandedPaths = new List<string>();
        // Only the folders above the target are expanded, plus the target itself when it is a
        // directory. Example: the file "src/app/x.cs" has 3 segments and expands "src" and
        // "src/app". The directory "src/app" expands the same two. The root itself has an empty
        // relative path and expands nothing.
        string relativeTarget = RelativePath(root, fullTarget);
        string[] segments = relativeTarget.Split('/', StringSplitOptions.RemoveEmptyEntries);
        int expandedCount = isDirectory ? segments.Length : segments.Length - 1;
        for (int i = 1; i <= expandedCount; i++)
        {
            expandedPaths.Add(string.Join('/', segments.Take(i)));
        }

        return Task.FromResult(new FileTreeResponseDto
        {
            Tree = BuildTreeLevel(root, root, expandedPaths),
            ExpandedPaths = expandedPaths,
            TargetType = isDirectory ? "directory" : "file"
        });
    }

    /// <summary>
    /// Only directories whose '/'-separated relative path is listed in expandedPaths are read
    /// further. Others keep Children null, so the tree holds one level below each expanded folder.
    /// The Contains match is case-sensitive.
    /// </summary>
    private static List<FileTreeItemDto> BuildTreeLevel(string root, string directory, List<string> expandedPaths)
    {
        return new DirectoryInfo(directory).EnumerateFileSystemInfos()
            .OrderBy(e => e is FileInfo)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .Select(e =>
            {
                string path = RelativePath(root, e.FullName);
                return new FileTreeItemDto
                {
                    Name = e.Name,
                    Path = path,
                    Type = e is DirectoryInfo ? "directory" : "file",
                    Children = e is DirectoryInfo && expandedPaths.Contains(path)
                        ? BuildTreeLevel(root, e.FullName, expandedPaths)
                        : null
                };
            })
            .ToList();
    }

    public async Task<string> GetFileContentAsync(string path, string repo = Repos.Project)
    {
        string fullPath = GetFullPath(path, GetRootPathForRepo(repo));
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException($"File not found: {path}");
        }

        return await File.ReadAllTextAsync(fullPath);
    }

    public async Task<FileOperationResponseDto> SaveFileContentAsync(string path, string content, string repo = Repos.Project)
    {
        // Only an existing file is overwritten; this never creates one. Null content writes an
        // empty file.
        string fullPath = GetFullPath(path, GetRootPathForRepo(repo));
        if (!File.Exists(fullPath))
        {
            return Failure($"File not found: {path}");
        }

        await File.WriteAllTextAsync(fullPath, content ?? string.Empty);
        _logger.LogInformation("Saved file {Path} in {Repo}", path, repo);
        return Succeeded($"File saved: {path}");
    }

    public Task<FileOperationResponseDto> CreateFolderAsync(string parentPath, string name, string repo = Repos.Project)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return Task.FromResult(Failure("Folder name is required"));
        }

        string root = GetRootPathForRepo(repo);
        string parent = GetFullPath(parentPath, root);
        if (!Directory.Exists(parent))
        {
            return Task.FromResult(Failure($"Parent folder not found: {parentPath}"));
        }

        // The name may hold separators or "..", so the combined path is checked against the root
        // again. A name that leaves the root throws rather than returning a failure.
        string fullPath = EnsureInside(root, Path.Combine(parent, name));
        if (Directory.Exists(fullPath) || File.Exists(fullPath))
        {
            return Task.FromResult(Failure($"An item with this name already exists: {name}"));
        }

        // Also creates any missing folders of a nested name.
        Directory.CreateDirectory(fullPath);
        return Task.FromResult(Succeeded($"Folder created: {RelativePath(root, fullPath)}"));
    }

    public Task<FileOperationResponseDto> RenameItemAsync(string oldPath, string newName, string repo = Repos.Project)
    {
        if (string.IsNullOrWhiteSpace(newName))
        {
            return Task.FromResult(Failure("New name is required"));
        }

        string root = GetRootPathForRepo(repo);
        string source = GetFullPath(oldPath, root);
        // The new name is resolved in the source's own folder, then checked against the root.
        string target = EnsureInside(root, Path.Combine(Path.GetDirectoryName(source)!, newName));
        return Task.FromResult(MoveOrCopy(root, source, target, move: true));
    }

    public Task<FileOperationResponseDto> MoveItemAsync(string oldPath, string newPath, string repo = Repos.Project)
    {
        string root = GetRootPathForRepo(repo);
        string source = GetFullPath(oldPath, root);
        return Task.FromResult(MoveOrCopy(root, source, TargetPath(root, source, newPath), move: true));
    }

    public Task<FileOperationResponseDto> CopyItemAsync(string oldPath, string newPath, string repo = Repos.Project)
    {
        string root = GetRootPathForRepo(repo);
        string source = GetFullPath(oldPath, root);
        return Task.FromResult(MoveOrCopy(root, source, TargetPath(root, source, newPath), move: false));
    }

    /// <summary>
    /// The new full path of an item: <paramref name="newPath"/> itself, or the item's name inside it when it is an existing folder.
    /// </summary>
    private string TargetPath(string root, string source, string newPath)
    {
        // Example: moving "a/x.txt" to the existing folder "b" gives "b/x.txt". Moving it to
        // "b/y.txt", which is not a folder, gives that path as it stands.
        string target = GetFullPath(newPath, root);
        return Directory.Exists(target) ? EnsureInside(root, Path.Combine(target, Path.GetFileName(source))) : target;
    }

    private FileOperationResponseDto MoveOrCopy(string root, string source, string target, bool move)
    {
        bool isDirectory = Directory.Exists(source);
        if (!isDirectory && !File.Exists(source))
        {
            return Failure($"Item not found: {RelativePath(root, source)}");
        }

        // Never overwrites. An existing file or folder at the target fails the move and the copy
        // alike.
        if (Directory.Exists(target) || File.Exists(target))
        {
            return Failure($"An item already exists at: {RelativePath(root, target)}");
        }

        // The separator keeps a sibling such as "docs2" from counting as inside "docs". The
        // Ordinal comparison means case must match.
        if (isDirectory && target.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            return Failure("A folder cannot be moved or copied into itself");
        }

        // Creates the target's parent folders, so a move or copy may name folders that do not
        // exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        if (move)
        {
            if (isDirectory)
                Directory.Move(source, target);
            else
                File.Move(source, target);
        }
        else if (isDirectory)
        {
            CopyDirectory(source, target);
        }
        else
        {
            File.Copy(source, target);
        }

        string verb = move ? "Moved" : "Copied";
        _logger.LogInformation("{Verb} {Source} to {Target}", verb, source, target);
        return Succeeded($"{verb} {RelativePath(root, source)} to {RelativePath(root, target)}");
    }

    /// <summary>
    /// Recursive; every folder is created, empty ones included. File.Copy is called without
    /// overwrite, so an existing file at the destination throws.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (string file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        }

        foreach (string directory in Directory.GetDirectories(source))
        {
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
        }
    }

    public Task<FileOperationResponseDto> DeleteItemAsync(string path, string repo = Repos.Project)
    {
        string root = GetRootPathForRepo(repo);
        string fullPath = GetFullPath(path, root);
        // The comparison uses the normalized root, so "", "/" and "." are refused too, since each
        // resolves to the root.
        if (fullPath == GetFullPath(string.Empty, root))
        {
            return Task.FromResult(Failure("The root folder cannot be deleted"));
        }

        if (Directory.Exists(fullPath))
        {
            // Removes the folder with everything in it.
            Directory.Delete(fullPath, recursive: true);
        }
        else if (File.Exists(fullPath))
        {
            File.Delete(fullPath);
        }
        else
        {
            return Task.FromResult(Failure($"Item not found: {path}"));
        }

        _logger.LogInformation("Deleted {Path} in {Repo}", path, repo);
        return Task.FromResult(Succeeded($"Deleted: {path}"));
    }

    public async Task<FileOperationResponseDto> UploadFilesAsync(string parentPath, IFormFileCollection files, string repo = Repos.Project)
    {
        string root = GetRootPathForRepo(repo);
        string parent = GetFullPath(parentPath, root);
        if (!Directory.Exists(parent))
        {
            return Failure($"Folder not found: {parentPath}");
        }

        // Unlike SaveFileContentAsync, each file is created or overwritten, and folders in its
        // name are created first.
        foreach (IFormFile file in files)
        {
            // A file name may hold a relative path (folder upload)
            string target = EnsureInside(root, Path.Combine(parent, file.FileName));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Disposed at the end of each iteration, before the next file is opened.
            await using var stream = new FileStream(target, FileMode.Create, FileAccess.Write);
            await file.CopyToAsync(stream);
        }

        _logger.LogInformation("Uploaded {Count} files to {Parent} in {Repo}", files.Count, parentPath, repo);
        return Succeeded($"Uploaded {files.Count} files");
    }

    public Task<(Stream stream, string fileName, string contentType)> DownloadFileAsync(string path, string repo = Repos.Project)
    {
        string fullPath = GetFullPath(path, GetRootPathForRepo(repo));
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException($"File not found: {path}");
        }

        // The content type comes from the file extension. An unknown extension falls back to
        // application/octet-stream.
        if (!new FileExtensionContentTypeProvider().TryGetContentType(fullPath, out string? contentType))
        {
            contentType = "application/octet-stream";
        }

        // The caller owns the stream and must dispose it. FileShare.ReadWrite lets other writers
        // keep the file open while it is read.
        Stream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Task.FromResult((stream, Path.GetFileName(fullPath), contentType));
    }

    public Task<long> GetFolderSizeAsync(string path, string repo = Repos.Project)
    {
        string fullPath = GetFullPath(path, GetRootPathForRepo(repo));
        // Bytes of all files in the folder and every subfolder. The folder must exist, since no
        // check is made before enumerating.
        long size = new DirectoryInfo(fullPath)
            .EnumerateFiles("*", SearchOption.AllDirectories)
            .Sum(f => f.Length);
        return Task.FromResult(size);
    }

    /// <summary>
    /// repo must be one of the Repos constants; any other value throws ArgumentException.
    /// </summary>
    public string GetRootPathForRepo(string repo) => repo switch
    {
        Repos.Project => GetWorkspaceRoot(),
        Repos.Skills => _skillsService.GetSkillsPath(),
        _ => throw new ArgumentException($"Unknown repository: {repo}", nameof(repo))
    };

    public string GetFullPath(string relativePath, string? rootPath = null)
    {
        string root = rootPath ?? GetWorkspaceRoot();
        // Leading slashes are trimmed because Path.Combine drops the root when its second part is
        // rooted; this way "/src" stays under the root. Null or empty resolves to the root itself.
        return EnsureInside(root, Path.Combine(root, (relativePath ?? string.Empty).TrimStart('/', '\\')));
    }

    /// <summary>
    /// Normalizes <paramref name="path"/> and refuses it when it leaves <paramref name="root"/>.
    /// </summary>
    private static string EnsureInside(string root, string path)
    {
        // Trailing separators are removed from both paths, so the prefix test with one separator
        // added rejects siblings: root "/w/repo" does not contain "/w/repo2". The test is
        // case-sensitive. The returned path is normalized and has no trailing separator.
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        if (fullPath != fullRoot && !fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException($"Path is outside the repository: {path}");
        }

        return fullPath;
    }

    public string GetWorkspaceRoot() => Path.GetFullPath(_workspaceService.GetWorkspacePath());

    private static string RelativePath(string root, string fullPath)
    {
        // Separators become '/' on every platform, and the root itself becomes "" instead of ".".
        string relative = Path.GetRelativePath(root, fullPath).Replace('\\', '/');
        return relative == "." ? string.Empty : relative;
    }

    private static FileOperationResponseDto Succeeded(string message) => new() { Success = true, Message = message };

    private static FileOperationResponseDto Failure(string message) => new() { Success = false, Message = message };
}
