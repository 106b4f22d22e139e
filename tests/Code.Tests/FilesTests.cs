using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Code.Tests;

/// <summary>One program for the class; each test works in its own folder of the project.</summary>
public sealed class FilesHostFixture : IDisposable
{
    /// <summary>
    /// One program serves every test of the class; the tests stay apart only through their own
    /// folders.
    /// </summary>
    public ProgramHost Host { get; } = new();

    public void Dispose() => Host.Dispose();
}

public class FilesTests : IClassFixture<FilesHostFixture>
{
    private readonly ProgramHost _host;
    /// <summary>
    /// A fresh eight-character folder name per test instance, so tests on the shared program never
    /// see each other's files.
    /// </summary>
    private readonly string _dir = "t" + Guid.NewGuid().ToString("N")[..8];

    public FilesTests(FilesHostFixture fixture)
    {
        _host = fixture.Host;
        // xUnit builds a new instance for each test, so every test starts with sub/b.txt and
        // a.txt, each holding the 11 bytes of "hello world".
        Directory.CreateDirectory(Full("sub"));
        File.WriteAllText(Full("a.txt"), "hello world");
        File.WriteAllText(Full("sub/b.txt"), "hello world");
    }

    /// <summary>
    /// Full("") is the test's own folder.
    /// </summary>
    private string Full(string relative) => Path.Combine(_host.ProjectPath, _dir, relative);

    private async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(HttpMethod method, string url, object? body = null)
    {
        var response = await _host.Client.SendAsync(new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        // Only answers whose text starts with '{' are parsed; any other answer leaves Body at
        // default, whose ValueKind is Undefined and which must not be read.
        return (response.StatusCode, text.StartsWith('{') ? JsonDocument.Parse(text).RootElement : default);
    }

    [Fact]
    public async Task ListsAFolderWithDirectoriesFirst()
    {
        var body = await _host.GetJsonAsync($"/api/files?path={_dir}");
        var items = body.GetProperty("items").EnumerateArray().Select(i => (i.GetProperty("path").GetString(), i.GetProperty("type").GetString())).ToList();
        // Directories come before files, and paths are relative to the project with '/'
        // separators.
        Assert.Equal([($"{_dir}/sub", "directory"), ($"{_dir}/a.txt", "file")], items);
    }

    [Fact]
    public async Task TreeExpandsTheFoldersLeadingToTheTarget()
    {
        var body = await _host.GetJsonAsync($"/api/files/tree?path={_dir}/sub/b.txt");
        // Only the folders above the target are expanded, not the target itself.
        Assert.Equal([_dir, $"{_dir}/sub"], body.GetProperty("expandedPaths").EnumerateArray().Select(p => p.GetString()));
        Assert.Equal("file", body.GetProperty("targetType").GetString());
        var dir = body.GetProperty("tree").EnumerateArray().Single(n => n.GetProperty("path").GetString() == _dir);
        // sub is the first child, since directories come first.
        var sub = dir.GetProperty("children").EnumerateArray().First();
        Assert.Equal("b.txt", sub.GetProperty("children")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task ContentIsReadAndPathsOutsideOrMissingAreRefused()
    {
        Assert.Equal("hello world", await _host.Client.GetStringAsync($"/api/files/content?path={_dir}/a.txt"));
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Client.GetAsync($"/api/files/content?path={_dir}/none.txt")).StatusCode);
        // A path leaving the project is Forbidden, apart from the NotFound of a missing file.
        Assert.Equal(HttpStatusCode.Forbidden, (await _host.Client.GetAsync("/api/files/content?path=../outside.txt")).StatusCode);
    }

    [Fact]
    public async Task ListGivesTheEntriesOfTheCurrentDirectory()
    {
        var files = (await _host.GetJsonAsync("/api/files/list")).GetProperty("files").EnumerateArray().ToList();
        Assert.True(files.Count > 1);
        // This list is rooted at the program's current directory, not at the project path.
        Assert.All(files, f => Assert.StartsWith(Directory.GetCurrentDirectory(), f.GetProperty("path").GetString()));
    }

    [Fact]
    public async Task DownloadNamesTheFileAndItsContentType()
    {
        var response = await _host.Client.GetAsync($"/api/files/download?path={_dir}/a.txt");
        Assert.Equal("text/plain", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal("a.txt", response.Content.Headers.ContentDisposition?.FileName);
        Assert.Equal("hello world", await response.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Client.GetAsync($"/api/files/download?path={_dir}/none.txt")).StatusCode);
    }

    [Fact]
    public async Task FolderSizeAndTokenCountsAddUpTheFilesAndSkipBinaries()
    {
        // Its zero bytes make it the binary the token counts skip, while its 4 bytes still count
        // in the size.
        File.WriteAllBytes(Full("sub/blob.bin"), [1, 0, 2, 0]);
        // 11 + 11 + 4 = 26 bytes.
        Assert.Equal(26, (await _host.GetJsonAsync($"/api/files/folder-size?path={_dir}")).GetProperty("size").GetInt64());
        Assert.Equal(2, (await _host.GetJsonAsync($"/api/files/token-count?path={_dir}/a.txt")).GetProperty("tokenCount").GetInt32());
        // 2 + 2 = 4: the two text files count, blob.bin adds nothing.
        Assert.Equal(4, (await _host.GetJsonAsync($"/api/files/folder-token-count?path={_dir}")).GetProperty("tokenCount").GetInt32());
    }

    [Fact]
    public async Task CreatesFoldersOnceInTheProjectAndTheSkillsFolder()
    {
        var (status, _) = await SendAsync(HttpMethod.Post, "/api/files/folder", new { parentPath = _dir, name = "new" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(Directory.Exists(Full("new")));
        // A folder that already exists is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Post, "/api/files/folder", new { parentPath = _dir, name = "new" })).Status);

        (status, _) = await SendAsync(HttpMethod.Post, "/api/files/folder?repo=skills", new { parentPath = "", name = _dir });
        // With repo=skills, paths are rooted at .claude/skills in the project, and an empty
        // parentPath is that root.
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(Directory.Exists(Path.Combine(_host.ProjectPath, ".claude", "skills", _dir)));
    }

    [Fact]
    public async Task UploadsSeveralFilesIncludingToTheRoot()
    {
        using var form = new MultipartFormDataContent
        {
            { new StringContent(_dir), "parentPath" },
            { new StringContent("one"), "files", "x.txt" },
            { new StringContent("two"), "files", "y.txt" }
        };
        Assert.Equal(HttpStatusCode.OK, (await _host.Client.PostAsync("/api/files/upload", form)).StatusCode);
        Assert.Equal(["one", "two"], new[] { "x.txt", "y.txt" }.Select(f => File.ReadAllText(Full(f))));

        // Without a parentPath field the file lands in the project root, outside the test folder;
        // the _dir name keeps it apart.
        using var toRoot = new MultipartFormDataContent { { new StringContent("three"), "files", _dir + ".txt" } };
        Assert.Equal(HttpStatusCode.OK, (await _host.Client.PostAsync("/api/files/upload", toRoot)).StatusCode);
        Assert.Equal("three", File.ReadAllText(Path.Combine(_host.ProjectPath, _dir + ".txt")));
    }

    [Fact]
    public async Task SaveWritesAnExistingFileAndCountsItsTokens()
    {
        var (status, body) = await SendAsync(HttpMethod.Post, "/api/files/save", new { path = $"{_dir}/a.txt", content = "hello again world" });
        Assert.Equal(HttpStatusCode.OK, status);
        // The count is of the new content: 3, against 2 for "hello world".
        Assert.Equal(3, body.GetProperty("tokenCount").GetInt32());
        Assert.Equal("hello again world", File.ReadAllText(Full("a.txt")));

        // Save writes only existing files: a missing one is a BadRequest, not NotFound.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Post, "/api/files/save", new { path = $"{_dir}/none.txt", content = "x" })).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Post, "/api/files/save", new { path = "../x.txt", content = "x" })).Status);
    }

    [Fact]
    public async Task RenamesAFileInItsFolder()
    {
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Put, "/api/files/rename", new { oldPath = $"{_dir}/sub/b.txt", newName = "c.txt" })).Status);
        Assert.True(File.Exists(Full("sub/c.txt")));
        Assert.False(File.Exists(Full("sub/b.txt")));
    }

    [Fact]
    public async Task MovesToANewPathOrIntoAFolderButNotIntoItself()
    {
        // An existing folder as newPath moves the file into it; a path that does not exist yet
        // renames, as below.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Put, "/api/files/move", new { oldPath = $"{_dir}/a.txt", newPath = $"{_dir}/sub" })).Status);
        Assert.True(File.Exists(Full("sub/a.txt")));
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Put, "/api/files/move", new { oldPath = $"{_dir}/sub", newPath = $"{_dir}/moved" })).Status);
        Assert.True(File.Exists(Full("moved/b.txt")));

        Directory.CreateDirectory(Full("moved/inner"));
        // A folder cannot move into its own subtree.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Put, "/api/files/move", new { oldPath = $"{_dir}/moved", newPath = $"{_dir}/moved/inner/x" })).Status);
    }

    [Fact]
    public async Task CopiesAFolderWithItsFilesAndRefusesAnExistingTarget()
    {
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Put, "/api/files/copy", new { oldPath = $"{_dir}/sub", newPath = $"{_dir}/copy" })).Status);
        Assert.Equal("hello world", File.ReadAllText(Full("copy/b.txt")));
        Assert.True(File.Exists(Full("sub/b.txt")));
        // An existing target is refused for a file too.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Put, "/api/files/copy", new { oldPath = $"{_dir}/a.txt", newPath = $"{_dir}/copy/b.txt" })).Status);
    }

    [Fact]
    public async Task DeletesFoldersAndFilesButNotMissingItemsOrTheRoot()
    {
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Delete, $"/api/files?path={_dir}/sub")).Status);
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Delete, $"/api/files?path={_dir}/a.txt")).Status);
        // Both entries gone leaves the test folder empty but in place.
        Assert.Empty(Directory.GetFileSystemEntries(Full("")));
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Delete, $"/api/files?path={_dir}/a.txt")).Status);
        // Deleting the project root is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Delete, "/api/files?path=/")).Status);
    }
}
