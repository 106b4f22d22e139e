using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace Code.Tests;

/// <summary>One program with an environment "local" and a slow Claude stand-in, shared by the chat tests.</summary>
public sealed class ChatHostFixture : IDisposable
{
    public ProgramHost Host { get; } = new(new() { ["CLAUDE_STANDIN_DELAY_MS"] = "3000" }, WithEnvironment());

    /// <summary>
    /// Writes a project folder with an environment named "local". CreateChatAsync selects that
    /// environment for every chat.
    /// </summary>
    private static string WithEnvironment()
    {
        var path = ProgramHost.NewProjectFolder();
        Directory.CreateDirectory(Path.Combine(path, ".cyririo"));
        File.WriteAllText(Path.Combine(path, ".cyririo", "environments.yml"),
            "environments:\n  local:\n    variables:\n      - CYRIRIO_CODE_PROXY_TYPE=direct\n");
        return path;
    }

    public void Dispose() => Host.Dispose();
}

/// <summary>
/// One host is shared by all tests in this class, so each test creates its own chats and checks
/// only its own chat ids.
/// </summary>
public class ChatTests(ChatHostFixture fixture) : IClassFixture<ChatHostFixture>
{
    private readonly ProgramHost _host = fixture.Host;

    private async Task<int> CreateChatAsync()
    {
        var (status, body) = await _host.PostJsonAsync("/api/chats/create", new { });
        Assert.Equal(HttpStatusCode.OK, status);
        var chatId = body.GetProperty("chatId").GetInt32();
        var environment = await _host.Client.PutAsJsonAsync($"/api/chat/{chatId}/environment", new { environment = "local" });
        Assert.Equal(HttpStatusCode.OK, environment.StatusCode);
        return chatId;
    }

    private async Task<(HubConnection Hub, ConcurrentQueue<(string Name, string Json)> Events)> JoinAsync(int chatId)
    {
        var hub = new HubConnectionBuilder().WithUrl(_host.BaseUrl + "/svelteChatHub").Build();
        var events = new ConcurrentQueue<(string, string)>();
        // Handlers are registered before StartAsync and JoinChat so that events sent right after
        // joining, such as initialState, are not missed.
        foreach (var name in new[] { "initialState", "messageUpdate", "processingStateUpdate", "totalsUpdate", "queuedMessagesUpdate", "StructuredEvent", "timerUpdate" })
            hub.On<JsonElement>(name, e => events.Enqueue((name, e.GetRawText())));
        await hub.StartAsync();
        await hub.InvokeAsync("JoinChat", chatId);
        return (hub, events);
    }

    private async Task WaitForAsync(Func<Task<bool>> condition, int seconds = 40)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            // Shows at most the last 4000 characters of host output. Math.Min keeps the range
            // start at zero or above when the output is shorter.
            Assert.True(DateTime.UtcNow < deadline, "timed out: " + _host.Output[^Math.Min(4000, _host.Output.Length)..]);
            await Task.Delay(250);
        }
    }

    private Task WaitForAsync(Func<bool> condition) => WaitForAsync(() => Task.FromResult(condition()));

    private async Task<JsonElement[]> MessagesAsync(int chatId) =>
        (await _host.GetJsonAsync($"/api/chat/{chatId}")).GetProperty("messages").EnumerateArray().ToArray();

    /// <summary>
    /// The answer can be stored before the run has finished, so this also requires the queue to
    /// report it is no longer processing.
    /// </summary>
    private async Task<bool> IdleWithAnswerAsync(int chatId, string answer) =>
        (await MessagesAsync(chatId)).Any(m => m.GetRawText().Contains(answer))
        && !await ProcessingAsync(chatId);

    private async Task<bool> ProcessingAsync(int chatId) =>
        (await _host.GetJsonAsync($"/api/MessageQueue/status/{chatId}")).GetProperty("isProcessing").GetBoolean();

    [Fact]
    public async Task MessageThroughTheHubRunsClaudeStoresTheAnswerAndResumesTheSession()
    {
        var chatId = await CreateChatAsync();
        var (hub, events) = await JoinAsync(chatId);
        await WaitForAsync(() => events.Any(e => e.Name == "initialState"));
        await WaitForAsync(() => events.Any(e => e.Name == "StructuredEvent" && e.Json.Contains("promptsCountUpdate")));

        await hub.InvokeAsync("SendMessage", "hello there", chatId);
        await WaitForAsync(() => events.Any(e => e.Name == "messageUpdate" && e.Json.Contains("You said: hello there")));
        await WaitForAsync(() => IdleWithAnswerAsync(chatId, "You said: hello there"));
        await WaitForAsync(() => events.Any(e => e.Name == "processingStateUpdate"));
        await WaitForAsync(() => events.Any(e => e.Name == "totalsUpdate"));
        // Both a processing and an idle timer update for this chat must arrive, one for each end
        // of the run.
        foreach (var processing in new[] { true, false })
            await WaitForAsync(() => events.Any(e => e.Name == "timerUpdate" && JsonDocument.Parse(e.Json).RootElement is var timer
                && timer.GetProperty("chatId").GetInt32() == chatId && timer.GetProperty("isProcessing").GetBoolean() == processing));

        var status = await _host.GetJsonAsync($"/api/chat/{chatId}/status");
        var sessionId = status.GetProperty("sessionId").GetString();
        Assert.False(string.IsNullOrEmpty(sessionId));
        var totals = status.GetProperty("totals");
        Assert.True(totals.GetProperty("totalOutputTokens").GetInt64() > 0);
        Assert.True(totals.GetProperty("totalCost").GetDouble() > 0);

        await hub.InvokeAsync("SendMessage", "second", chatId);
        await WaitForAsync(() => IdleWithAnswerAsync(chatId, "You said: second"));
        var messages = await MessagesAsync(chatId);
        // Only messages that carry a string sessionId are compared. The second run must reuse the
        // session of the first.
        Assert.All(messages.Where(m => m.TryGetProperty("sessionId", out var s) && s.ValueKind == JsonValueKind.String),
            m => Assert.Equal(sessionId, m.GetProperty("sessionId").GetString()));
        await hub.DisposeAsync();
    }

    [Fact]
    public async Task ToolCallsTheirResultsAndThinkingAreStoredAsTheirOwnMessages()
    {
        string[] prompts = ["run: sleep 1; echo tool ran", "run: sleep 1; ls /no-such-folder", "think: the plan"];
        var chats = new List<int>();
        // All three runs start before any waiting, so their delays overlap instead of adding up.
        foreach (var prompt in prompts)
        {
            chats.Add(await CreateChatAsync());
            var (hub, _) = await JoinAsync(chats[^1]);
            await hub.InvokeAsync("SendMessage", prompt, chats[^1]);
            await hub.DisposeAsync();
        }
        // The lambda is awaited within the same iteration, so it reads the current i before the
        // loop advances.
        for (var i = 0; i < prompts.Length; i++)
            await WaitForAsync(() => IdleWithAnswerAsync(chats[i], "You said: " + prompts[i]));

        for (var i = 0; i < 2; i++)
        {
            var messages = await MessagesAsync(chats[i]);
            var toolUse = messages.Single(m => m.GetProperty("messageType").GetString() == "toolUse").GetProperty("toolData");
            Assert.Equal("Bash", toolUse.GetProperty("name").GetString());
            Assert.Equal(prompts[i][5..], toolUse.GetProperty("input").GetProperty("command").GetString());
            var result = messages.Single(m => m.GetProperty("messageType").GetString() == "toolResult").GetProperty("toolResultData");
            Assert.Equal("Bash", result.GetProperty("toolName").GetString());
            Assert.Equal(toolUse.GetProperty("toolUseId").GetString(), result.GetProperty("toolUseId").GetString());
            // Only the second command fails, because it lists a folder that does not exist.
            Assert.Equal(i == 1, result.GetProperty("isError").GetBoolean());
            Assert.Contains(i == 0 ? "tool ran" : "/no-such-folder", result.GetProperty("content").GetString());
        }
        var outputs = (await MessagesAsync(chats[2])).Where(m => m.GetProperty("messageType").GetString() == "output").ToArray();
        // Thinking is stored as its own output message ahead of the answer.
        Assert.Equal("Thinking about: the plan", outputs[0].GetProperty("thinking").GetString());
        Assert.Equal("You said: think: the plan", outputs[1].GetProperty("content").GetString());
    }

    [Fact]
    public async Task ChatListUpdatesSubagentsStatsAndDelete()
    {
        // Starting one second before the chat is created leaves room for timestamp rounding, so
        // the new chat still counts as updated.
        var since = DateTime.UtcNow.AddSeconds(-1).ToString("o");
        var chatId = await CreateChatAsync();
        var list = await _host.GetJsonAsync("/api/chats");
        Assert.Contains(list.GetProperty("results").EnumerateArray(), c => c.GetProperty("id").GetInt32() == chatId);
        var updates = await _host.GetJsonAsync("/api/chats/updates?since=" + Uri.EscapeDataString(since));
        Assert.Contains(updates.GetProperty("updatedChats").EnumerateArray(), c => c.GetProperty("id").GetInt32() == chatId);
        Assert.Empty((await _host.GetJsonAsync($"/api/chats/{chatId}/subagents")).GetProperty("subagentChats").EnumerateArray());
        // Only checks that the count is present and not negative, because other tests sharing the
        // host add prompts.
        Assert.True((await _host.GetJsonAsync("/api/chats/prompts-last-5-hours")).GetProperty("count").GetInt32() >= 0);
        Assert.True((await _host.GetJsonAsync("/api/chats/daily-stats")).TryGetProperty("totalCost", out _));
        // 999999 is used as an id that no test creates.
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Client.GetAsync("/api/chats/from_prompt?promptID=999999")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await _host.Client.DeleteAsync($"/api/chats/{chatId}")).StatusCode);
        list = await _host.GetJsonAsync("/api/chats");
        Assert.DoesNotContain(list.GetProperty("results").EnumerateArray(), c => c.GetProperty("id").GetInt32() == chatId);
    }

    [Fact]
    public async Task SendMessageRestAnswersTheLicenceMessageAndRefusesAnEmptyOne()
    {
        var chatId = await CreateChatAsync();
        var (status, body) = await _host.PostJsonAsync("/api/chat/send-message", new { chatId, message = "hi" });
        Assert.Equal(HttpStatusCode.OK, status);
        // The REST send path returns the licence notice as the command response instead of running
        // the message.
        Assert.Contains("No valid MelreVex license found", body.GetProperty("commandResponse").GetString());

        var (emptyStatus, _) = await _host.PostJsonAsync("/api/chat/send-message", new { chatId, message = "" });
        Assert.Equal(HttpStatusCode.BadRequest, emptyStatus);
    }

    [Fact]
    public async Task ChatRoutesAfterARun()
    {
        var chatId = await CreateChatAsync();
        var (hub, _) = await JoinAsync(chatId);
        await hub.InvokeAsync("SendMessage", "route check", chatId);
        await WaitForAsync(() => IdleWithAnswerAsync(chatId, "You said: route check"));
        await hub.DisposeAsync();

        var answer = (await MessagesAsync(chatId)).Last(m => m.GetRawText().Contains("You said: route check"));
        var raw = await _host.GetJsonAsync($"/api/chat/{chatId}/message/{answer.GetProperty("id").GetInt32()}/raw");
        Assert.Contains("You said: route check", raw.GetRawText());

        var (continued, _) = await _host.PostJsonAsync("/api/chat/continue-conversation", new { chatId, messageId = answer.GetProperty("id").GetInt32() });
        Assert.Equal(HttpStatusCode.OK, continued);
        var (newChat, body) = await _host.PostJsonAsync("/api/chat/continue-in-new-chat", new { sourceChatId = chatId, messageId = answer.GetProperty("id").GetInt32() });
        Assert.Equal(HttpStatusCode.OK, newChat);
        Assert.NotEqual(chatId, body.GetProperty("chatId").GetInt32());

        Assert.True((await _host.GetJsonAsync("/api/chat/stats")).GetProperty("promptsCount").GetInt32() > 0);
        Assert.True((await _host.GetJsonAsync("/api/chat/stats-breakdown")).GetProperty("last24Hours").GetProperty("totalCost").GetDouble() > 0);
        // The workspace reported by the host is the project folder the fixture created.
        Assert.Equal(_host.ProjectPath, (await _host.GetJsonAsync("/api/chat/workspace-info")).GetProperty("workspacePath").GetString());
        Assert.Equal(HttpStatusCode.OK, (await _host.Client.PostAsync($"/api/chat/{chatId}/stop", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Client.PutAsJsonAsync("/api/chat/999999/environment", new { environment = "local" })).StatusCode);
    }

    [Fact]
    public async Task QueuedMessagesAreEditedAndRunOneAfterAnother()
    {
        var chatId = await CreateChatAsync();
        var (hub, _) = await JoinAsync(chatId);
        await hub.InvokeAsync("SendMessage", "first", chatId);
        // Waits until the first run is busy so the next messages go into the queue rather than
        // starting a run.
        await WaitForAsync(() => ProcessingAsync(chatId));
        await hub.InvokeAsync("SendQueuedMessage", "second draft", chatId);
        await hub.InvokeAsync("SendQueuedMessage", "dropped", chatId);
        await hub.InvokeAsync("SendQueuedMessage", "third draft", chatId);

        var queued = (await _host.GetJsonAsync($"/api/MessageQueue/queued/{chatId}")).GetRawText();
        var ids = JsonDocument.Parse(queued).RootElement.GetProperty("messages").EnumerateArray().Select(q => q.GetProperty("id").GetInt32()).ToArray();
        Assert.Equal(3, ids.Length);
        // The ids follow queueing order: the first draft is edited, the "dropped" one is deleted,
        // and the third is paused, edited and unpaused.
        await hub.InvokeAsync("EditQueuedMessage", ids[0], "second", chatId);
        await hub.InvokeAsync("DeleteQueuedMessage", ids[1], chatId);
        Assert.Equal(HttpStatusCode.OK, (await _host.Client.PutAsync($"/api/MessageQueue/pause/{ids[2]}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _host.Client.PutAsJsonAsync($"/api/SvelteChat/queued-message/{ids[2]}", new { content = "third" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _host.Client.PutAsync($"/api/MessageQueue/unpause/{ids[2]}", null)).StatusCode);
        // A length above 2 means the status is more than an empty object.
        Assert.True((await _host.GetJsonAsync($"/api/MessageQueue/status/{chatId}")).GetRawText().Length > 2);

        // The third answer comes last, so once it is in, all queued runs have finished.
        await WaitForAsync(() => IdleWithAnswerAsync(chatId, "You said: third"));
        var answers = (await MessagesAsync(chatId)).Select(m => m.GetRawText()).Where(t => t.Contains("You said:")).ToList();
        // Exactly three answers are expected, in queue order. The message on failure includes the
        // host output for diagnosis.
        Assert.True(3 == answers.Count, string.Join("\n", answers) + "\n=====\n" + _host.Output);
        Assert.Contains("You said: first", answers[0]);
        Assert.Contains("You said: second", answers[1]);
        Assert.Contains("You said: third", answers[2]);
        Assert.DoesNotContain(answers, a => a.Contains("dropped"));
        await hub.DisposeAsync();
    }

    [Fact]
    public async Task QueueRestRemoveClearAndStop()
    {
        var chatId = await CreateChatAsync();
        var (hub, _) = await JoinAsync(chatId);
        await hub.InvokeAsync("SendMessage", "busy", chatId);
        await WaitForAsync(() => ProcessingAsync(chatId));
        // The chat status endpoint must agree with the queue about the running state.
        Assert.True((await _host.GetJsonAsync($"/api/chat/{chatId}/status")).GetProperty("isProcessing").GetBoolean());
        await hub.InvokeAsync("SendQueuedMessage", "one", chatId);
        await hub.InvokeAsync("SendQueuedMessage", "two", chatId);
        await hub.InvokeAsync("SendQueuedMessage", "three", chatId);
        var ids = (await _host.GetJsonAsync($"/api/MessageQueue/queued/{chatId}")).GetProperty("messages").EnumerateArray().Select(q => q.GetProperty("id").GetInt32()).ToArray();
        // Pausing the third message keeps it from starting before the removal and clear steps
        // below.
        Assert.Equal(HttpStatusCode.OK, (await _host.Client.PutAsync($"/api/MessageQueue/pause/{ids[2]}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _host.Client.DeleteAsync($"/api/MessageQueue/remove/{ids[0]}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _host.Client.DeleteAsync($"/api/SvelteChat/queued-message/{ids[1]}")).StatusCode);
        // After two removals by different routes, only the paused message is left.
        Assert.Single((await _host.GetJsonAsync($"/api/MessageQueue/queued/{chatId}")).GetProperty("messages").EnumerateArray());
        Assert.Equal(HttpStatusCode.OK, (await _host.Client.DeleteAsync($"/api/MessageQueue/clear/{chatId}")).StatusCode);
        Assert.Empty((await _host.GetJsonAsync($"/api/MessageQueue/queued/{chatId}")).GetProperty("messages").EnumerateArray());

        // Stops the "busy" run while its delay is still running. The stored messages must then
        // record a manual stop.
        Assert.Equal(HttpStatusCode.OK, (await _host.Client.PostAsync($"/api/SvelteChat/stop/{chatId}", null)).StatusCode);
        await WaitForAsync(async () => !await ProcessingAsync(chatId));
        Assert.Contains(await MessagesAsync(chatId), m => m.GetRawText().Contains("manually stopped"));
        await hub.DisposeAsync();
    }

    [Fact]
    public async Task RemoteApiCreatesAChatWithAPromptAndReadsIt()
    {
        var (status, created) = await _host.PostJsonAsync("/api/remote/chats", new { title = "Remote", prompt = "from afar", environment = "local" });
        Assert.Equal(HttpStatusCode.Created, status);
        // The remote API reports a chat created with a prompt as queued, and it then runs in the
        // background.
        Assert.Equal("queued", created.GetProperty("status").GetString());
        var chatId = created.GetProperty("chatId").GetInt32();

        await WaitForAsync(async () => (await _host.GetJsonAsync($"/api/remote/chats/{chatId}/messages")).GetRawText().Contains("You said: from afar"));
        var chatStatus = await _host.GetJsonAsync($"/api/remote/chats/{chatId}/status");
        Assert.Equal("Remote", chatStatus.GetProperty("title").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Client.GetAsync("/api/remote/chats/999999/status")).StatusCode);
    }

    [Fact]
    public async Task QuestionFromClaudeIsAnsweredThroughTheHub()
    {
        var chatId = await CreateChatAsync();
        var (hub, _) = await JoinAsync(chatId);
        await hub.InvokeAsync("SendMessage", "ask: Deploy now?", chatId);
        // A default JsonElement has ValueKind Undefined, which is also what FirstOrDefault yields
        // until the question message appears.
        JsonElement question = default;
        await WaitForAsync(async () =>
        {
            question = (await MessagesAsync(chatId)).FirstOrDefault(m => m.GetRawText().Contains("AskUserQuestion"));
            return question.ValueKind != JsonValueKind.Undefined;
        });

        // An answer to a message id that does not exist must be refused.
        Assert.False(await hub.InvokeAsync<bool>("AnswerQuestion", chatId, 999999, new Dictionary<string, string>()));
        var answered = await hub.InvokeAsync<bool>("AnswerQuestion", chatId, question.GetProperty("id").GetInt32(),
            new Dictionary<string, string> { ["Deploy now?"] = "Yes" });
        Assert.True(answered);
        // The search runs over raw JSON text, where the newline between question and answer
        // appears escaped, hence the doubled backslash.
        await WaitForAsync(() => IdleWithAnswerAsync(chatId, "You said: Deploy now?\\nYes"));

        await hub.InvokeAsync("StopProcessing", chatId);
        // The client debug calls write to a log file under .cyririo/deploy in the project folder.
        await hub.InvokeAsync("InitializeClientDebugMode", "client.test");
        await hub.InvokeAsync("SendClientDebugLog", "client.test", "a log line", "info");
        await hub.InvokeAsync("SendClientDebugError", "client.test", "an error", "at x");
        // Exactly one log file is expected there.
        var log = Directory.GetFiles(Path.Combine(_host.ProjectPath, ".cyririo", "deploy"), "*.log").Single();
        Assert.Contains("a log line", File.ReadAllText(log));
        Assert.Contains("an error", File.ReadAllText(log));
        await hub.DisposeAsync();
    }

    [Fact]
    public async Task LicenceStatusIsInvalidAndAMadeUpKeyIsRefused()
    {
        var status = await _host.GetJsonAsync("/api/license/status");
        Assert.False(status.GetProperty("isValid").GetBoolean());
        // A fresh project folder has no licence file, so the status is invalid with that message.
        Assert.StartsWith("No license file found", status.GetProperty("errorMessage").GetString());

        // A made-up key must be refused with an error body and must leave the status invalid.
        var (code, body) = await _host.PostJsonAsync("/api/license/update", new { licenseData = "bm90LWEta2V5.c2lnbmF0dXJl" });
        Assert.NotEqual(HttpStatusCode.OK, code);
        Assert.False(string.IsNullOrEmpty(body.GetRawText()));
        Assert.False((await _host.GetJsonAsync("/api/license/status")).GetProperty("isValid").GetBoolean());
    }
}
