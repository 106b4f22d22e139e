using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Code.Tests;

public class SkillsTests
{
    /// <summary>
    /// SKILL.md starts with YAML front matter. Its description is what the list, the available list
    /// and the metadata report.
    /// </summary>
    private static object SkillMd(string name, string description) =>
        new { path = "SKILL.md", content = $"---\nname: {name}\ndescription: {description}\n---\n# {name}\n" };

    private static async Task CreateAsync(ProgramHost host, string name, params object[] files)
    {
        var (status, body) = await host.PostJsonAsync("/api/skills", new { name, files });
        Assert.True(status == HttpStatusCode.OK, $"{status} {body}");
    }

    private static async Task<(HttpStatusCode Status, string Body)> PutAsync(ProgramHost host, string url, object body)
    {
        var response = await host.Client.PutAsJsonAsync(url, body);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Skills live in per-skill folders under .claude/skills in the project. Their activation
    /// settings live apart, in .cyririo/skills.yml.
    /// </summary>
    private static string SkillsPath(ProgramHost host) => Path.Combine(host.ProjectPath, ".claude", "skills");

    private static string SettingsPath(ProgramHost host) => Path.Combine(host.ProjectPath, ".cyririo", "skills.yml");

    [Fact]
    public async Task CreatedSkillIsListedOfferedAndRead()
    {
        using var host = new ProgramHost();
        await CreateAsync(host, "pdf-tools", SkillMd("pdf-tools", "Work with PDFs"), new { path = "scripts/run.py", content = "print(1)" });

        var list = await host.GetJsonAsync("/api/skills");
        var item = Assert.Single(list.EnumerateArray());
        Assert.Equal("pdf-tools", item.GetProperty("name").GetString());
        // The count of 2 is SKILL.md plus scripts/run.py.
        Assert.Equal(2, item.GetProperty("fileCount").GetInt32());

        var available = await host.GetJsonAsync("/api/skills/available");
        Assert.Equal("Work with PDFs", Assert.Single(available.EnumerateArray()).GetProperty("description").GetString());

        var skill = await host.GetJsonAsync("/api/skills/pdf-tools");
        Assert.Equal("Work with PDFs", skill.GetProperty("metadata").GetProperty("description").GetString());
        Assert.Contains(skill.GetProperty("files").EnumerateArray(), f => f.GetProperty("path").GetString() == "scripts/run.py");
    }

    [Fact]
    public async Task CreateWithoutFilesWritesADefaultSkillMd()
    {
        using var host = new ProgramHost();
        // With no files given, the program writes a SKILL.md of its own with the description "New
        // skill".
        await CreateAsync(host, "blank");

        Assert.Contains("description: New skill", File.ReadAllText(Path.Combine(SkillsPath(host), "blank", "SKILL.md")));
    }

    [Fact]
    public async Task UpdateReplacesTheFilesAndARefusedUpdateKeepsThem()
    {
        using var host = new ProgramHost();
        await CreateAsync(host, "notes", SkillMd("notes", "Old"), new { path = "old.txt", content = "x" });

        // An update replaces the whole file set: old.txt is gone and only SKILL.md is left.
        var (status, _) = await PutAsync(host, "/api/skills/notes", new { files = new[] { SkillMd("notes", "New") } });
        Assert.Equal(HttpStatusCode.OK, status);
        var skill = await host.GetJsonAsync("/api/skills/notes");
        Assert.Equal("New", skill.GetProperty("metadata").GetProperty("description").GetString());
        Assert.Single(skill.GetProperty("files").EnumerateArray());

        (status, var body) = await PutAsync(host, "/api/skills/notes", new { files = new[] { new { path = "../escape", content = "" } } });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("Invalid file path: ../escape", body);
        Assert.True(File.Exists(Path.Combine(SkillsPath(host), "notes", "SKILL.md")));
    }

    [Fact]
    public async Task DeleteRemovesTheSkill()
    {
        using var host = new ProgramHost();
        await CreateAsync(host, "gone", SkillMd("gone", "Soon gone"));

        Assert.Equal(HttpStatusCode.OK, (await host.Client.DeleteAsync("/api/skills/gone")).StatusCode);
        Assert.False(Directory.Exists(Path.Combine(SkillsPath(host), "gone")));
        // A second delete of the same name finds nothing and gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.DeleteAsync("/api/skills/gone")).StatusCode);
    }

    [Fact]
    public async Task MistakesAnswerTheCodesOwnErrors()
    {
        using var host = new ProgramHost();
        await CreateAsync(host, "taken", SkillMd("taken", "First"));

        var (status, body) = await host.PostJsonAsync("/api/skills", new { name = "", files = Array.Empty<object>() });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("Invalid skill name", body.GetProperty("error").GetString());

        (status, body) = await host.PostJsonAsync("/api/skills", new { name = "taken", files = Array.Empty<object>() });
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Equal("Skill 'taken' already exists", body.GetProperty("error").GetString());

        // A refused file path leaves nothing behind, so the same name can be created again.
        (status, body) = await host.PostJsonAsync("/api/skills", new { name = "half", files = new object[] { SkillMd("half", "x"), new { path = "../x", content = "" } } });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("Invalid file path: ../x", body.GetProperty("error").GetString());
        await CreateAsync(host, "half", SkillMd("half", "x"));

        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/api/skills/missing")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/api/skills/missing/export")).StatusCode);
        var (putStatus, _) = await PutAsync(host, "/api/skills/missing", new { files = new[] { SkillMd("missing", "x") } });
        Assert.Equal(HttpStatusCode.NotFound, putStatus);
    }

    [Fact]
    public async Task ImportingAnExportedSkillUnderATakenNameKeepsBoth()
    {
        using var host = new ProgramHost();
        await CreateAsync(host, "twin", SkillMd("twin", "Original"));

        // The export maps each file path to its content under "files".
        var export = await host.GetJsonAsync("/api/skills/twin/export");
        Assert.Contains("description: Original", export.GetProperty("files").GetProperty("SKILL.md").GetString());

        var (status, imported) = await host.PostJsonAsync("/api/skills/import", export);
        Assert.Equal(HttpStatusCode.OK, status);
        // The name is taken, so the import gets a new name starting with "twin-" and the original
        // stays, which makes two skills.
        Assert.StartsWith("twin-", imported.GetProperty("name").GetString());
        Assert.Equal(2, (await host.GetJsonAsync("/api/skills")).GetArrayLength());
    }

    [Fact]
    public async Task ExportAllImportedIntoAnEmptyFolderGivesTheSameSkills()
    {
        // The exports are kept after the source host is disposed. The target starts without those
        // skills.
        JsonElement exports;
        using (var source = new ProgramHost())
        {
            await CreateAsync(source, "alpha", SkillMd("alpha", "A"), new { path = "docs/guide.md", content = "guide" });
            await CreateAsync(source, "beta", SkillMd("beta", "B"));
            exports = await source.GetJsonAsync("/api/skills/export-all");
        }

        using var target = new ProgramHost();
        var (status, _) = await target.PostJsonAsync("/api/skills/import-all", exports);
        Assert.Equal(HttpStatusCode.OK, status);

        Assert.Equal(Normalize(exports), Normalize(await target.GetJsonAsync("/api/skills/export-all")));
    }

    /// <summary>
    /// Export order and file order are not fixed, so each skill becomes one
    /// "name|description|path=content,..." string with files sorted by path, and the list is
    /// sorted.
    /// </summary>
    private static List<string> Normalize(JsonElement exports) => exports.EnumerateArray()
        .Select(e => e.GetProperty("name").GetString() + "|" + e.GetProperty("description").GetString() + "|" +
                     string.Join(",", e.GetProperty("files").EnumerateObject().OrderBy(f => f.Name).Select(f => f.Name + "=" + f.Value.GetString())))
        .OrderBy(s => s)
        .ToList();

    [Fact]
    public async Task WithoutGitUrlGitIsDisabledAndPullPushAreRefused()
    {
        using var host = new ProgramHost();
        Assert.False((await host.GetJsonAsync("/api/skills/git-enabled")).GetProperty("gitEnabled").GetBoolean());

        // Pull takes no body, so null is posted.
        var (status, body) = await host.PostJsonAsync("/api/skills/pull", null);
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("CYRIRIO_CODE_SKILLS_GIT_URL is not configured", body.GetProperty("error").GetString());
        (status, _) = await host.PostJsonAsync("/api/skills/push", new { commitMessage = "x" });
        Assert.Equal(HttpStatusCode.BadRequest, status);
    }

    [Fact]
    public async Task PushAndPullGoThroughTheBareRepository()
    {
        var work = ProgramHost.NewProjectFolder();
        var remote = Path.Combine(work, "skills.git");
        // This is a bare repository with branch main. Its local path serves as the git URL.
        Git(work, "init", "-q", "--bare", "-b", "main", remote);
        // Author and committer variables let the program commit without any git user
        // configuration.
        using var host = new ProgramHost(new()
        {
            ["CYRIRIO_CODE_SKILLS_GIT_URL"] = remote,
            ["GIT_AUTHOR_NAME"] = "Tester", ["GIT_AUTHOR_EMAIL"] = "tester@example.invalid",
            ["GIT_COMMITTER_NAME"] = "Tester", ["GIT_COMMITTER_EMAIL"] = "tester@example.invalid",
        });
        Assert.True((await host.GetJsonAsync("/api/skills/git-enabled")).GetProperty("gitEnabled").GetBoolean());

        await CreateAsync(host, "shared", SkillMd("shared", "Pushed"));
        var (status, _) = await host.PostJsonAsync("/api/skills/push", new { commitMessage = "Add shared" });
        Assert.Equal(HttpStatusCode.OK, status);
        // The skill folders sit at the repository root, as "shared/SKILL.md" shows.
        Assert.Contains("shared/SKILL.md", Git(work, "--git-dir", remote, "ls-tree", "-r", "--name-only", "main"));
        Assert.Contains("Add shared", Git(work, "--git-dir", remote, "log", "--format=%s", "main"));

        var other = Path.Combine(work, "other");
        // A second clone acts as another machine that pushes a skill the host has not seen.
        Git(work, "clone", "-q", remote, other);
        Directory.CreateDirectory(Path.Combine(other, "remote-made"));
        File.WriteAllText(Path.Combine(other, "remote-made", "SKILL.md"), "---\nname: remote-made\ndescription: From elsewhere\n---\n");
        Git(other, "add", "-A");
        // The -c options are needed because this process does not get the host's GIT_* variables.
        Git(other, "-c", "user.name=Other", "-c", "user.email=other@example.invalid", "commit", "-q", "-m", "Remote skill");
        Git(other, "push", "-q", "origin", "main");

        (status, _) = await host.PostJsonAsync("/api/skills/pull", null);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("From elsewhere", (await host.GetJsonAsync("/api/skills/remote-made")).GetProperty("metadata").GetProperty("description").GetString());
        // Pulling also makes the project's .gitignore list .claude/skills.
        Assert.Contains(".claude/skills", File.ReadAllText(Path.Combine(host.ProjectPath, ".gitignore")));
    }

    private static string Git(string directory, params string[] args)
    {
        var info = new ProcessStartInfo("git") { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // On a non-zero exit, git's stderr becomes the failure message.
        Assert.True(process.ExitCode == 0, $"git {string.Join(' ', args)}: {error}");
        return output;
    }

    [Fact]
    public async Task SettingsUpdateWritesSkillsYmlForExistingSkillsOnly()
    {
        using var host = new ProgramHost();
        await CreateAsync(host, "pdf-tools", SkillMd("pdf-tools", "PDF"));
        await CreateAsync(host, "notes", SkillMd("notes", "Notes"));
        // No skills.yml exists yet, so the md5 comes back empty. The update below sends that same
        // empty value as expectedMd5.
        Assert.Equal("", (await host.GetJsonAsync("/api/skills-settings")).GetProperty("md5").GetString());

        var (status, body) = await host.PostJsonAsync("/api/skills-settings/update", new
        {
            activated = new Dictionary<string, object>
            {
                ["pdf-tools"] = new { enabled = true, color = "#ff0000" },
                ["notes"] = new { enabled = false, color = "red" },
                ["ghost"] = new { enabled = true, color = "#00ff00" },
            },
            expectedMd5 = "",
        });
        Assert.Equal(HttpStatusCode.OK, status);

        var bytes = File.ReadAllBytes(SettingsPath(host));
        // The returned md5 is the lowercase hex MD5 of the file's bytes as written. A client sends
        // it back as expectedMd5 on its next update.
        Assert.Equal(Convert.ToHexStringLower(MD5.HashData(bytes)), body.GetProperty("md5").GetString());
        var activated = (await host.GetJsonAsync("/api/skills-settings")).GetProperty("settings").GetProperty("skills").GetProperty("activated");
        Assert.True(activated.GetProperty("pdf-tools").GetProperty("enabled").GetBoolean());
        Assert.Equal("#888888", activated.GetProperty("notes").GetProperty("color").GetString());
        Assert.False(activated.TryGetProperty("ghost", out _));
    }

    [Fact]
    public async Task SettingsUpdateWithAStaleMd5IsRefused()
    {
        using var host = new ProgramHost();
        await CreateAsync(host, "pdf-tools", SkillMd("pdf-tools", "PDF"));
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath(host))!);
        // The file is written by hand, so the program has never handed out its md5.
        File.WriteAllText(SettingsPath(host), "skills:\n  version: 1.0\n  activated:\n    pdf-tools:\n      enabled: true\n      color: '#123456'\n");

        var (status, body) = await host.PostJsonAsync("/api/skills-settings/update", new
        {
            activated = new Dictionary<string, object> { ["pdf-tools"] = new { enabled = false, color = "#ffffff" } },
            expectedMd5 = "0123456789abcdef0123456789abcdef",
        });
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.True(body.GetProperty("optimisticLockingFailed").GetBoolean());
        Assert.Contains("#123456", File.ReadAllText(SettingsPath(host)));
    }

    [Fact]
    public async Task MigrateWritesBrowserSettingsOnlyOnce()
    {
        using var host = new ProgramHost();
        var request = new
        {
            enabledSkills = new Dictionary<string, bool> { ["pdf-tools"] = true, ["notes"] = false },
            skillColors = new Dictionary<string, string> { ["pdf-tools"] = "#123456" },
        };

        var (status, body) = await host.PostJsonAsync("/api/skills-settings/migrate", request);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("migrated").GetBoolean());
        // Migrate wraps the settings response in "settings", which has a "settings" of its own.
        var activated = body.GetProperty("settings").GetProperty("settings").GetProperty("skills").GetProperty("activated");
        Assert.Equal("#123456", activated.GetProperty("pdf-tools").GetProperty("color").GetString());
        Assert.False(activated.GetProperty("notes").GetProperty("enabled").GetBoolean());

        (status, body) = await host.PostJsonAsync("/api/skills-settings/migrate", request);
        Assert.False(body.GetProperty("migrated").GetBoolean());
    }
}
