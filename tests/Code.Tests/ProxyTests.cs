using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace Code.Tests;

/// <summary>
/// The upstream stand-in (stubs/llm-upstream) and one program whose environments point the proxy at it:
/// "claude" (Anthropic), "openai", "deepseek", and "nourl" (no ANTHROPIC_BASE_URL).
/// </summary>
public sealed class ProxyHostFixture : IDisposable
{
    private readonly Process _upstream;

    public ProgramHost Host { get; }
    public HttpClient Proxy { get; }
    public string Token { get; }

    public ProxyHostFixture()
    {
        (_upstream, var upstreamUrl) = StartUpstream();
        var project = ProgramHost.NewProjectFolder();
        Directory.CreateDirectory(Path.Combine(project, ".cyririo"));
        File.WriteAllText(Path.Combine(project, ".cyririo", "environments.yml"), $"""
            environments:
              claude:
                variables:
                  - ANTHROPIC_BASE_URL={upstreamUrl}
                  - ANTHROPIC_API_KEY=test-key
              openai:
                variables:
                  - ANTHROPIC_BASE_URL={upstreamUrl}
                  - CYRIRIO_CODE_PROXY_TYPE=openai
              deepseek:
                variables:
                  - ANTHROPIC_BASE_URL={upstreamUrl}
                  - CYRIRIO_CODE_PROXY_TYPE=deepseek
              nourl:
                variables:
                  - CYRIRIO_CODE_PROXY_TYPE=openai
            """);
        // The program is given the lowercase hex SHA-256 of the password, while the login below
        // sends the plain "secret".
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("secret"))).ToLowerInvariant();
        Host = new ProgramHost(new() { ["CYRIRIO_CODE_LOGIN"] = "admin", ["CYRIRIO_CODE_PASSWORD"] = hash }, project);

        // .Result is used because a constructor cannot await. Setup finishes before any test runs.
        var (_, login) = Host.PostJsonAsync("/api/auth/login", new { login = "admin", password = "secret" }).Result;
        Token = login.GetProperty("token").GetString()!;
        var status = ProxyApiAsync("status").Result;
        // The proxy listens on its own port, which the status call reports, not on the host's
        // address. Client requests go there, and the api/proxy endpoints stay on the host.
        Proxy = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{status.GetProperty("port").GetInt32()}") };
    }

    /// <summary>Starts stubs/llm-upstream on a free port; gives the process and its address.</summary>
    public static (Process Process, string Url) StartUpstream()
    {
        var process = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(ProgramHost.RepositoryRoot, "stubs", "llm-upstream", "llm_upstream.py") },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        return (process, process.StandardOutput.ReadLine()!.Replace("listening on ", ""));
    }

    /// <summary>GET api/proxy/{path} with the login's token.</summary>
    public Task<JsonElement> ProxyApiAsync(string path) => ProxyApiAsync(Host, Token, path);

    public static async Task<JsonElement> ProxyApiAsync(ProgramHost host, string token, string path)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/proxy/" + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var response = await host.Client.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {body}");
        return JsonDocument.Parse(body).RootElement;
    }

    /// <summary>The chat's request logs, once there are some: the proxy logs a request after its answer has gone out.</summary>
    public static async Task<JsonElement[]> LogsAsync(ProgramHost host, string token, int chatId)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        JsonElement[] logs;
        // The proxy writes a log only after the answer has gone out, so this polls every 100 ms
        // for up to 10 s. If the deadline passes it returns an empty array, and callers'
        // Assert.Single then fails.
        while ((logs = (await ProxyApiAsync(host, token, $"logs?chatId={chatId}")).EnumerateArray().ToArray()).Length == 0 && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        return logs;
    }

    public void Dispose()
    {
        Proxy?.Dispose();
        Host?.Dispose();
        _upstream.Kill(true);
        _upstream.Dispose();
    }
}

public class ProxyTests(ProxyHostFixture fixture) : IClassFixture<ProxyHostFixture>
{
    private readonly ProgramHost _host = fixture.Host;
    /// <summary>
    /// All tests share one fixture and its logs, so each send takes a new chat id from here (the
    /// first is 1001) and finds only its own log.
    /// </summary>
    private static int _nextChatId = 1000;

    /// <summary>POST a request through the proxy as a client in the given environment and chat would.</summary>
    private async Task<(HttpStatusCode Status, string Body)> SendAsync(string environment, int chatId, string path, object body, string? apiKey = null, string? bearer = null)
    {
        // The first path segment picks the environment from environments.yml, and the second ties
        // the request and its log to a chat.
        var request = new HttpRequestMessage(HttpMethod.Post, $"/{environment}/{chatId}{path}") { Content = JsonContent.Create(body) };
        if (apiKey != null) request.Headers.Add("x-api-key", apiKey);
        if (bearer != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        var response = await fixture.Proxy.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    private async Task<JsonElement> OnlyLogAsync(int chatId)
    {
        var logs = await ProxyHostFixture.LogsAsync(_host, fixture.Token, chatId);
        Assert.Single(logs);
        return await fixture.ProxyApiAsync("logs/" + logs[0].GetProperty("requestId").GetString());
    }

    private static object User(string text) => new { role = "user", content = text };

    [Fact]
    public async Task ChatWithAProxiedEnvironmentRunsClaudeThroughTheProxy()
    {
        Assert.True((await fixture.ProxyApiAsync("status")).GetProperty("isRunning").GetBoolean());
        // The same endpoint without the bearer token is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Client.GetAsync("/api/proxy/status")).StatusCode);

        var (_, created) = await _host.PostJsonAsync("/api/chats/create", new { });
        var chatId = created.GetProperty("chatId").GetInt32();
        Assert.Equal(HttpStatusCode.OK, (await _host.Client.PutAsJsonAsync($"/api/chat/{chatId}/environment", new { environment = "claude" })).StatusCode);
        var hub = new HubConnectionBuilder().WithUrl(_host.BaseUrl + "/svelteChatHub").Build();
        await hub.StartAsync();
        await hub.InvokeAsync("JoinChat", chatId);
        await hub.InvokeAsync("SendMessage", "through the proxy", chatId);

        var deadline = DateTime.UtcNow.AddSeconds(40);
        while (!(await _host.GetJsonAsync($"/api/chat/{chatId}")).GetRawText().Contains("You said: through the proxy"))
        {
            // On timeout, the last 4000 characters of host output at most become the failure
            // message. Math.Min keeps the range valid for shorter output.
            Assert.True(DateTime.UtcNow < deadline, _host.Output[^Math.Min(4000, _host.Output.Length)..]);
            await Task.Delay(250);
        }

        var log = await OnlyLogAsync(chatId);
        Assert.Equal("claude", log.GetProperty("environmentName").GetString());
        Assert.Contains("through the proxy", log.GetProperty("requestBody").GetString());
        Assert.True(log.GetProperty("totalTokens").GetInt32() > 0);
        var chat = (await fixture.ProxyApiAsync("chats")).EnumerateArray().Single(c => c.GetProperty("chatId").GetInt32() == chatId);
        Assert.Equal(1, chat.GetProperty("requestCount").GetInt32());
        Assert.Single((await fixture.ProxyApiAsync($"chats/{chatId}/messages")).EnumerateArray());
        await hub.DisposeAsync();
    }

    [Fact]
    public async Task AnthropicAnswersPassThroughStreamedAndNotWithTheirTokensLogged()
    {
        var chatId = Interlocked.Increment(ref _nextChatId);
        var (status, body) = await SendAsync("claude", chatId, "/v1/messages",
            new { model = "claude-stand-in", max_tokens = 50, messages = new[] { User("plain") } }, apiKey: "k");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("You said: plain", body);
        var plain = await OnlyLogAsync(chatId);
        Assert.False(plain.GetProperty("isStreaming").GetBoolean());
        Assert.Equal(2, plain.GetProperty("promptTokens").GetInt32());
        Assert.Equal(4, plain.GetProperty("completionTokens").GetInt32());

        chatId = Interlocked.Increment(ref _nextChatId);
        var cached = new { role = "user", content = new[] { new { type = "text", text = "streamed", cache_control = new { type = "ephemeral" } } } };
        (status, body) = await SendAsync("claude", chatId, "/v1/messages",
            new { model = "claude-stand-in", max_tokens = 50, stream = true, messages = new[] { cached } }, apiKey: "k");
        Assert.Contains("event: message_stop", body);
        var streamed = await OnlyLogAsync(chatId);
        Assert.True(streamed.GetProperty("isStreaming").GetBoolean());
        // message_start brings the input and cache counts, message_delta the output: both are kept.
        Assert.Equal(2, streamed.GetProperty("promptTokens").GetInt32());
        Assert.Equal(2, streamed.GetProperty("cacheWriteTokens").GetInt32());
        Assert.Equal(5, streamed.GetProperty("completionTokens").GetInt32());
    }

    [Fact]
    public async Task OpenAiTypeGoesToChatCompletionsAsksForStreamUsageAndForwardsOnlyItsHeaders()
    {
        var chatId = Interlocked.Increment(ref _nextChatId);
        var (status, body) = await SendAsync("openai", chatId, "/v1/messages",
            new { model = "gpt-stand-in", stream = true, messages = new[] { User("openai hi") } }, bearer: "k");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("chat.completion.chunk", body);
        var log = await OnlyLogAsync(chatId);
        // The logged request body is what went upstream. The proxy added include_usage so the
        // stream carries the token counts.
        Assert.Contains("\"stream_options\":{\"include_usage\":true}", log.GetProperty("requestBody").GetString());
        // The conversion log ends with the upstream address, so a client's /v1/messages was sent
        // to chat completions.
        Assert.EndsWith("/v1/chat/completions", log.GetProperty("conversionLog").GetString());
        Assert.Equal(8, log.GetProperty("totalTokens").GetInt32());

        // Anthropic's x-api-key is not an OpenAI header: the provider refuses, and the log keeps its message.
        chatId = Interlocked.Increment(ref _nextChatId);
        (status, _) = await SendAsync("openai", chatId, "/v1/messages", new { model = "gpt-stand-in", messages = new[] { User("x") } }, apiKey: "k");
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        var refused = await OnlyLogAsync(chatId);
        Assert.True(refused.GetProperty("isError").GetBoolean());
        Assert.Equal("no API key", refused.GetProperty("errorMessage").GetString());
        Assert.Contains((await fixture.ProxyApiAsync("logs?errorsOnly=true")).EnumerateArray(),
            l => l.GetProperty("chatId").GetInt32() == chatId);
    }

    [Fact]
    public async Task DeepSeekTypeRepairsToolResultsForItsAnthropicEndpoint()
    {
        var chatId = Interlocked.Increment(ref _nextChatId);
        // Three tool uses a, b and c. The results answer only b and a, in reverse order, and end
        // with text. The repair should drop c, put the results in order a, b, and send that user
        // turn as text.
        var toolUses = new[] { "a", "b", "c" }.Select(id => new { type = "tool_use", id, name = "Bash", input = new { } });
        var results = new object[]
        {
            new { type = "tool_result", tool_use_id = "b", content = "B" },
            new { type = "tool_result", tool_use_id = "a", content = "A" },
            new { type = "text", text = "and then" },
        };
        var (status, body) = await SendAsync("deepseek", chatId, "/v1/messages", new
        {
            model = "deepseek-chat",
            metadata = new { user_id = "u" },
            messages = new object[] { User("go"), new { role = "assistant", content = toolUses }, new { role = "user", content = results } }
        }, apiKey: "k");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("You said: and then", body);
        var conversion = (await OnlyLogAsync(chatId)).GetProperty("conversionLog").GetString();
        Assert.Contains("Removed top-level field: metadata", conversion);
        Assert.Contains("removed 1 orphaned tool_use blocks: [c]", conversion);
        Assert.Contains("reordered 2 tool_result blocks from [b, a] to [a, b]", conversion);
        Assert.Contains("user[tool_result,tool_result] → user(text)", conversion);
    }

    [Fact]
    public async Task DeepSeekKeepsReasoningAcrossTurnsAndPutsAPlaceholderWhereNoneIsKnown()
    {
        var chatId = Interlocked.Increment(ref _nextChatId);
        var tools = new[] { new { type = "function", function = new { name = "Bash" } } };
        var (_, first) = await SendAsync("deepseek", chatId, "/v1/chat/completions",
            new { model = "deepseek-reasoner", stream = true, tools, messages = new[] { User("run: ls") } }, bearer: "k");
        // The call id comes from the streamed first answer. The next turn must give it back so the
        // proxy can find the reasoning it cached for that call.
        var callId = System.Text.RegularExpressions.Regex.Match(first, "\"id\":\"(call_[0-9a-f]+)\"").Groups[1].Value;
        Assert.NotEmpty(callId);

        // The client gives the tool call back without its reasoning_content: the proxy puts the cached one back.
        object Turn(string id) => new
        {
            model = "deepseek-reasoner",
            messages = new object[]
            {
                User("run: ls"),
                new { role = "assistant", content = "", tool_calls = new[] { new { id, type = "function", function = new { name = "Bash", arguments = "{}" } } } },
                new { role = "tool", tool_call_id = id, content = "file.txt" },
            }
        };
        var (status, second) = await SendAsync("deepseek", chatId, "/v1/chat/completions", Turn(callId), bearer: "k");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("[reasoning received: Reasoning about: run: ls]", second);

        // An id the proxy never saw has no cached reasoning, so it gets the placeholder text
        // instead.
        var (_, unknown) = await SendAsync("deepseek", chatId, "/v1/chat/completions", Turn("call_unknown"), bearer: "k");
        Assert.Contains("[reasoning received: This is a placeholder for cached reasoning content.]", unknown);
    }

    [Fact]
    public async Task MistakesAnswerTheCodesOwnErrors()
    {
        // "nourl" has no ANTHROPIC_BASE_URL. The proxy answers 503 with plain text for both POST
        // and GET, without reaching any upstream, and no log is read, so chat 1 is enough.
        var (status, body) = await SendAsync("nourl", 1, "/v1/messages", new { model = "m" }, apiKey: "k");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
        Assert.Equal("No API endpoint configured. Set ANTHROPIC_BASE_URL in your environment.", body);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await fixture.Proxy.GetAsync("/nourl/1/v1/models")).StatusCode);

        var chatId = Interlocked.Increment(ref _nextChatId);
        (status, _) = await SendAsync("claude", chatId, "/v1/messages", new { model = "error-400", messages = new[] { User("x") } }, apiKey: "k");
        Assert.Equal(HttpStatusCode.BadRequest, status);
        var log = await OnlyLogAsync(chatId);
        Assert.Equal("stand-in error 400 for model error-400", log.GetProperty("errorMessage").GetString());

        // A streaming request the upstream refuses still gives the client the provider's error.
        foreach (var path in new[] { "/v1/chat/completions", "/v1/messages" })
        {
            (status, body) = await SendAsync("deepseek", Interlocked.Increment(ref _nextChatId), path,
                new { model = "error-400", stream = true, messages = new[] { User("x") } }, apiKey: "k", bearer: "k");
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains("stand-in error 400 for model error-400", body);
        }

        // This is built by hand because ProxyApiAsync asserts a success status.
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/proxy/logs/unknown");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", fixture.Token);
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Client.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task ModelListIsFetchedWithTheClientsKey()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/claude/1/v1/models");
        request.Headers.Add("x-api-key", "k");
        var response = await fixture.Proxy.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("deepseek-reasoner", await response.Content.ReadAsStringAsync());
        // Without x-api-key the same list gives 401, so the key comes from the client and not from
        // the environment.
        Assert.Equal(HttpStatusCode.Unauthorized, (await fixture.Proxy.GetAsync("/claude/1/v1/models")).StatusCode);
    }
}
