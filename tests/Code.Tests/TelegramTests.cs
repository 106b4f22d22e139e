using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Code.Tests;

public class TelegramTests
{
    /// <summary>
    /// The masked form keeps only the last five characters: "****bcdef".
    /// </summary>
    private const string Token = "123456:ABCDEFabcdef";

    [Fact]
    public async Task ConfigIsSavedToTelegramYmlAndReadBackWithTheTokenMasked()
    {
        using var host = new ProgramHost();
        var status = await host.GetJsonAsync("/api/telegram/status");
        Assert.False(status.GetProperty("enabled").GetBoolean());
        Assert.False(status.GetProperty("connected").GetBoolean());
        // With the bot off, error is present as JSON null rather than missing.
        Assert.Equal(JsonValueKind.Null, status.GetProperty("error").ValueKind);
        Assert.False((await host.GetJsonAsync("/api/telegram/config")).GetProperty("enabled").GetBoolean());

        // With enabled false, no bot starts while the config is saved.
        var (code, _) = await host.PostJsonAsync("/api/telegram/config", new
        {
            enabled = false, botToken = Token, webUrl = "http://127.0.0.1:5173", allowedUserIds = new[] { "42" }, showToolCalls = true, showThinking = true
        });
        Assert.Equal(HttpStatusCode.OK, code);
        // The file keeps the token as given, not masked.
        Assert.Contains("botToken: " + Token, File.ReadAllText(Path.Combine(host.ProjectPath, ".cyririo", "telegram.yml")));

        var masked = await host.GetJsonAsync("/api/telegram/config");
        Assert.Equal("****bcdef", masked.GetProperty("botToken").GetString());
        Assert.True(masked.GetProperty("showThinking").GetBoolean());

        // the masked token sent back by the settings form keeps the saved one
        await host.PostJsonAsync("/api/telegram/config", new { enabled = false, botToken = "****bcdef", allowedUserIds = new[] { "42", "43" } });
        // raw-config gives the stored values unmasked, which shows that the masked token did not
        // overwrite the real one.
        var raw = await host.GetJsonAsync("/api/telegram/raw-config");
        Assert.Equal(Token, raw.GetProperty("botToken").GetString());
        Assert.Equal(2, raw.GetProperty("allowedUserIds").GetArrayLength());
    }

    [Fact]
    public async Task EnabledBotStartsFailsToReachTelegramAndReportsNotConnected()
    {
        var project = ProgramHost.NewProjectFolder();
        Directory.CreateDirectory(Path.Combine(project, ".cyririo"));
        // The token is written as $NAME, and that variable is set only in the program's
        // environment, so it can only come from there.
        File.WriteAllText(Path.Combine(project, ".cyririo", "telegram.yml"),
            "telegram:\n  enabled: true\n  botToken: $MELREVEX_TEST_TELEGRAM_TOKEN\n  allowedUserIds:\n  - '42'\n");
        using var host = new ProgramHost(new() { ["MELREVEX_TEST_TELEGRAM_TOKEN"] = Token }, project);

        // Waits up to 150 × 200 ms = 30 s. Either failure wording ends the wait, but only "Failed
        // to start Telegram bot" is asserted.
        for (var i = 0; i < 150 && !host.Output.Contains("Telegram bot failed to start") && !host.Output.Contains("Failed to start Telegram bot"); i++)
            await Task.Delay(200);
        Assert.Contains("Failed to start Telegram bot", host.Output);

        var status = await host.GetJsonAsync("/api/telegram/status");
        Assert.True(status.GetProperty("enabled").GetBoolean());
        Assert.False(status.GetProperty("connected").GetBoolean());
        Assert.Equal("Not connected", status.GetProperty("error").GetString());

        // the token is read from the variable it names; the settings form sees the name
        Assert.Equal("****bcdef", (await host.GetJsonAsync("/api/telegram/config")).GetProperty("botToken").GetString());
        Assert.Equal("$MELREVEX_TEST_TELEGRAM_TOKEN", (await host.GetJsonAsync("/api/telegram/raw-config")).GetProperty("botToken").GetString());
    }
}

/// <summary>
/// The Bot API stand-in (stubs/telegram-api) and one program whose bot reaches it through CYRIRIO_CODE_TELEGRAM_HTTP_PROXY,
/// trusting its CA through SSL_CERT_FILE. Users 42 to 45 are allowed, tool calls and thinking are shown; chats run in the selected environment "local".
/// </summary>
public sealed class TelegramBotFixture : IDisposable
{
    private readonly Process _api;
    private readonly HttpClient _control;

    public ProgramHost Host { get; }

    public TelegramBotFixture()
    {
        // python3 must be on the path.
        _api = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(ProgramHost.RepositoryRoot, "stubs", "telegram-api", "telegram_api.py") },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        _api.ErrorDataReceived += (_, _) => { };
        _api.BeginErrorReadLine();
        var url = _api.StandardOutput.ReadLine()!.Replace("listening on ", "");
        var ca = _api.StandardOutput.ReadLine()!.Replace("ca ", "");
        _control = new HttpClient { BaseAddress = new Uri(url) };

        var project = ProgramHost.NewProjectFolder();
        Directory.CreateDirectory(Path.Combine(project, ".cyririo"));
        File.WriteAllText(Path.Combine(project, ".cyririo", "environments.yml"),
            "environments:\n  local:\n    variables:\n      - CYRIRIO_CODE_PROXY_TYPE=direct\n");
        // Each test uses its own user (42 to 45) so that tests sharing this fixture don't mix
        // their chats. 77 is not listed, so it is refused.
        File.WriteAllText(Path.Combine(project, ".cyririo", "telegram.yml"),
            "telegram:\n  enabled: true\n  botToken: 123456:ABCDEFabcdef\n  showToolCalls: true\n  showThinking: true\n"
            + "  allowedUserIds:\n  - '42'\n  - '43'\n  - '44'\n  - '45'\n");
        try
        {
            // Claude's answer comes a second after a tool's result, as a model call takes its time
            Host = new ProgramHost(new() { ["CYRIRIO_CODE_TELEGRAM_HTTP_PROXY"] = url, ["SSL_CERT_FILE"] = ca, ["CLAUDE_STANDIN_DELAY_MS"] = "1000" }, project);
            // A constructor cannot await, so this blocks until the setting is stored.
            Host.SetSettingAsync("selectedEnvironment", "local").GetAwaiter().GetResult();
        }
        catch
        {
            Dispose(); // xunit does not dispose a fixture whose constructor threw: the stand-in and the program would stay
            throw;
        }
    }

    /// <summary>Queues a user's update on the stand-in: a text, or a press of a message's button.</summary>
    public async Task QueueAsync(object update)
    {
        var response = await _control.PostAsJsonAsync("/updates", update);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>The bot's calls of a method that the stand-in recorded, with their params and result.</summary>
    public async Task<JsonElement[]> CallsAsync(string method) =>
        JsonDocument.Parse(await _control.GetStringAsync("/calls")).RootElement.EnumerateArray()
            .Where(c => c.GetProperty("method").GetString() == method).ToArray();

    public async Task WaitAsync(Func<Task<bool>> condition, string what)
    {
        // Checks every 250 ms for up to 40 s. On timeout it shows at most the last 4000 characters
        // of the program's output, or all of it if shorter.
        for (var deadline = DateTime.UtcNow.AddSeconds(40); !await condition(); await Task.Delay(250))
            Assert.True(DateTime.UtcNow < deadline, what + ": " + Host.Output[^Math.Min(4000, Host.Output.Length)..]);
    }

    /// <summary>Waits for the bot's first sendMessage to the chat that matches, and gives it.</summary>
    public async Task<JsonElement> SentAsync(long chat, Func<JsonElement, bool> match)
    {
        // The condition overwrites sent on each try, so after the wait it holds the matches from
        // the last, successful check.
        JsonElement[] sent = [];
        await WaitAsync(async () => (sent = (await CallsAsync("sendMessage"))
            .Where(c => c.GetProperty("params").GetProperty("chat_id").GetInt64() == chat && match(c)).ToArray()).Length > 0, "no such message");
        return sent[0];
    }

    /// <summary>Waits until the bot polls for updates (the ones queued before it are dropped at its start).</summary>
    public Task PollingAsync() => WaitAsync(async () =>
        (await CallsAsync("getUpdates")).Any(c => c.GetProperty("params").GetProperty("timeout").GetInt32() > 0), "the bot does not poll");

    /// <summary>Sends /new as the user and gives the chat id that the bot's link names.</summary>
    public async Task<int> NewChatAsync(long user)
    {
        await QueueAsync(new { from = user, text = "/new" });
        var link = Text(await SentAsync(user, c => Text(c).StartsWith("🔗 ")));
        // The chat id is the text after the last '/' of the link, so a link ending in "/7" gives
        // 7.
        return int.Parse(link[(link.LastIndexOf('/') + 1)..]);
    }

    public static string Text(JsonElement call) => call.GetProperty("params").GetProperty("text").GetString()!;

    public void Dispose()
    {
        // Host may still be null when this runs from the constructor's catch, before Host was set.
        Host?.Dispose();
        _control.Dispose();
        _api.Kill();
        _api.Dispose();
    }
}

public class TelegramBotTests(TelegramBotFixture fixture) : IClassFixture<TelegramBotFixture>
{
    /// <summary>
    /// parse_mode must be exactly "Html".
    /// </summary>
    private static bool IsHtml(JsonElement call) =>
        call.GetProperty("params").TryGetProperty("parse_mode", out var mode) && mode.GetString() == "Html";

    [Fact]
    public async Task BotConnectsRefusesOtherUsersAndAnswersAPromptAsOneHtmlMessage()
    {
        await fixture.PollingAsync();
        var status = await fixture.Host.GetJsonAsync("/api/telegram/status");
        Assert.True(status.GetProperty("connected").GetBoolean());
        Assert.Equal("stand_in_123456_bot", status.GetProperty("botUsername").GetString());

        // updates are handled in order: once 42's chat is made, 77's /new was refused without an answer
        await fixture.QueueAsync(new { from = 77, text = "/new" });
        var chatId = await fixture.NewChatAsync(42);
        Assert.DoesNotContain(await fixture.CallsAsync("sendMessage"), c => c.GetProperty("params").GetProperty("chat_id").GetInt64() == 77);
        await fixture.WaitAsync(() => Task.FromResult(fixture.Host.Output.Contains("Telegram message rejected from unauthorized user 77")), "77 not refused");

        // The markdown inside the code block must stay literal, while < and & are escaped
        // everywhere, including in the link's URL.
        await fixture.QueueAsync(new { from = 42, text = "**bold** ~~gone~~ `x < y` [link](https://e.org/?a=1&b=2)\n```cs\nif (a < b && **c**)\n```\n> one\n> **two**" });
        var answer = await fixture.SentAsync(42, IsHtml);
        Assert.Equal("You said: <b>bold</b> <s>gone</s> <code>x &lt; y</code> <a href=\"https://e.org/?a=1&amp;b=2\">link</a>\n"
            + "<pre><code class=\"language-cs\">if (a &lt; b &amp;&amp; **c**)</code></pre>\n<blockquote>one\n<b>two</b></blockquote>", TelegramBotFixture.Text(answer));
        // Waiting for the queue to finish makes sure every message of the answer has been sent
        // before it is counted.
        await fixture.WaitAsync(async () => !(await fixture.Host.GetJsonAsync($"/api/MessageQueue/status/{chatId}")).GetProperty("isProcessing").GetBoolean(), "chat busy");
        // The whole answer must come as exactly one HTML message, not split.
        Assert.Single(await fixture.CallsAsync("sendMessage"), c => c.GetProperty("params").GetProperty("chat_id").GetInt64() == 42 && IsHtml(c));
        Assert.Contains(await fixture.CallsAsync("sendChatAction"), c => c.GetProperty("params").GetProperty("chat_id").GetInt64() == 42);
    }

    [Fact]
    public async Task QuestionButtonsAnswerClaudesQuestion()
    {
        await fixture.PollingAsync();
        await fixture.NewChatAsync(43);
        await fixture.QueueAsync(new { from = 43, text = "ask: Deploy now?" });
        // The question is the message that carries a reply keyboard; its message_id is what the
        // presses below refer to.
        var question = await fixture.SentAsync(43, c => c.GetProperty("params").TryGetProperty("reply_markup", out _));
        Assert.Equal("<b>Question</b>\nDeploy now?", TelegramBotFixture.Text(question));
        var messageId = question.GetProperty("result").GetProperty("message_id").GetInt32();

        // The first press picks the answer and the second sends it. Both name the question's
        // message.
        await fixture.QueueAsync(new { from = 43, message_id = messageId, button = "Yes" });
        await fixture.QueueAsync(new { from = 43, message_id = messageId, button = "▶ Continue" });
        await fixture.SentAsync(43, c => TelegramBotFixture.Text(c) == "✅ Deploy now?\nYes");
        await fixture.SentAsync(43, c => IsHtml(c) && TelegramBotFixture.Text(c) == "You said: Deploy now?\nYes");
        var keyboards = (await fixture.CallsAsync("editMessageReplyMarkup")).Select(c => c.GetProperty("params").GetProperty("reply_markup").GetProperty("inline_keyboard")).ToArray();
        // The first keyboard edit marks the picked button with ✓, and the last one removes the
        // keyboard entirely.
        Assert.Equal("✓ Yes", keyboards[0][0][0].GetProperty("text").GetString());
        Assert.Equal(0, keyboards[^1].GetArrayLength());
    }

    [Fact]
    public async Task ResumedChatMadeThroughTheApiAnswersInTelegram()
    {
        await fixture.PollingAsync();
        // The chat is created through the API, not through Telegram, and then resumed by its id.
        var (_, created) = await fixture.Host.PostJsonAsync("/api/chats/create", new { });
        await fixture.QueueAsync(new { from = 45, text = "/resume " + created.GetProperty("chatId").GetInt32() });
        await fixture.SentAsync(45, c => TelegramBotFixture.Text(c).StartsWith("🔄 "));
        await fixture.QueueAsync(new { from = 45, text = "hello" });
        await fixture.SentAsync(45, c => IsHtml(c) && TelegramBotFixture.Text(c) == "You said: hello");
    }

    [Fact]
    public async Task ToolCallsAreOneMessageEditedAsTheyEndAndThinkingIsSentInItalics()
    {
        await fixture.PollingAsync();
        await fixture.NewChatAsync(44);
        // Each command sleeps 1 s, so the tool message is first sent with ⏳ and edited later to ✅
        // or ❌ depending on how the command exits.
        foreach (var (command, icon) in new[] { ("sleep 1; echo fine", "✅"), ("sleep 1; ls /no-such-folder", "❌") })
        {
            await fixture.QueueAsync(new { from = 44, text = "run: " + command });
            var batch = await fixture.SentAsync(44, c => TelegramBotFixture.Text(c) == "⏳ Bash " + command);
            var messageId = batch.GetProperty("result").GetProperty("message_id").GetInt32();
            // The result must be an edit of the same message, not a new one.
            await fixture.WaitAsync(async () => (await fixture.CallsAsync("editMessageText")).Any(c =>
                c.GetProperty("params").GetProperty("message_id").GetInt32() == messageId && TelegramBotFixture.Text(c) == icon + " Bash " + command), "no " + icon);
            await fixture.SentAsync(44, c => IsHtml(c) && TelegramBotFixture.Text(c).StartsWith("You said: run: " + command));
        }

        await fixture.QueueAsync(new { from = 44, text = "think: the plan" });
        var answer = await fixture.SentAsync(44, c => TelegramBotFixture.Text(c) == "You said: think: the plan");
        var thinking = await fixture.SentAsync(44, c => IsHtml(c) && TelegramBotFixture.Text(c) == "<i>Thinking about: the plan</i>");
        // The thinking message must be sent before the answer, so its message_id is lower.
        Assert.True(thinking.GetProperty("result").GetProperty("message_id").GetInt32() < answer.GetProperty("result").GetProperty("message_id").GetInt32());
    }
}
