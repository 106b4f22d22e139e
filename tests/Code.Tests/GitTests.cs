using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace Code.Tests;

/// <summary>
/// The Git and Commits APIs on a real repository made for each test, whose remote is a local bare repository.
/// </summary>
public class GitTests : IDisposable
{
    /// <summary>
    /// Holds the project, the bare remotes project.git and skills.git, and the second clone of
    /// PushFromAnotherClone.
    /// </summary>
    private readonly string _root = ProgramHost.NewProjectFolder();
    private readonly string _project;
    private readonly string _skills;
    private readonly ProgramHost _host;

    public GitTests()
    {
        // The project ignores .claude/, so the skills repository nested there does not show in its
        // status; *.log is ignored for the watcher test.
        _project = NewRepository("project", ".cyririo/\n.claude/\n*.log\n", "a.txt", "hello\n");
        Directory.CreateDirectory(Path.Combine(_project, ".claude"));
        // Its remote is skills.git, named after the last path segment.
        _skills = NewRepository(Path.Combine("project", ".claude", "skills"), "", "s.md", "# skill\n");
        _host = new ProgramHost(projectPath: _project);
    }

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task ReadEndpointsAnswerWhatGitSays()
    {
        Write("a.txt", "hello\nchange\n");
        Write("b.txt", "new\n");

        var request = new HttpRequestMessage(HttpMethod.Get, "/api/Git/status");
        request.Headers.Add("X-Invalidate-Cache", "true");
        var status = JsonDocument.Parse(await (await _host.Client.SendAsync(request)).Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("main", status.GetProperty("branch").GetString());
        var files = status.GetProperty("files").EnumerateArray().ToDictionary(f => f.GetProperty("path").GetString()!, f => f.GetProperty("status").GetString());
        // a.txt was committed and then changed; b.txt was never added.
        Assert.Equal(new Dictionary<string, string?> { ["a.txt"] = "modified", ["b.txt"] = "untracked" }, files);

        var commits = await _host.GetJsonAsync("/api/Git/commits?max=5");
        // Newest first; the only commit so far is "first" from NewRepository.
        Assert.Equal(Git(_project, "rev-parse", "HEAD"), commits[0].GetProperty("hash").GetString());
        Assert.Equal("first", commits[0].GetProperty("message").GetString());
        Assert.Equal(["main"], (await _host.GetJsonAsync("/api/Git/branches")).EnumerateArray().Select(b => b.GetString()));
        Assert.Contains("+change", (await _host.GetJsonAsync("/api/Git/diff?path=a.txt")).GetProperty("diff").GetString());
        Assert.Contains("+new", (await _host.GetJsonAsync("/api/Git/diff?path=b.txt&isUntracked=true")).GetProperty("diff").GetString());
        var hash = commits[0].GetProperty("hash").GetString();
        // The first commit added a.txt whole, so its diff shows +hello.
        Assert.Contains("+hello", (await _host.GetJsonAsync($"/api/Git/commit-diff?hash={hash}&path=a.txt")).GetProperty("diff").GetString());
        Assert.Empty((await _host.GetJsonAsync("/api/Git/stash-list")).GetProperty("stashes").EnumerateArray());
    }

    [Fact]
    public async Task StagingAndUndoChangeTheWorkingTreeAndReachHubClients()
    {
        // Listening starts before any change so no event is lost; events can come after the POST
        // answers, hence WaitForAsync.
        var events = await ListenAsync("gitStatusUpdated");
        Write("a.txt", "changed\n");
        Write("b.txt", "new\n");

        await PostOkAsync("/api/Git/stage", new { path = "a.txt" });
        Assert.Equal("a.txt", Git(_project, "diff", "--cached", "--name-only"));
        var staged = await WaitForAsync(events, e => e.GetProperty("type").GetString() == "fileStaged");
        Assert.Equal("project", staged.GetProperty("repo").GetString());
        Assert.True(staged.GetProperty("gitStatus").GetProperty("files")[0].GetProperty("staged").GetBoolean());

        await PostOkAsync("/api/Git/unstage", new { path = "a.txt" });
        Assert.Equal("", Git(_project, "diff", "--cached", "--name-only"));
        await PostOkAsync("/api/Git/undo-file", new { path = "a.txt" });
        Assert.Equal("hello\n", File.ReadAllText(Path.Combine(_project, "a.txt")));
        // Undoing an untracked file deletes it.
        await PostOkAsync("/api/Git/undo-file", new { path = "b.txt", isUntracked = true });
        Assert.False(File.Exists(Path.Combine(_project, "b.txt")));

        Write("a.txt", "again\n");
        Write("c.txt", "new\n");
        // Reverts the modified a.txt and removes the untracked c.txt, leaving no porcelain output.
        await PostOkAsync("/api/Git/undo-all", null);
        Assert.Equal("", Git(_project, "status", "--porcelain"));
    }

    [Fact]
    public async Task BranchesAreCreatedSwitchedMergedAndDeleted()
    {
        await PostOkAsync("/api/Git/create-branch", new { name = "feature" });
        Assert.Equal("feature", Git(_project, "branch", "--show-current"));
        Write("f.txt", "feature\n");
        Git(_project, "add", "f.txt");
        // Committed with git directly, so feature holds work main lacks.
        Git(_project, "commit", "-qm", "on feature");

        await PostOkAsync("/api/Git/switch-branch", new { name = "main" });
        Assert.False(File.Exists(Path.Combine(_project, "f.txt")));
        // main has no commits of its own since the branch, so the merge brings f.txt in.
        await PostOkAsync("/api/Git/merge-branch", new { name = "feature" });
        Assert.True(File.Exists(Path.Combine(_project, "f.txt")));
        await PostOkAsync("/api/Git/delete-branch", new { name = "feature" });
        Assert.Equal("main", Git(_project, "branch", "--format=%(refname:short)"));

        // A branch with unmerged work is kept unless the deletion is forced.
        Git(_project, "checkout", "-qb", "unmerged");
        Write("u.txt", "u\n");
        Git(_project, "add", "u.txt");
        Git(_project, "commit", "-qm", "unmerged work");
        await PostOkAsync("/api/Git/checkout", new { target = "main" });
        // Refused without force: a 500 carrying git's "not fully merged" text.
        var (status, body) = await _host.PostJsonAsync("/api/Git/delete-branch", new { name = "unmerged" });
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Contains("not fully merged", body.GetProperty("error").GetString());
        await PostOkAsync("/api/Git/delete-branch", new { name = "unmerged", force = true });
        Assert.Equal("main", Git(_project, "branch", "--format=%(refname:short)"));
    }

    [Fact]
    public async Task StashesAreMadePoppedAndUsedAroundAPullWithRebase()
    {
        Write("a.txt", "local\n");
        await PostOkAsync("/api/Git/stash", new { message = "wip" });
        Assert.Equal("", Git(_project, "status", "--porcelain"));
        Assert.Contains("On main: wip", (await _host.GetJsonAsync("/api/Git/stash-list")).GetProperty("stashes")[0].GetString());
        await PostOkAsync("/api/Git/stash-pop", null);
        Assert.Equal("local\n", File.ReadAllText(Path.Combine(_project, "a.txt")));

        var remoteHead = PushFromAnotherClone("remote.txt");
        // a.txt holds the popped local change while the remote is one commit ahead; with no local
        // commits HEAD ends at the remote head, the change comes back and no stash is left.
        await PostOkAsync("/api/Git/stash-pull-rebase", new { popStash = true });
        Assert.Equal(remoteHead, Git(_project, "rev-parse", "HEAD"));
        Assert.Equal("local\n", File.ReadAllText(Path.Combine(_project, "a.txt")));
        Assert.Equal("", Git(_project, "stash", "list"));
    }

    [Fact]
    public async Task PullPushCheckoutAndResetMoveTheRepository()
    {
        var remoteHead = PushFromAnotherClone("remote.txt");
        await PostOkAsync("/api/Git/pull", new { });
        Assert.Equal(remoteHead, Git(_project, "rev-parse", "HEAD"));

        Write("l.txt", "local\n");
        Git(_project, "add", "l.txt");
        Git(_project, "commit", "-qm", "local work");
        await PostOkAsync("/api/Git/push", new { });
        // The bare remote's main now equals the local head.
        Assert.Equal(Git(_project, "rev-parse", "HEAD"), Git(Path.Combine(_root, "project.git"), "rev-parse", "main"));

        await PostOkAsync("/api/Git/checkout", new { target = remoteHead });
        // Checking out a hash leaves HEAD detached, so no branch is current.
        Assert.Equal("", Git(_project, "branch", "--show-current"));
        await PostOkAsync("/api/Git/checkout", new { target = "main" });
        // The hard reset drops the local commit and with it l.txt.
        await PostOkAsync("/api/Git/reset", new { commitHash = remoteHead, hard = true });
        Assert.Equal(remoteHead, Git(_project, "rev-parse", "HEAD"));
        Assert.False(File.Exists(Path.Combine(_project, "l.txt")));
    }

    [Fact]
    public async Task ACommitInAChatIsRecordedTiedToItAndReassignable()
    {
        // A chat first, so the commit can be tied to its id.
        var (_, chat) = await _host.PostJsonAsync("/api/chats/create", new { title = "Greeting" });
        var chatId = chat.GetProperty("chatId").GetInt32();
        Write("a.txt", "hello world\n");

        var commit = await PostOkAsync("/api/Git/commit", new { message = "Greet the world", chatId, tabId = "t1" });
        Assert.True(commit.GetProperty("committedAnything").GetBoolean());
        var hash = Git(_project, "rev-parse", "HEAD");
        // The commit was also pushed.
        Assert.Equal(hash, Git(Path.Combine(_root, "project.git"), "rev-parse", "main"));

        var project = (await _host.GetJsonAsync("/api/Commits")).GetProperty("repos")[0];
        // One recorded and one linked: the "first" commit made with git directly is not counted.
        Assert.Equal((1, 1), (project.GetProperty("total").GetInt32(), project.GetProperty("linked").GetInt32()));
        Assert.Equal([hash], (await _host.GetJsonAsync("/api/Commits/project/hashes")).GetProperty("hashes").EnumerateArray().Select(h => h.GetString()));
        var page = await _host.GetJsonAsync("/api/Commits/project?pageSize=1");
        Assert.Equal((1, 1, 0), (page.GetProperty("total").GetInt32(), page.GetProperty("totalPages").GetInt32(), page.GetProperty("unlinkedCount").GetInt32()));
        var listed = page.GetProperty("commits")[0];
        Assert.Equal(("Greeting", "main"), (listed.GetProperty("chatTitle").GetString(), listed.GetProperty("branchName").GetString()));
        Assert.Equal(hash, (await _host.GetJsonAsync($"/api/Commits/chat/{chatId}")).GetProperty("commits")[0].GetProperty("hash").GetString());
        var single = await _host.GetJsonAsync($"/api/Commits/project/{hash[..8]}");
        Assert.Equal("M a.txt", string.Join(",", single.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("status").GetString() + " " + f.GetProperty("path").GetString())));
        // The message lacks "a.txt", so the match comes from the changed file's path.
        Assert.Single((await _host.GetJsonAsync("/api/Commits/project?search=a.txt")).GetProperty("commits").EnumerateArray());

        var id = listed.GetProperty("id").GetInt32();
        // A null chatId unlinks the commit.
        await PostOkAsync($"/api/Commits/{id}/assign", new { chatId = (int?)null });
        Assert.Empty((await _host.GetJsonAsync($"/api/Commits/chat/{chatId}")).GetProperty("commits").EnumerateArray());
        Assert.Equal(HttpStatusCode.NotFound, (await _host.PostJsonAsync($"/api/Commits/{id + 100}/assign", new { chatId })).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Client.GetAsync("/api/Commits/project/0000000")).StatusCode);
        // "other" is neither project nor skills, so the repository name is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await _host.Client.GetAsync("/api/Commits/other")).StatusCode);

        // A push the remote rejects, as it holds work the local lacks, is told as failed.
        PushFromAnotherClone("remote.txt");
        Write("a.txt", "hello again\n");
        var rejected = await PostOkAsync("/api/Git/commit", new { message = "Behind the remote" });
        Assert.True(rejected.GetProperty("committedAnything").GetBoolean());
        // Still 200 with the commit made; only the push is reported as failed.
        Assert.Equal((false, false), (rejected.GetProperty("pushSucceeded").GetBoolean(), rejected.GetProperty("pushedAnything").GetBoolean()));
    }

    [Fact]
    public async Task TheSkillsRepositoryIsServedAlongside()
    {
        File.AppendAllText(Path.Combine(_skills, "s.md"), "more\n");
        var status = await _host.GetJsonAsync("/api/Git/status?repo=skills");
        Assert.Equal("s.md", status.GetProperty("files")[0].GetProperty("path").GetString());

        await PostOkAsync("/api/Git/commit?repo=skills", new { message = "Skill edit" });
        var hash = Git(_skills, "rev-parse", "HEAD");
        Assert.Equal(hash, Git(Path.Combine(_root, "skills.git"), "rev-parse", "main"));
        Assert.Equal([hash], (await _host.GetJsonAsync("/api/Commits/skills/hashes")).GetProperty("hashes").EnumerateArray().Select(h => h.GetString()));
        // The skills commit leaves the project clean since .claude/ is ignored there.
        Assert.Equal("", Git(_project, "status", "--porcelain"));
    }

    [Fact]
    public async Task TheWatcherBroadcastsChangesAndLeavesIgnoredFilesOut()
    {
        var events = await ListenAsync("gitFileStatusUpdated");
        // The leading '/' ties the rule to sub, so local.tmp at the root stays untracked.
        File.WriteAllText(Path.Combine(_project, "sub", ".gitignore"), "/local.tmp\n");
        Write("c.txt", "new\n");
        Write("sub/local.tmp", "ignored by the nested .gitignore\n");
        Write("local.tmp", "not ignored at the root\n");
        Write("debug.log", "ignored by the root .gitignore\n");

        // An ignored file's event carries no fileStatus object; the helper answers null then.
        async Task<string?> FileStatusAsync(string path) =>
            (await WaitForAsync(events, e => e.GetProperty("filePath").GetString() == path)).GetProperty("fileStatus") is { ValueKind: JsonValueKind.Object } s
                ? s.GetProperty("status").GetString() : null;
        Assert.Equal("untracked", await FileStatusAsync("c.txt"));
        Assert.Equal("untracked", await FileStatusAsync("local.tmp"));
        Assert.Null(await FileStatusAsync("sub/local.tmp"));
        Assert.Null(await FileStatusAsync("debug.log"));
    }

    [Fact]
    public async Task HarmlessMistakesAreAnsweredByTheCodesOwnErrors()
    {
        // A message of only whitespace counts as missing.
        var (status, body) = await _host.PostJsonAsync("/api/Git/commit", new { message = " " });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("Commit message is required", body.GetProperty("error").GetString());

        // A clean tree is answered 200 with hadChanges false, not as an error.
        var nothing = await PostOkAsync("/api/Git/commit", new { message = "Nothing" });
        Assert.False(nothing.GetProperty("hadChanges").GetBoolean());
        Assert.Equal("No changes to commit", nothing.GetProperty("message").GetString());

        (status, body) = await _host.PostJsonAsync("/api/Git/stash", new { });
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Contains("No local changes to save", body.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await _host.PostJsonAsync("/api/Git/checkout", new { target = "" })).Status);
    }

    private string NewRepository(string relativePath, string gitignore, string file, string content)
    {
        // The remote is named after the last path segment: project.git, or skills.git for
        // .claude/skills.
        var remote = Path.Combine(_root, Path.GetFileName(relativePath) + ".git");
        var path = Path.Combine(_root, relativePath);
        Directory.CreateDirectory(path);
        // -b main fixes the branch name whatever git's default is.
        Git(_root, "init", "-q", "--bare", "-b", "main", remote);
        Git(path, "init", "-q", "-b", "main");
        // A per-repository identity lets commits work without any global git configuration.
        Git(path, "config", "user.name", "Tester");
        Git(path, "config", "user.email", "tester@example.com");
        if (gitignore.Length > 0)
            File.WriteAllText(Path.Combine(path, ".gitignore"), gitignore);
        File.WriteAllText(Path.Combine(path, file), content);
        // git keeps no empty folders, so sub exists on disk only, for the watcher test's nested
        // .gitignore.
        Directory.CreateDirectory(Path.Combine(path, "sub"));
        Git(path, "add", "-A");
        Git(path, "commit", "-qm", "first");
        Git(path, "remote", "add", "origin", remote);
        // -u sets the upstream, so pull and push through the API need no remote named.
        Git(path, "push", "-q", "-u", "origin", "main");
        return path;
    }

    /// <summary>Commits a new file in a second clone of the project's remote and pushes it; returns the new head.</summary>
    private string PushFromAnotherClone(string file)
    {
        // The clone goes into a fixed folder, so each test can call this only once: a second clone
        // into the filled folder fails.
        var other = Path.Combine(_root, "other");
        Git(_root, "clone", "-q", Path.Combine(_root, "project.git"), other);
        File.WriteAllText(Path.Combine(other, file), "from elsewhere\n");
        Git(other, "add", file);
        // The clone has no identity of its own, so it is given on the command line.
        Git(other, "-c", "user.name=Other", "-c", "user.email=other@example.com", "commit", "-qm", "remote work");
        Git(other, "push", "-q");
        return Git(other, "rev-parse", "HEAD");
    }

    private void Write(string relativePath, string content) => File.WriteAllText(Path.Combine(_project, relativePath), content);

    private async Task<JsonElement> PostOkAsync(string url, object? body)
    {
        var (status, json) = await _host.PostJsonAsync(url, body);
        Assert.True(status == HttpStatusCode.OK, $"{url}: {status} {json}");
        return json;
    }

    private async Task<ConcurrentQueue<JsonElement>> ListenAsync(string eventName)
    {
        var events = new ConcurrentQueue<JsonElement>();
        var hub = new HubConnectionBuilder().WithUrl(_host.BaseUrl + "/svelteChatHub").Build();
        hub.On<JsonElement>(eventName, events.Enqueue);
        await hub.StartAsync();
        return events;
    }

    /// <summary>
    /// Up to 100 looks 100 ms apart, about 10 s. The queue is searched, not drained, so earlier
    /// events stay for later waits; a default JsonElement has ValueKind Undefined, meaning no
    /// match.
    /// </summary>
    private static async Task<JsonElement> WaitForAsync(ConcurrentQueue<JsonElement> events, Func<JsonElement, bool> match)
    {
        for (var i = 0; i < 100; i++)
        {
            var found = events.FirstOrDefault(match);
            if (found.ValueKind != JsonValueKind.Undefined)
                return found;
            await Task.Delay(100);
        }

        throw new TimeoutException("No matching hub event among: " + string.Join("\n", events));
    }

    /// <summary>
    /// Runs git in the folder and fails the test on a nonzero exit; output is trimmed so
    /// single-line answers compare directly.
    /// </summary>
    private static string Git(string directory, params string[] args)
    {
        var info = new ProcessStartInfo("git") { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // Stdout is read asynchronously while stderr is read to the end, so neither full pipe
        // buffer can stall the process.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"git {string.Join(' ', args)}: {error}");
        return output.Result.Trim();
    }
}
