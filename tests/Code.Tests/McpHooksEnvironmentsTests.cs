using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace Code.Tests;

/// <summary>
/// One program on a project whose mcp.yml names a server before the start, with the Claude stand-in's
/// configuration in a folder of its own (CLAUDE_CONFIG_DIR) and the upstream LLM stand-in for chats.
/// </summary>
public sealed class McpHooksEnvironmentsFixture : IDisposable
{
    /// <summary>
    /// The upstream process is killed with its children in Dispose.
    /// </summary>
    private readonly Process _upstream;

    public ProgramHost Host { get; }
    /// <summary>
    /// A folder of its own for CLAUDE_CONFIG_DIR. The .claude.json that ClaudeServers reads is
    /// written there, not in the user's home.
    /// </summary>
    public string ClaudeConfig { get; } = ProgramHost.NewProjectFolder();
    public string UpstreamUrl { get; }
    public string Token { get; }

    public McpHooksEnvironmentsFixture()
    {
        (_upstream, UpstreamUrl) = ProxyHostFixture.StartUpstream();
        var project = ProgramHost.NewProjectFolder();
        Directory.CreateDirectory(Path.Combine(project, ".cyririo"));
        // This file is written before the program starts, so the first assertion shows it was
        // synced at startup.
        File.WriteAllText(Path.Combine(project, ".cyririo", "mcp.yml"), "servers:\n  early:\n    type: http\n    url: http://127.0.0.1:9/mcp\n");
        // The program is given the lowercase hex SHA-256 of the password; the login below sends it
        // in plain text.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("secret"))).ToLowerInvariant();
        Host = new ProgramHost(new()
        {
            ["CLAUDE_CONFIG_DIR"] = ClaudeConfig,
            ["CYRIRIO_CODE_LOGIN"] = "admin",
            ["CYRIRIO_CODE_PASSWORD"] = hash,
        }, project);
        // .Result blocks because the fixture constructor cannot be async.
        Token = Host.PostJsonAsync("/api/auth/login", new { login = "admin", password = "secret" }).Result.Body.GetProperty("token").GetString()!;
    }

    /// <summary>The MCP servers the Claude stand-in keeps for the project folder.</summary>
    public JsonElement ClaudeServers() =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(ClaudeConfig, ".claude.json"))).RootElement
            .GetProperty("projects").GetProperty(Host.ProjectPath).GetProperty("mcpServers");

    public void Dispose()
    {
        Host.Dispose();
        // Kill(true) also ends the process tree started by the upstream process.
        _upstream.Kill(true);
        _upstream.Dispose();
    }
}

public class McpHooksEnvironmentsTests(McpHooksEnvironmentsFixture fixture) : IClassFixture<McpHooksEnvironmentsFixture>
{
    private readonly ProgramHost _host = fixture.Host;

    private string ConfigFile(string name) => Path.Combine(_host.ProjectPath, ".cyririo", name);

    private async Task<(HubConnection Hub, int ChatId)> ChatAsync(string environment, string prompt, string answer)
    {
        var chatId = (await _host.PostJsonAsync("/api/chats/create", new { })).Body.GetProperty("chatId").GetInt32();
        Assert.Equal(HttpStatusCode.OK, (await _host.Client.PutAsJsonAsync($"/api/chat/{chatId}/environment", new { environment })).StatusCode);
        var hub = new HubConnectionBuilder().WithUrl(_host.BaseUrl + "/svelteChatHub").Build();
        await hub.StartAsync();
        await hub.InvokeAsync("JoinChat", chatId);
        await hub.InvokeAsync("SendMessage", prompt, chatId);
        var deadline = DateTime.UtcNow.AddSeconds(40);
        while (!(await _host.GetJsonAsync($"/api/chat/{chatId}")).GetRawText().Contains(answer))
        {
            // The failure message shows at most the last 4000 characters of the program's output.
            // Math.Min keeps the range valid when the output is shorter.
            Assert.True(DateTime.UtcNow < deadline, _host.Output[^Math.Min(4000, _host.Output.Length)..]);
            await Task.Delay(250);
        }

        // The hub is left open and returned; the caller disposes it.
        return (hub, chatId);
    }

    [Fact]
    public async Task McpConfigIsSavedSyncedToClaudeListedAndReloaded()
    {
        Assert.True(fixture.ClaudeServers().TryGetProperty("early", out _), "mcp.yml is synced at the start");

        var (status, _) = await _host.PostJsonAsync("/api/mcp/config", new
        {
            version = "1.0",
            servers = new Dictionary<string, object>
            {
                ["files"] = new { enabled = true, type = "stdio", command = "npx", args = new[] { "-y", "server-fs" }, env = new Dictionary<string, string> { ["ROOT"] = "/tmp" } },
                ["off"] = new { enabled = false, type = "http", url = "http://127.0.0.1:9/off" },
            }
        });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("command: npx", File.ReadAllText(ConfigFile("mcp.yml")));
        var servers = fixture.ClaudeServers();
        Assert.Equal("npx", servers.GetProperty("files").GetProperty("command").GetString());
        Assert.Equal("/tmp", servers.GetProperty("files").GetProperty("env").GetProperty("ROOT").GetString());
        // A disabled server is kept out of Claude's list. Saving replaces the whole set, so
        // "early" is gone as well.
        Assert.False(servers.TryGetProperty("off", out _));
        Assert.False(servers.TryGetProperty("early", out _));

        var available = await _host.GetJsonAsync("/api/mcp/available");
        var files = Assert.Single(available.EnumerateArray());
        Assert.Equal("files", files.GetProperty("name").GetString());
        // Only enabled servers are listed as available, each tagged with its source.
        Assert.Equal("app", files.GetProperty("source").GetString());

        File.WriteAllText(ConfigFile("mcp.yml"), "servers:\n  web:\n    type: sse\n    url: http://127.0.0.1:9/sse\n");
        Assert.Equal(HttpStatusCode.OK, (await _host.Client.PostAsync("/api/mcp/config/reload", null)).StatusCode);
        var config = await _host.GetJsonAsync("/api/mcp/config");
        Assert.Equal("http://127.0.0.1:9/sse", config.GetProperty("servers").GetProperty("web").GetProperty("url").GetString());
    }

    [Fact]
    public async Task SavedHooksReachClaudeSettingsAndTheirHookDeniesOrAllows()
    {
        var (status, _) = await _host.PostJsonAsync("/api/hooks/config", new
        {
            preToolUse = new Dictionary<string, object> { ["Bash"] = new[] { new { type = "deny", pattern = "rm -rf", message = "No deleting" } } },
            userPromptSubmit = new { }
        });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("Pattern: rm -rf", File.ReadAllText(ConfigFile("hooks.yml")));

        var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(_host.ProjectPath, ".claude", "settings.local.json"))).RootElement;
        var preToolUse = settings.GetProperty("hooks").GetProperty("PreToolUse").EnumerateArray().ToArray();
        // The hooks file names only Bash, so the AskUserQuestion entry is added by the code after
        // the configured matchers.
        Assert.Equal(["Bash", "AskUserQuestion"], preToolUse.Select(m => m.GetProperty("matcher").GetString()));
        var command = preToolUse[0].GetProperty("hooks")[0].GetProperty("command").GetString()!;
        // The command quotes the dll path and ends with --hook. It therefore needs a shell to be
        // split.
        Assert.EndsWith("MelreVex.dll\" --hook", command);

        // Claude Code runs the command through a shell with the tool call on stdin.
        string Run(string json)
        {
            // bash -c reproduces Claude Code's way of running the command, quotes included.
            var info = new ProcessStartInfo("bash") { ArgumentList = { "-c", command }, RedirectStandardInput = true, RedirectStandardOutput = true };
            info.Environment["CYRIRIO_CODE_PROJECT_PATH"] = _host.ProjectPath;
            using var process = Process.Start(info)!;
            process.StandardInput.Write(json);
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        Assert.Contains("\"permissionDecision\":\"deny\"", Run("""{"hook_event_name":"PreToolUse","tool_name":"Bash","tool_input":{"command":"rm -rf build"}}"""));
        Assert.Equal("", Run("""{"hook_event_name":"PreToolUse","tool_name":"Bash","tool_input":{"command":"ls"}}""").Trim());

        // This file is edited on disk behind the program's back. Only the reload call makes the
        // new rule visible through the API.
        File.WriteAllText(ConfigFile("hooks.yml"), "PreToolUse:\n  Write:\n  - Type: deny\n    Pattern: .*\n");
        Assert.Equal(HttpStatusCode.OK, (await _host.Client.PostAsync("/api/hooks/config/reload", null)).StatusCode);
        var config = await _host.GetJsonAsync("/api/hooks/config");
        Assert.Equal(".*", config.GetProperty("preToolUse").GetProperty("Write")[0].GetProperty("pattern").GetString());
    }

    [Fact]
    public async Task DeferredQuestionIsFoundAndItsAnswersAreLeftForTheHook()
    {
        // The environment is created with a direct proxy type, and the chat below runs in it.
        await _host.PostJsonAsync("/api/Environments/local", new { variables = new[] { "CYRIRIO_CODE_PROXY_TYPE=direct" } });
        var (hub, chatId) = await ChatAsync("local", "ask: Deploy now?", "AskUserQuestion");
        var pending = await _host.GetJsonAsync($"/api/hooks/pending-question/{chatId}");
        Assert.Contains("Deploy now?", pending.GetProperty("questions").GetRawText());
        var sessionId = pending.GetProperty("sessionId").GetString();

        var (status, _) = await _host.PostJsonAsync("/api/hooks/answer-question", new { sessionId, answers = new Dictionary<string, string> { ["Q0"] = "Yes" } });
        Assert.Equal(HttpStatusCode.OK, status);
        // The answers are written as indented JSON to temp/deferred-answers-{sessionId}.json,
        // which is why the match includes a space after the colon.
        var saved = File.ReadAllText(Path.Combine(_host.ProjectPath, "temp", $"deferred-answers-{sessionId}.json"));
        Assert.Contains("\"Q0\": \"Yes\"", saved);

        // A sessionId containing a path step is refused with 400 before any file is written.
        Assert.Equal(HttpStatusCode.BadRequest, (await _host.PostJsonAsync("/api/hooks/answer-question", new { sessionId = "../escape", answers = new { } })).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Client.GetAsync("/api/hooks/pending-question/999999")).StatusCode);
        await hub.DisposeAsync();
    }

    [Fact]
    public async Task EnvironmentsAreKeptResolvedAndMadeFromProviders()
    {
        var name = "env-" + Guid.NewGuid().ToString("N")[..6];
        // The blank entry is dropped, leaving 2 variables. "$HOME" is kept as a system reference
        // and is resolved only on the resolved endpoint.
        var (status, created) = await _host.PostJsonAsync($"/api/Environments/{name}", new { variables = new[] { "A=1", "HOME_COPY=$HOME", " " } });
        Assert.Equal(HttpStatusCode.Created, status);
        Assert.Equal(2, created.GetProperty("variables").GetArrayLength());
        Assert.True((await _host.GetJsonAsync("/api/Environments/has-environments")).GetBoolean());
        Assert.Contains((await _host.GetJsonAsync("/api/Environments")).EnumerateArray(), e => e.GetProperty("name").GetString() == name);
        Assert.True((await _host.GetJsonAsync($"/api/Environments/{name}")).GetProperty("variables")[1].GetProperty("isSystemReference").GetBoolean());
        // The program inherits this test process's HOME, so both values agree.
        Assert.Equal(Environment.GetEnvironmentVariable("HOME"), (await _host.GetJsonAsync($"/api/Environments/{name}/resolved")).GetProperty("HOME_COPY").GetString());

        var updated = await _host.Client.PutAsJsonAsync($"/api/Environments/{name}", new { variables = new[] { "B=2" } });
        Assert.Contains("\"B\"", await updated.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NoContent, (await _host.Client.DeleteAsync($"/api/Environments/{name}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Client.GetAsync($"/api/Environments/{name}")).StatusCode);
        // A second delete of the same name answers 404, not 204.
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Client.DeleteAsync($"/api/Environments/{name}")).StatusCode);

        // providers.yml is written after the start and is picked up on the next request. An empty
        // value such as ANTHROPIC_AUTH_TOKEN= is reported as a secret.
        File.WriteAllText(ConfigFile("providers.yml"), """
            providers:
              - name: deepseek
                displayName: DeepSeek
                environments:
                  - name: deepseek-chat
                    variables:
                      - ANTHROPIC_BASE_URL=https://api.deepseek.com/anthropic
                      - ANTHROPIC_AUTH_TOKEN=
            """);
        var provider = (await _host.GetJsonAsync("/api/Environments/providers")).GetProperty("providers")[0];
        Assert.Equal("DeepSeek", provider.GetProperty("displayName").GetString());
        Assert.True(provider.GetProperty("environments")[0].GetProperty("variables")[1].GetProperty("isSecret").GetBoolean());

        var first = (await _host.PostJsonAsync("/api/Environments/providers/DeepSeek/environments", new { envIndex = 0 })).Body;
        // The provider name matches case-insensitively. A second environment from the same
        // template gets the first one's name plus "-2".
        var second = (await _host.PostJsonAsync("/api/Environments/providers/deepseek/environments", new { envIndex = 0 })).Body;
        Assert.Equal(first.GetProperty("name").GetString() + "-2", second.GetProperty("name").GetString());
        Assert.Equal("https://api.deepseek.com/anthropic",
            (await _host.GetJsonAsync($"/api/Environments/{second.GetProperty("name").GetString()}/resolved")).GetProperty("ANTHROPIC_BASE_URL").GetString());

        var (missing, message) = await _host.PostJsonAsync("/api/Environments/providers/none/environments", new { envIndex = 0 });
        Assert.Equal(HttpStatusCode.NotFound, missing);
        Assert.Equal("Provider 'none' not found", message.GetProperty("message").GetString());
        // An envIndex past the provider's environments answers 400, while an unknown provider
        // answers 404 with a message.
        Assert.Equal(HttpStatusCode.BadRequest, (await _host.PostJsonAsync("/api/Environments/providers/deepseek/environments", new { envIndex = 5 })).Status);
    }

    [Fact]
    public async Task ChatRunsWithTheChosenEnvironmentsVariables()
    {
        var name = "upstream-" + Guid.NewGuid().ToString("N")[..6];
        await _host.PostJsonAsync($"/api/Environments/{name}", new { variables = new[] { "ANTHROPIC_BASE_URL=" + fixture.UpstreamUrl, "ANTHROPIC_API_KEY=env-key" } });
        var (hub, chatId) = await ChatAsync(name, "with variables", "You said: with variables");

        // Claude was given the proxy's address; the proxy sent the request to the environment's base URL
        // with the environment's key (the stand-in refuses a request without one).
        var log = Assert.Single(await ProxyHostFixture.LogsAsync(_host, fixture.Token, chatId));
        Assert.Equal(name, log.GetProperty("environmentName").GetString());
        Assert.Equal(200, log.GetProperty("statusCode").GetInt32());
        await hub.DisposeAsync();
    }
}
