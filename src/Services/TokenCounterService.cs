using Tiktoken;

namespace Code.Services;

/// <summary>
/// Counts tokens with the tiktoken cl100k_base encoding. Binary files (a NUL byte in their first 8000 bytes) count 0.
/// </summary>
public class TokenCounterService : ITokenCounterService
{
    /// <summary>
    /// Only the first 8000 bytes are searched for a NUL, so a text file with a NUL further in is
    /// still counted as text.
    /// </summary>
    private const int BinaryProbeLength = 8000;

    private readonly Encoder _encoder = new(new Tiktoken.Encodings.Cl100KBase());
    private readonly IFilesService _filesService;

    public TokenCounterService(IFilesService filesService)
    {
        _filesService = filesService;
    }

    public Task<int> CountTokensAsync(string content)
    {
        // Null or empty content gives 0 without calling the encoder.
        return Task.FromResult(string.IsNullOrEmpty(content) ? 0 : _encoder.CountTokens(content));
    }

    public async Task<int> CountTokensInFileAsync(string path, string repo = Repos.Project)
    {
        string fullPath = _filesService.GetFullPath(path, _filesService.GetRootPathForRepo(repo));
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException($"File not found: {path}");
        }

        return await CountTokensInFullPathAsync(fullPath);
    }

    public async Task<int> CountTokensInFolderAsync(string path, string repo = Repos.Project)
    {
        string fullPath = _filesService.GetFullPath(path, _filesService.GetRootPathForRepo(repo));
        if (!Directory.Exists(fullPath))
        {
            throw new DirectoryNotFoundException($"Folder not found: {path}");
        }

        int total = 0;
        // Every file under the folder counts, hidden folders included. Files are read one at a
        // time.
        foreach (string file in Directory.EnumerateFiles(fullPath, "*", SearchOption.AllDirectories))
        {
            total += await CountTokensInFullPathAsync(file);
        }

        return total;
    }

    private async Task<int> CountTokensInFullPathAsync(string fullPath)
    {
        byte[] bytes = await File.ReadAllBytesAsync(fullPath);
        // The count is capped at the array length, so short files are probed whole. An empty file
        // finds no NUL and counts 0 as text.
        if (Array.IndexOf(bytes, (byte)0, 0, Math.Min(bytes.Length, BinaryProbeLength)) >= 0)
        {
            return 0;
        }

        // Without a byte order mark the text is read as UTF-8. UTF-16 text has NUL bytes in its
        // ASCII characters, so it counts 0 before this point.
        using var reader = new StreamReader(new MemoryStream(bytes), detectEncodingFromByteOrderMarks: true);
        return await CountTokensAsync(await reader.ReadToEndAsync());
    }
}
