/*
 * Drives the running program over HTTP and a SignalR hub connection to check builds, config
 * validation, scripts, commands and auto-fix end to end. Each test instance owns a ProgramHost
 * whose project folder NewProject fills with .cyririo config files and scripts before the host
 * starts. Tests start work with POST calls, then poll status endpoints or gather hub events in
 * concurrent queues, because builds, scripts and broadcasts finish in the background. The
 * prompt-build tests start their own host through PromptBuildHostAsync, with an environment
 * selected, and dispose it with using.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace Code.Tests;

/// <summary>
/// Builds (build.yml), config validation, scripts, commands and auto-fix, through the started program.
/// </summary>
public class BuildTests : IDisposable
{
    /// <summary>
    /// Public so DeployTests connects its hub clients to the same path.
    /// </summary>
    public const string HubPath = "/svelteChatHub";

    /// <summary>
    /// Five builds, one per behaviour under test: compile prints one parser-matching error line and
    /// one warning line and exits 1; sdk runs when a file under src changes; after watches the sdk
    /// build, so it runs once sdk has run; exits prints text no rule matches and exits 4; slow
    /// sleeps 30 s against a 2 s timeout.
    /// </summary>
    private const string BuildYml = """
        build:
          compile:
            command: "echo 'src/a.cs(3,5): error CS1002: ; expected' && echo 'warning: something odd' && exit 1"
          sdk:
            command: "dotnet --version"
            watch: "src"
            delay: 1
          after:
            command: "echo after ran"
            watch: "sdk"
            delay: 1
          exits:
            command: "echo plain text; exit 4"
          slow:
            command: "sleep 30"
            timeout: 2
        """;

    /// <summary>
    /// Lines matching a pattern in the ERROR section count as errors and lines matching the WARNING
    /// pattern count as warnings, as the compile test asserts. The output "plain text" of the exits
    /// build matches neither, so only its exit code can fail it.
    /// </summary>
    private const string BuildParser = """
        [ERROR]
        error CS\d+
        [/ERROR]
        [WARNING]
        ^warning:
        [/WARNING]
        """;

    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets a fresh project folder
    /// and its own running program; NewProject runs before the host constructor, so the files exist
    /// when the program reads them.
    /// </summary>
    private readonly ProgramHost _host = new(projectPath: NewProject());

    /// <summary>
    /// Writes the whole project before the host starts: the config files under .cyririo, an empty
    /// src folder for the sdk watch, and three scripts.
    /// </summary>
    private static string NewProject()
    {
        var path = ProgramHost.NewProjectFolder();
        var config = Path.Combine(path, ".cyririo");
        Directory.CreateDirectory(config);
        Directory.CreateDirectory(Path.Combine(path, "src"));
        File.WriteAllText(Path.Combine(config, "build.yml"), BuildYml);
        File.WriteAllText(Path.Combine(config, "build.parser"), BuildParser);
        // Returned unchanged by /api/scripts/parser in the script test.
        File.WriteAllText(Path.Combine(config, "output.parser"), "[ERROR]\nboom\n[/ERROR]\n");
        File.WriteAllText(Path.Combine(config, "project.yml"), "project:\n  icon: x.png\n");
        File.WriteAllText(Path.Combine(config, "hooks.yml"), "PreToolUse:\n  Bash:\n    - type: block\n      colour: red\n");
        File.WriteAllText(Path.Combine(config, "mcp.yml"), "servers:\n  one:\n    command: x\n   bad: [\n");
        Directory.CreateDirectory(Path.Combine(path, "scripts"));
        // The one-second pause between the echoes makes "one" arrive as its own streamed chunk
        // before the script ends.
        File.WriteAllText(Path.Combine(path, "scripts", "hello.sh"), "echo one\nsleep 1\necho two\n");
        // Sleeps long enough to still be running when the test stops it.
        File.WriteAllText(Path.Combine(path, "scripts", "long.sh"), "echo start\nsleep 30\n");
        File.WriteAllText(Path.Combine(path, "scripts", "split.sh"), SplitCharacterScript("a"));
        return path;
    }

    /// <summary>
    /// Disposes this test's host and with it the program started for the test.
    /// </summary>
    public void Dispose() => _host.Dispose();

    /// <summary>Prints the text, then "П" (UTF-8 d0 9f) split across two writes half a second apart, then a newline.</summary>
    private static string SplitCharacterScript(string text) => $@"printf '{text}\xd0'; sleep 0.5; printf '\x9f\n'" + "\n";

    /// <summary>
    /// Polls the build every 200 ms for up to 30 s and returns its status once it is not running
    /// and its lastTrigger is later than after. Callers take after before triggering, so the status
    /// of an earlier run, or the gap before the new run shows isRunning, is not taken for the
    /// finished run.
    /// </summary>
    private async Task<JsonElement> WaitForBuildAsync(string name, DateTime after)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var build = await _host.GetJsonAsync($"/api/Build/status/{name}");
            // Both checks are needed: right after a trigger the build can still show not running
            // with the previous lastTrigger.
            if (!build.GetProperty("isRunning").GetBoolean() && build.GetProperty("lastTrigger").GetDateTime() > after)
                return build;
            // Fails the test with the last status JSON in the message once the deadline passes.
            Assert.True(DateTime.UtcNow < deadline, $"build {name} did not finish: {build}");
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// Returns an unstarted connection so callers can register their handlers with On before
    /// StartAsync and miss no event.
    /// </summary>
    private static HubConnection Hub(ProgramHost host) =>
        new HubConnectionBuilder().WithUrl(host.BaseUrl + HubPath).Build();

    [Fact]
    public async Task TriggeredBuildRunsItsCommandAndTheParserFindsErrorsAndWarnings()
    {
        // All five builds from build.yml are listed before any of them has run.
        var list = await _host.GetJsonAsync("/api/Build/status");
        var names = list.GetProperty("builds").EnumerateArray().Select(b => b.GetProperty("name").GetString()).ToList();
        Assert.Contains("compile", names);
        Assert.Contains("sdk", names);

        var started = DateTime.UtcNow;
        // A null body is sent because triggering needs only the build name in the path.
        var (status, _) = await _host.PostJsonAsync("/api/Build/trigger/compile", null);
        Assert.Equal(HttpStatusCode.OK, status);
        var build = await WaitForBuildAsync("compile", started);
        // Failed comes from the parser finding an error line; the output's third echo line is not
        // counted, so errorCount stays at one.
        Assert.Equal("Failed", build.GetProperty("status").GetString());
        Assert.Equal(1, build.GetProperty("errorCount").GetInt32());
        // errors and warnings hold the matched output lines verbatim, not the pattern that
        // matched.
        Assert.Equal("src/a.cs(3,5): error CS1002: ; expected", build.GetProperty("errors").GetString());
        Assert.Equal("warning: something odd", build.GetProperty("warnings").GetString());

        // The whole raw output is kept and served by its own endpoint apart from the parsed
        // fields.
        var output = await _host.GetJsonAsync("/api/Build/output/compile");
        Assert.Contains("error CS1002", output.GetProperty("output").GetString());
    }

    [Fact]
    public async Task ExitCodeAndTimeoutFailTheBuildWhenNoRuleMatches()
    {
        // Both builds are triggered before either is awaited, so they run at the same time.
        var started = DateTime.UtcNow;
        await _host.PostJsonAsync("/api/Build/trigger/exits", null);
        await _host.PostJsonAsync("/api/Build/trigger/slow", null);

        var exits = await WaitForBuildAsync("exits", started);
        Assert.Equal("Failed", exits.GetProperty("status").GetString());
        // With no parser rule matching, the failure text is built from the exit code.
        Assert.Contains("exited with code 4", exits.GetProperty("errors").GetString());

        var slow = await WaitForBuildAsync("slow", started);
        // The 2 s timeout ends the 30 s sleep; the elapsed-time check below proves the sleep was
        // not waited out.
        Assert.Contains("timed out after 2 seconds", slow.GetProperty("errors").GetString());
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(20));

        // A result file that cannot be written (here a folder stands in its place) ends the run all the same
        var outputFile = Path.Combine(_host.ProjectPath, ".cyririo", "build", "exits.output.txt");
        // The first run left a file at this path; it is deleted first because CreateDirectory
        // cannot make a folder where a file stands.
        File.Delete(outputFile);
        Directory.CreateDirectory(outputFile);
        started = DateTime.UtcNow;
        await _host.PostJsonAsync("/api/Build/trigger/exits", null);
        // No status is asserted: the test needs only the run to finish within WaitForBuildAsync's
        // deadline.
        await WaitForBuildAsync("exits", started);
    }

    [Fact]
    public async Task ChangedWatchedFileRunsTheBuildAndThenTheBuildThatWatchesIt()
    {
        var started = DateTime.UtcNow;
        // Writing under src is the only trigger here; sdk then runs after its one-second delay.
        File.WriteAllText(Path.Combine(_host.ProjectPath, "src", "a.cs"), "class A {}");

        var sdk = await WaitForBuildAsync("sdk", started);
        Assert.Equal("Success", sdk.GetProperty("status").GetString());
        // The output must start with a version such as 8.0, i.e. the output of dotnet --version.
        Assert.Matches(@"^\d+\.\d+", sdk.GetProperty("output").GetString());
        // The lower bound is the sdk run's own lastTrigger, so this waits for the after run
        // started by that sdk run.
        var after = await WaitForBuildAsync("after", sdk.GetProperty("lastTrigger").GetDateTime());
        // The output is the echo text exactly, newline included, with nothing prepended.
        Assert.Equal("after ran\n", after.GetProperty("output").GetString());
    }

    [Fact]
    public async Task UnknownBuildNameIsAnsweredNotFound()
    {
        // An unknown name answers 404 with the message in an error property of the body.
        var (status, body) = await _host.PostJsonAsync("/api/Build/trigger/nope", null);
        Assert.Equal(HttpStatusCode.NotFound, status);
        Assert.Equal("Build 'nope' not found", body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task BroadcastSendsTheBuildListToHubClients()
    {
        // Disposed with await using so the connection is closed when the test ends.
        await using var hub = Hub(_host);
        var lists = new ConcurrentQueue<JsonElement>();
        hub.On<JsonElement>("buildListUpdate", lists.Enqueue);
        await hub.StartAsync();

        var (status, _) = await _host.PostJsonAsync("/api/Build/broadcast", null);
        Assert.Equal(HttpStatusCode.OK, status);
        // Waits up to 50 × 100 ms = 5 s for the first list to arrive.
        for (var i = 0; i < 50 && lists.IsEmpty; i++)
            await Task.Delay(100);
        Assert.True(lists.TryDequeue(out var list));
        // The broadcast list holds the build.yml builds, checked here by the after build.
        Assert.Contains(list.GetProperty("builds").EnumerateArray(), b => b.GetProperty("name").GetString() == "after");
    }

    [Fact]
    public async Task InvalidConfigFilesAreFailedValidationBuildsNamingTheLine()
    {
        // Each config file appears as a build entry named by its file name, next to the build.yml
        // builds; keying by name makes each lookup direct.
        var builds = (await _host.GetJsonAsync("/api/Build/status")).GetProperty("builds").EnumerateArray()
            .ToDictionary(b => b.GetProperty("name").GetString()!);

        // The mcp.yml error names the file and the line of the unclosed bracket.
        Assert.Equal("Failed", builds["mcp.yml"].GetProperty("status").GetString());
        Assert.StartsWith("Error: mcp.yml:4 - YAML syntax error", builds["mcp.yml"].GetProperty("errors").GetString());
        Assert.Equal("Failed", builds["project.yml"].GetProperty("status").GetString());
        Assert.Contains("project.yml:2 - Missing required property 'name'", builds["project.yml"].GetProperty("errors").GetString());
        // An unknown key gives the Warning status and fills warnings, not errors.
        Assert.Equal("Warning", builds["hooks.yml"].GetProperty("status").GetString());
        Assert.Contains("hooks.yml:4 - Unknown key 'colour'", builds["hooks.yml"].GetProperty("warnings").GetString());
        // A valid build.yml stays Idle as a validation entry.
        Assert.Equal("Idle", builds["build.yml"].GetProperty("status").GetString());
        Assert.Equal("never", builds["build.parser"].GetProperty("autofix").GetString());
    }

    [Fact]
    public async Task EditedConfigFilesAreReloadedAndValidatedAgain()
    {
        // A host of its own, started on a build.yml with one valid build, so the edits below are
        // changes the running program must notice.
        var project = ProgramHost.NewProjectFolder();
        Directory.CreateDirectory(Path.Combine(project, ".cyririo"));
        File.WriteAllText(Path.Combine(project, ".cyririo", "build.yml"), "build:\n  one:\n    command: \"echo one\"\n");
        using var host = new ProgramHost(projectPath: project);

        File.WriteAllText(Path.Combine(project, ".cyririo", "build.yml"), "build:\n  one:\n    command: \"echo one\"\n  two:\n    path: src\n");
        // deploy.yml does not exist at startup; its appearance is checked at the end of the test.
        File.WriteAllText(Path.Combine(project, ".cyririo", "deploy.yml"), "deploy:\n  web:\n    method: docker\n    host: 127.0.0.1\n");
        // Polls up to 50 times, 600 ms apart; two being listed shows the file was reloaded and
        // Failed shows it was validated again.
        for (var i = 0; ; i++)
        {
            var builds = (await host.GetJsonAsync("/api/Build/status")).GetProperty("builds").EnumerateArray()
                .ToDictionary(b => b.GetProperty("name").GetString()!);
            if (builds.ContainsKey("two") && builds["build.yml"].GetProperty("status").GetString() == "Failed")
            {
                Assert.Equal("Error: build.yml:5 - 'two': Missing required field 'command or prompt' (see .cyririo/README.md#buildyml)",
                    builds["build.yml"].GetProperty("errors").GetString());
                break;
            }

            // On timeout the message holds the names seen and the last 6000 characters of the host
            // output; Math.Min keeps the range inside a shorter output.
            Assert.True(i < 50, "build.yml was not reloaded: " + string.Join(", ", builds.Keys) + "\n" + host.Output[^Math.Min(6000, host.Output.Length)..]);
            await Task.Delay(600);
        }

        // The output endpoint answers 404 for an unknown deploy, so OK means the new deploy.yml
        // has been loaded.
        for (var i = 0; (await host.Client.GetAsync("/api/Deploy/output/web")).StatusCode != HttpStatusCode.OK; i++)
        {
            Assert.True(i < 50, "deploy.yml was not reloaded");
            await Task.Delay(600);
        }
    }

    [Fact]
    public async Task ScriptOutputIsStreamedAndARunningScriptCanBeStopped()
    {
        // Script output reaches the test only as scriptOutput hub events, so the connection starts
        // before any script runs.
        await using var hub = Hub(_host);
        var events = new ConcurrentQueue<JsonElement>();
        hub.On<JsonElement>("scriptOutput", events.Enqueue);
        await hub.StartAsync();

        // Starts the script and waits up to 100 × 100 ms for its completion event. The event queue
        // is shared by all runs, so events are matched by scriptPath, and Single fails if that
        // script produced no completion event or more than one.
        async Task<string?> RunToEndAsync(string script)
        {
            var (status, _) = await _host.PostJsonAsync("/api/scripts/execute", new { scriptPath = script });
            Assert.Equal(HttpStatusCode.OK, status);
            bool IsEnd(JsonElement e) => e.GetProperty("isComplete").GetBoolean() && e.GetProperty("scriptPath").GetString() == script;
            for (var i = 0; i < 100 && !events.Any(IsEnd); i++)
                await Task.Delay(100);
            return events.Single(IsEnd).GetProperty("output").GetString();
        }

        // The completion event carries the whole output of the run.
        Assert.Equal("one\ntwo\n", await RunToEndAsync("scripts/hello.sh"));
        // Only hello.sh has run so far, so these are its partial chunks in arrival order.
        var chunks = events.Where(e => !e.GetProperty("isComplete").GetBoolean()).Select(e => e.GetProperty("output").GetString()).ToList();
        Assert.Equal("one\n", chunks.First());
        // The two bytes of one character arrive in separate writes half a second apart yet come
        // out as one character, so output is decoded across chunk boundaries.
        Assert.Equal("aП\n", await RunToEndAsync("scripts/split.sh"));

        // Not awaited to the end: long.sh must still be running when stop is sent.
        await _host.PostJsonAsync("/api/scripts/execute", new { scriptPath = "scripts/long.sh" });
        var (stopped, body) = await _host.PostJsonAsync("/api/scripts/stop", new { scriptPath = "scripts/long.sh" });
        Assert.Equal(HttpStatusCode.OK, stopped);
        (stopped, body) = await _host.PostJsonAsync("/api/scripts/stop", new { scriptPath = "scripts/long.sh" });
        Assert.Equal("No running script found", body.GetProperty("error").GetString());

        // A path with no script behind it is rejected with 400.
        var (missing, _) = await _host.PostJsonAsync("/api/scripts/execute", new { scriptPath = "scripts/none.sh" });
        Assert.Equal(HttpStatusCode.BadRequest, missing);
        var parser = await _host.GetJsonAsync("/api/scripts/parser");
        Assert.Equal("[ERROR]\nboom\n[/ERROR]\n", parser.GetProperty("content").GetString());
    }

    [Fact]
    public async Task CommandsAreCreatedListedUpdatedExecutedStoppedAndDeleted()
    {
        // A command is a name and the script text it runs.
        var (status, _) = await _host.PostJsonAsync("/api/Command", new { name = "greet.sh", content = "echo hello from greet\n" });
        Assert.Equal(HttpStatusCode.OK, status);
        // A name containing a space is rejected with 400.
        var (bad, body) = await _host.PostJsonAsync("/api/Command", new { name = "bad name.sh", content = "x" });
        Assert.Equal(HttpStatusCode.BadRequest, bad);
        var available = await _host.GetJsonAsync("/api/Command/available");
        // Listed names carry a leading slash; greet.sh is the only command at this point, so it
        // comes first.
        Assert.Equal("/greet.sh", available.GetProperty("commands")[0].GetProperty("name").GetString());

        // Commands are called by their slash name and belong to a chat id.
        var (_, run) = await _host.PostJsonAsync("/api/Command/execute", new { command = "/greet.sh", chatId = 1 });
        Assert.True(run.GetProperty("success").GetBoolean(), run.ToString());
        Assert.Equal("hello from greet\n", run.GetProperty("output").GetString());
        // The verbatim string keeps \n as two characters, which printf turns into a newline, so
        // the output is "Привет", a newline, then the split character.
        await _host.PostJsonAsync("/api/Command", new { name = "privet.sh", content = SplitCharacterScript(@"Привет\n") });
        (_, run) = await _host.PostJsonAsync("/api/Command/execute", new { command = "/privet.sh", chatId = 1 });
        Assert.Equal("Привет\nП\n", run.GetProperty("output").GetString());

        // update renames the command and replaces its content, so it is executed and deleted as
        // /greet2.sh from here on.
        await _host.PostJsonAsync("/api/Command/update", new { commandName = "/greet.sh", name = "greet2.sh", content = "echo v2; exit 3\n" });
        (_, run) = await _host.PostJsonAsync("/api/Command/execute", new { command = "/greet2.sh", chatId = 1 });
        // A non-zero exit gives an error naming the exit code.
        Assert.Equal("Command exited with code 3", run.GetProperty("error").GetString());

        await _host.PostJsonAsync("/api/Command", new { name = "slow.sh", content = "sleep 30\n" });
        // Started without await in chat 2 so stop can be sent while it sleeps.
        var execution = _host.PostJsonAsync("/api/Command/execute", new { command = "/slow.sh", chatId = 2 });
        await Task.Delay(1000);
        var (stop, _) = await _host.PostJsonAsync("/api/Command/stop", new { command = "/slow.sh", chatId = 2 });
        Assert.Equal(HttpStatusCode.OK, stop);
        // WaitAsync throws after 10 s, so passing shows the execute call returned once stopped
        // rather than after the 30 s sleep.
        await execution.WaitAsync(TimeSpan.FromSeconds(10));

        (status, _) = await _host.PostJsonAsync("/api/Command/delete", new { commandName = "/greet2.sh" });
        Assert.Equal(HttpStatusCode.OK, status);
        (status, body) = await _host.PostJsonAsync("/api/Command/delete", new { commandName = "/greet2.sh" });
        Assert.Equal("Command '/greet2.sh' not found", body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task AutoFixIsToggledAndItsCommandsAnswer()
    {
        // Auto-fix starts disabled in a fresh program.
        Assert.False((await _host.GetJsonAsync("/api/AutoFix/status")).GetProperty("enabled").GetBoolean());
        // The toggle body is a bare JSON boolean giving the new state.
        var (status, _) = await _host.PostJsonAsync("/api/AutoFix/toggle", true);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True((await _host.GetJsonAsync("/api/AutoFix/status")).GetProperty("enabled").GetBoolean());

        // Each of these endpoints answers OK with success true.
        foreach (var path in new[] { "trigger-manual", "stop-all-automation", "force-cleanup-stale-instances" })
        {
            var (ok, body) = await _host.PostJsonAsync("/api/AutoFix/" + path, null);
            Assert.Equal(HttpStatusCode.OK, ok);
            Assert.True(body.GetProperty("success").GetBoolean());
        }

        // Toggling with false turns it back off.
        await _host.PostJsonAsync("/api/AutoFix/toggle", false);
        Assert.False((await _host.GetJsonAsync("/api/AutoFix/status")).GetProperty("enabled").GetBoolean());
    }

    /// <summary>A program on a project with these builds, in which the user selected the environment "local" that a prompt build's chat runs in.</summary>
    private static async Task<ProgramHost> PromptBuildHostAsync(string buildYml)
    {
        var project = ProgramHost.NewProjectFolder();
        Directory.CreateDirectory(Path.Combine(project, ".cyririo"));
        // The environment the test then selects as the setting selectedEnvironment.
        File.WriteAllText(Path.Combine(project, ".cyririo", "environments.yml"), "environments:\n  local:\n    variables:\n      - CYRIRIO_CODE_PROXY_TYPE=direct\n");
        File.WriteAllText(Path.Combine(project, ".cyririo", "build.parser"), BuildParser);
        File.WriteAllText(Path.Combine(project, ".cyririo", "build.yml"), buildYml);
        var host = new ProgramHost(projectPath: project);
        // Set through the running host, so the selection is in place before a test triggers a
        // prompt build.
        await host.SetSettingAsync("selectedEnvironment", "local");
        return host;
    }

    [Fact]
    public async Task PromptBuildStatusShowsWhatTheBuildReportedOnEveryRun()
    {
        using var host = await PromptBuildHostAsync("build:\n  fixme:\n    prompt: \"FIXME now\"\n    errors: [\"FIXME\"]\n    timeout: 30\n");
        await using var hub = Hub(host);
        // A BlockingCollection lets TryTake wait for the next finish event with a timeout.
        var finished = new BlockingCollection<JsonElement>();
        hub.On<JsonElement>("buildStatusUpdate", e =>
        {
            // Only the events for a finished run are kept; other status events are ignored.
            if (e.GetProperty("eventType").GetString() is "buildFailed" or "buildCompleted")
                finished.Add(e.GetProperty("build"));
        });
        await hub.StartAsync();

        // Five runs check that every run reports its result, not only the first.
        for (var run = 0; run < 5; run++)
        {
            await host.PostJsonAsync("/api/Build/trigger/fixme", null);
            // Waits 40 s, longer than the build's 30 s timeout, and puts the tail of the host
            // output in the failure message.
            Assert.True(finished.TryTake(out var reported, TimeSpan.FromSeconds(40)), host.Output[^Math.Min(4000, host.Output.Length)..]);
            var status = await host.GetJsonAsync("/api/Build/status/fixme");
            Assert.Equal(1, reported.GetProperty("errorCount").GetInt32());
            // The status endpoint agrees with the event: one error, holding the reply to the
            // prompt.
            Assert.Equal(("Failed", 1, "You said: FIXME now"),
                (status.GetProperty("status").GetString(), status.GetProperty("errorCount").GetInt32(), status.GetProperty("errors").GetString()));
        }
    }

    [Fact]
    public async Task ChatWatchingPromptBuildReviewsAFinishedChatAndAutoFixSendsItsErrorsToThatChat()
    {
        // The prompt holds a {chat} placeholder, and watch: chat makes the build run after a chat,
        // one second after it.
        using var host = await PromptBuildHostAsync("build:\n  review:\n    prompt: \"error CS0042: review {chat}\"\n    watch: chat\n    delay: 1\n    timeout: 30\n");
        var (_, chat) = await host.PostJsonAsync("/api/chats/create", new { });
        var chatId = chat.GetProperty("chatId").GetInt32();
        await using var hub = Hub(host);
        var fixes = new ConcurrentQueue<JsonElement>();
        hub.On<JsonElement>("autofixChatCreated", fixes.Enqueue);
        await hub.StartAsync();
        // The client joins the chat before sending to it.
        await hub.InvokeAsync("JoinChat", chatId);
        // Sending a message and getting its reply is what triggers the review build.
        await hub.InvokeAsync("SendMessage", "hello", chatId);

        JsonElement review;
        // Polls up to 150 × 200 ms = 30 s for the review to fail on the error line in its reply.
        for (var i = 0; ; i++)
        {
            review = await host.GetJsonAsync("/api/Build/status/review");
            if (review.GetProperty("status").GetString() == "Failed")
                break;
            Assert.True(i < 150, $"review did not run after the chat: {review}\n{host.Output[^Math.Min(4000, host.Output.Length)..]}");
            await Task.Delay(200);
        }

        // {chat} was replaced by a path ending in the chat id with a .md extension.
        Assert.Matches($@"^You said: error CS0042: review \S*/{chatId}\.md$", review.GetProperty("errors").GetString());
        var chats = (await host.GetJsonAsync("/api/chats")).GetProperty("results").EnumerateArray().Select(c => c.GetProperty("id").GetInt32());
        // The review run created no chat of its own: the only chat is the one the test made.
        Assert.Equal([chatId], chats);

        // Turning auto-fix on for an already failed build sends its errors on, and the hub names
        // the chat and build used.
        await host.PostJsonAsync("/api/AutoFix/toggle", true);
        for (var i = 0; i < 50 && fixes.IsEmpty; i++)
            await Task.Delay(100);
        Assert.True(fixes.TryDequeue(out var fix), host.Output);
        Assert.Equal(chatId, fix.GetProperty("chatId").GetInt32());
        Assert.Equal("review", fix.GetProperty("buildName").GetString());
        // Polls up to 100 × 200 ms = 20 s for a user message in that chat carrying the build's
        // error line.
        for (var i = 0; ; i++)
        {
            var messages = (await host.GetJsonAsync($"/api/chat/{chatId}")).GetProperty("messages").EnumerateArray();
            if (messages.Any(m => m.GetProperty("role").GetString() == "user" && m.GetRawText().Contains("error CS0042: review")))
                break;
            Assert.True(i < 100, "the errors did not reach the chat");
            await Task.Delay(200);
        }
    }
}
