using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Code.Models;

namespace Code.Services;

public class WorkspaceService
{
    private readonly Microsoft.Extensions.Logging.ILogger<WorkspaceService> _logger;
    private readonly ProjectSettingsService _projectSettingsService;

    /// <summary>
    /// This is set on the first GetStoragePath call and reused afterwards.
    /// </summary>
    private string _storagePath;

    public WorkspaceService(Microsoft.Extensions.Logging.ILogger<WorkspaceService> logger, ProjectSettingsService projectSettingsService)
    {
        this._logger = logger;
        this._projectSettingsService = projectSettingsService;
    }

    /// <summary>
    /// This depends on the process working directory, not on the executable location.
    /// </summary>
    public string GetCurrentDirectory()
    {
        return Directory.GetCurrentDirectory();
    }

    /// <summary>
    /// Gets the workspace folder path using Git repository detection and project indicators
    /// </summary>
    /// <returns>Workspace folder path</returns>
    public string GetWorkspacePath()
    {
        // First try to get the project path from ProjectSettingsService
        string projectPath = this._projectSettingsService.GetProjectRoot();
        this._logger.LogInformation("Using project root from ProjectSettingsService: {ProjectPath}", projectPath);

        // The project root is used only if it is set and exists. Otherwise the search starts from
        // the working directory.
        if (!string.IsNullOrEmpty(projectPath) && Directory.Exists(projectPath))
        {
            this._logger.LogInformation("Using project path: {ProjectPath}", projectPath);
            return projectPath;
        }

        // Fall back to existing logic
        string currentDir = this.GetCurrentDirectory();
        this._logger.LogInformation("Current directory: {CurrentDir}", currentDir);

        // Search up the directory tree for a project root indicator
        string searchDir = currentDir;
        // The first directory upward with any indicator wins. With /repo/tools holding a .py file,
        // /repo/tools is returned even if /repo has .git.
        while (!string.IsNullOrEmpty(searchDir))
        {
            this._logger.LogInformation("Checking workspace path: {WorkspacePath}", searchDir);

            // Check for Git repository (highest priority)
            bool gitExists = Directory.Exists(Path.Combine(searchDir, ".git"));

            // Check for project indicators in order of confidence
            bool slnFound = Directory.GetFiles(searchDir, "*.sln").Any();
            bool packageJsonFound = Directory.GetFiles(searchDir, "package.json").Any();
            bool csprojFound = Directory.GetFiles(searchDir, "*.csproj").Any();
            // A single .py file counts as much as .git.
            bool pyFound = Directory.GetFiles(searchDir, "*.py").Any();

            this._logger.LogInformation("Workspace indicators - Git: {HasGit}, SLN: {HasSln}, Package.json: {HasPackageJson}, " +
                                       "CSPROJ: {HasCsproj}, PY: {HasPy}",
                gitExists, slnFound, packageJsonFound, csprojFound, pyFound);

            // If we found any strong indicator, return the current directory
            if (gitExists || slnFound || packageJsonFound || csprojFound || pyFound)
            {
                this._logger.LogInformation("Found workspace indicators, returning path: {WorkspacePath}", searchDir);
                return searchDir;
            }

            // Move up one directory
            DirectoryInfo? parent = Directory.GetParent(searchDir);
            // At the filesystem root GetParent gives null, and the result is the working
            // directory, not the root.
            if (parent == null)
            {
                this._logger.LogInformation("Reached root directory, stopping search");
                break;
            }

            searchDir = parent.FullName;
        }

        // If we didn't find any indicators, return the current directory
        this._logger.LogInformation("No workspace indicators found, returning current directory: {CurrentDir}", currentDir);
        return currentDir;
    }

    /// <summary>
    /// Gets the workspace folder name
    /// </summary>
    /// <returns>Workspace folder name</returns>
    public string GetWorkspaceFolderName()
    {
        string workspacePath = this.GetWorkspacePath();
        // For a drive root, DirectoryInfo.Name is the root itself, for example "C:\".
        return new DirectoryInfo(workspacePath).Name;
    }

    /// <summary>
    /// Gets the application storage folder
    /// </summary>
    /// <returns>Application storage folder</returns>
    public string GetStoragePath()
    {
        // The path is fixed after the first call, so a later brand change does not move it.
        if (string.IsNullOrEmpty(this._storagePath))
        {
            // Get the LocalApplicationData folder which is typically: C:\Users\<Username>\AppData\Local
            string localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            this._storagePath = Path.Combine(localAppDataPath, BrandService.Current.CurrentBrand.ExeName);

            // Ensure the directory exists using Extensions
            Extensions.CreateDirectory(this._storagePath);
        }
        return this._storagePath;
    }

    /// <summary>
    /// Gets the workspace files
    /// </summary>
    /// <param name="searchTerm">Search term to filter files</param>
    /// <returns>List of workspace files</returns>
    public async Task<List<WorkspaceFile>> GetWorkspaceFilesAsync(string searchTerm = null)
    {
        string workspacePath = this.GetWorkspacePath();

        if (string.IsNullOrEmpty(workspacePath))
        {
            return new List<WorkspaceFile>();
        }

        var files = new List<WorkspaceFile>();
        // The term and the names are both lowercased with the current culture, so matching ignores
        // case.
        string lowerSearchTerm = searchTerm?.ToLower() ?? string.Empty;

        // Define excluded directories
        string[] excludedDirs = new string[] {
            "node_modules", ".git", "dist", "build", ".next",
            ".nuxt", "target", "bin", "obj", "__pycache__"
        };

        // Recursively search for files
        await this.SearchDirectoryAsync(workspacePath, workspacePath, files, lowerSearchTerm, excludedDirs);

        // Sort files by name and return the first 50
        return files.OrderBy(f => f.Name).Take(50).ToList();
    }

    private async Task SearchDirectoryAsync(string rootPath, string directory, List<WorkspaceFile> files, string searchTerm, string[] excludedDirs)
    {
        try
        {
            // Search files in current directory
            foreach (string file in Directory.GetFiles(directory))
            {
                string fileName = Path.GetFileName(file);
                string relativePath = Path.GetRelativePath(rootPath, file);

                // If we have a search term, check if the file matches
                if (string.IsNullOrEmpty(searchTerm) ||
                    fileName.ToLower().Contains(searchTerm) ||
                    relativePath.ToLower().Contains(searchTerm))
                {
                    files.Add(new WorkspaceFile
                    {
                        Name = fileName,
                        Path = relativePath,
                        FsPath = file
                    });
                }
            }

            // Recursively search subdirectories
            foreach (string subDir in Directory.GetDirectories(directory))
            {
                string dirName = Path.GetFileName(subDir);

                // Skip excluded directories
                if (!excludedDirs.Contains(dirName, StringComparer.OrdinalIgnoreCase))
                {
                    await this.SearchDirectoryAsync(rootPath, subDir, files, searchTerm, excludedDirs);
                }
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // Skip inaccessible folders
            this._logger.LogException(ex, "Unauthorized access to directory: {Directory}", directory);
        }
    }
}
