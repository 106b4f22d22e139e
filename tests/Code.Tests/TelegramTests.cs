using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Code.Tests;

public class TelegramTests
{
    private const string Token = "123456:ABCDEFabcdef";

    [Fact]
    public async Task ConfigIsSavedToTelegramYmlAndReadBackWithTheTokenMasked()
    {
        using var host = new ProgramHost();
        var status = await host.GetJsonAsync("/api/telegram/status");
        Assert.False(status.GetProperty("enabled").GetBoolean());
        Assert.False(status.GetProperty("connected").GetBoolean());
        Assert.Equal(JsonValueKind.Null, status.GetProperty("error").ValueKind);
        Assert.False((await host.GetJsonAsync("/api/telegram/config")).GetProperty("enabled").GetBoolean());

        var (code, _) = await host.PostJsonAsync("/api/telegram/config", new
        {
            enabled = false, botToken = Token, webUrl = "http://127.0.0.1:5173", allowedUserIds = new[] { "42" }, showToolCalls = true, showThinking = true
        });
        Assert.Equal(HttpStatusCode.OK, code);
        Assert.Contains("botToken: " + Token, File.ReadAllText(Path.Combine(host.ProjectPath, ".cyririo", "telegram.yml")));

        var masked = await host.GetJsonAsync("/api/telegram/config");
        Assert.Equal("****bcdef", masked.GetProperty("botToken").GetString());
        Assert.True(masked.GetProperty("showThinking").GetBoolean());

        // the masked token sent back by the settings form keeps the saved one
        await host.PostJsonAsync("/api/telegram/config", new { enabled = false, botToken = "****bcdef", allowedUserIds = new[] { "42", "43" } });
        var raw = await host.GetJsonAsync("/api/telegram/raw-config");
        Assert.Equal(Token, raw.GetProperty("botToken").GetString());
        Assert.Equal(2, raw.GetProperty("allowedUserIds").GetArrayLength());
    }

    [Fact]
    public async Task EnabledBotStartsFailsToReachTelegramAndReportsNotConnected()
    {
        var project = ProgramHost.NewProjectFolder();
        Directory.CreateDirectory(Path.Combine(project, ".cyririo"));
        File.WriteAllText(Path.Combine(project, ".cyririo", "telegram.yml"),
            "telegram:\n  enabled: true\n  botToken: $MELREVEX_TEST_TELEGRAM_TOKEN\n  allowedUserIds:\n  - '42'\n");
        using var host = new ProgramHost(new() { ["MELREVEX_TEST_TELEGRAM_TOKEN"] = Token }, project);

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

        using var connection = new SqliteConnection($"Data Source={Path.Combine(project, ".cyririo", "telegram.db")};Pooling=false");
        connection.Open();
        using var command = new SqliteCommand("SELECT count(*) FROM sqlite_master WHERE name IN ('TelegramChatMappings', 'TelegramUserSessions')", connection);
        Assert.Equal(2L, command.ExecuteScalar());
    }

    [Fact]
    public void MarkdownIsConvertedToTelegramHtml()
    {
        string Convert(string markdown) => (string)BuiltProgram.Type("Code.Services.Telegram.TelegramMarkdownConverter")
            .GetMethod("ToTelegramHtml")!.Invoke(null, [markdown])!;

        Assert.Equal("<b>Title</b>", Convert("## Title"));
        Assert.Equal("<b>bold</b> <i>it</i> <s>gone</s> <code>x &lt; y</code> <a href=\"https://e.org/?a=1&amp;b=2\">link</a>",
            Convert("**bold** *it* ~~gone~~ `x < y` [link](https://e.org/?a=1&b=2)"));
        Assert.Equal("<pre><code class=\"language-cs\">if (a &lt; b &amp;&amp; **c**)</code></pre>\nafter",
            Convert("```cs\nif (a < b && **c**)\n```\nafter"));
        Assert.Equal("<blockquote>one\n<b>two</b></blockquote>\nplain", Convert("> one\n> **two**\nplain"));
    }

    [Fact]
    public async Task MappingDatabaseGivesTheLatestMappingAndOneSessionPerUser()
    {
        var path = Path.Combine(ProgramHost.NewProjectFolder(), "telegram.db");
        dynamic database = Activator.CreateInstance(BuiltProgram.Type("Code.Services.Telegram.TelegramDatabase"), path)!;
        await database.InitializeAsync();
        try
        {
            await database.SaveMappingAsync(Mapping(500, 1, DateTime.UtcNow.AddMinutes(-1)));
            await database.SaveMappingAsync(Mapping(500, 2, DateTime.UtcNow));
            Assert.Equal(2, (int)(await database.GetMappingByTelegramChatIdAsync(500L)).CyririoChatId);
            Assert.Equal(500L, (long)(await database.GetMappingByCyririoChatIdAsync(1)).TelegramChatId);
            Assert.Null(await database.GetMappingByTelegramChatIdAsync(501L));

            await database.SaveUserSessionAsync(Session(42, 1, "review"));
            await database.SaveUserSessionAsync(Session(42, 2, ""));
            var session = await database.GetUserSessionAsync(42L);
            Assert.Equal(2, (int)session.ActiveChatId);
            Assert.Equal("", (string)session.SelectedSkill);
            Assert.Null(await database.GetUserSessionByChatIdAsync(1));
            Assert.Equal(42L, (long)(await database.GetUserSessionByChatIdAsync(2)).TelegramUserId);
        }
        finally
        {
            database.Dispose();
        }
    }

    private static dynamic Mapping(long telegramChatId, int chatId, DateTime updatedAt)
    {
        dynamic mapping = Activator.CreateInstance(BuiltProgram.Type("Code.Services.Telegram.TelegramChatMapping"))!;
        mapping.TelegramChatId = telegramChatId;
        mapping.CyririoChatId = chatId;
        mapping.UpdatedAt = updatedAt;
        return mapping;
    }

    private static dynamic Session(long userId, int chatId, string skill)
    {
        dynamic session = Activator.CreateInstance(BuiltProgram.Type("Code.Services.Telegram.TelegramUserSession"))!;
        session.TelegramUserId = userId;
        session.ActiveChatId = chatId;
        session.SelectedSkill = skill;
        return session;
    }
}

/// <summary>
/// The bot's update handling, run in the test process on updates made here. Telegram's host is not reachable:
/// the bot's client gets an HttpClient whose handler records each Bot API call and answers "ok".
/// </summary>
public class TelegramUpdateTests : IDisposable
{
    private const long UserId = 42, TelegramChatId = 500;
    private readonly List<(string Method, JsonNode Body)> _calls = new();
    private readonly object _service;
    private readonly object _bot;
    private readonly dynamic _database;

    public TelegramUpdateTests()
    {
        BuiltProgram.Type("Code.Services.BrandService").GetMethod("Initialize", [typeof(string[])])!.Invoke(null, [Array.Empty<string>()]);
        var project = ProgramHost.NewProjectFolder();
        Directory.CreateDirectory(Path.Combine(project, ".cyririo"));
        Environment.SetEnvironmentVariable("CYRIRIO_CODE_PROJECT_PATH", project);
        var projectSettings = Activator.CreateInstance(BuiltProgram.Type("Code.Services.ProjectSettingsService"), Logger("Code.Services.ProjectSettingsService"));
        var scopes = new ServiceCollection().BuildServiceProvider().GetRequiredService<IServiceScopeFactory>();
        _service = Activator.CreateInstance(BuiltProgram.Type("Code.Services.Telegram.TelegramService"), projectSettings, scopes, null, Logger("Code.Services.Telegram.TelegramService"))!;

        _database = Activator.CreateInstance(BuiltProgram.Type("Code.Services.Telegram.TelegramDatabase"), Path.Combine(project, "telegram.db"))!;
        _database.InitializeAsync().Wait();
        Field("_database").SetValue(_service, _database);
        _bot = Activator.CreateInstance(BuiltProgram.Type("Telegram.Bot.TelegramBotClient", "Telegram.Bot"), "123456:ABCDEFabcdef", new HttpClient(new RecordingHandler(_calls)), CancellationToken.None)!;
        Field("_botClient").SetValue(_service, _bot);
    }

    public void Dispose() => _database.Dispose();

    private static object Logger(string type) =>
        typeof(NullLogger<>).MakeGenericType(BuiltProgram.Type(type)).GetField("Instance")!.GetValue(null)!;

    private static FieldInfo Field(string name) =>
        BuiltProgram.Type("Code.Services.Telegram.TelegramService").GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!;

    private Task Configure(params string[] allowedUserIds)
    {
        dynamic config = Activator.CreateInstance(BuiltProgram.Type("Code.Services.Telegram.TelegramBotConfig"))!;
        config.Enabled = true;
        config.AllowedUserIds = new List<string>(allowedUserIds);
        return (Task)_service.GetType().GetMethod("SaveConfigAsync")!.Invoke(_service, [config])!;
    }

    private async Task Receive(string json)
    {
        var update = BuiltProgram.Type("Telegram.Bot.JsonBotAPI", "Telegram.Bot").GetProperty("Options")!.GetValue(null);
        var parsed = JsonSerializer.Deserialize(json, BuiltProgram.Type("Telegram.Bot.Types.Update", "Telegram.Bot"), (JsonSerializerOptions)update!);
        _calls.Clear();
        await (Task)_service.GetType().GetMethod("HandleUpdateAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(_service, [_bot, parsed, CancellationToken.None])!;
    }

    private Task Text(string text, long from = UserId) => Receive(
        $$$"""{"update_id":1,"message":{"message_id":1,"date":0,"chat":{"id":{{{TelegramChatId}}},"type":"private"},"from":{"id":{{{from}}},"is_bot":false,"first_name":"U"},"text":"{{{text}}}"}}""");

    private Task Button(string data) => Receive(
        $$$"""{"update_id":2,"callback_query":{"id":"cb","chat_instance":"c","data":"{{{data}}}","from":{"id":{{{UserId}}},"is_bot":false,"first_name":"U"},"message":{"message_id":7,"date":0,"chat":{"id":{{{TelegramChatId}}},"type":"private"}} }}""");

    private string Sent() => string.Join("\n", _calls.Where(c => c.Method == "sendMessage").Select(c => (string)c.Body["text"]!));

    [Fact]
    public async Task OnlyAllowedUsersAreServedAndOthersAreToldTheirIdWhenNoneIsSet()
    {
        await Configure();
        await Text("hello", from: 77);
        Assert.Contains("Your Telegram user ID: `77`", Sent());
        Assert.Equal("Markdown", (string)_calls.Single().Body["parse_mode"]!);

        await Configure("42");
        await Text("/help", from: 77);
        Assert.Empty(_calls);
        await Text("/help");
        Assert.StartsWith("🤖 MelreVex Telegram Bot", Sent());
    }

    [Fact]
    public async Task CommandsAndPromptsWithoutAnActiveChatAnswerAsTheBotDoes()
    {
        await Configure("42");
        await Text("/nope");
        Assert.Equal("Unknown command. Type / to see available commands.", Sent());
        await Text("/stop");
        Assert.Equal("No active chat. Use /new to start one.", Sent());
        await Text("fix the build");
        Assert.Equal("No active chat. Use /new to start one.", Sent());
    }

    [Fact]
    public async Task QuestionButtonsToggleOptionsAndContinueWaitsForEverySingleChoice()
    {
        await Configure("42");
        dynamic mapping = Activator.CreateInstance(BuiltProgram.Type("Code.Services.Telegram.TelegramChatMapping"))!;
        mapping.TelegramChatId = TelegramChatId;
        mapping.CyririoChatId = 3;
        await _database.SaveMappingAsync(mapping);

        dynamic message = Activator.CreateInstance(BuiltProgram.Type("Code.Data.ChatMessage"))!;
        message.Id = 11;
        message.MessageType = "toolUse";
        message.ContentJson = """
            {"name":"AskUserQuestion","toolUseId":"t1","input":{"questions":[
              {"question":"Which db?","header":"DB","multiSelect":false,"options":[{"label":"SQLite"},{"label":"Postgres"}]},
              {"question":"Extras?","header":"Extras","multiSelect":true,"options":[{"label":"Cache"},{"label":"Logs"},{"label":"Metrics"}]}]}}
            """;
        _calls.Clear();
        await (Task)_service.GetType().GetMethod("HandleAskUserQuestionAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(_service, [TelegramChatId, 3, message])!;
        var question = _calls.Single(c => c.Method == "sendMessage").Body;
        Assert.Equal("<b>DB</b>\nWhich db?\n\n<b>Extras</b>\nExtras?\n<i>(select multiple)</i>", ((string)question["text"]!).ReplaceLineEndings("\n"));
        Assert.Equal(["SQLite|q:0:0", "Postgres|q:0:1", "──────────|sep:1", "Cache|q:1:0", "Logs|q:1:1", "Metrics|q:1:2", "▶ Continue|c:11"], Buttons(question));

        await Button("q:1:0");
        await Button("q:1:2");
        await Button("c:11");
        var refused = _calls.Single(c => c.Method == "answerCallbackQuery").Body;
        Assert.Equal("Please answer all required questions first", (string)refused["text"]!);
        Assert.True((bool)refused["show_alert"]!);

        await Button("q:0:0");
        await Button("q:0:1");
        Assert.Equal(["SQLite|q:0:0", "✓ Postgres|q:0:1", "──────────|sep:1", "✓ Cache|q:1:0", "Logs|q:1:1", "✓ Metrics|q:1:2", "▶ Continue|c:11"],
            Buttons(_calls.Single(c => c.Method == "editMessageReplyMarkup").Body));
    }

    private static List<string> Buttons(JsonNode body) => body["reply_markup"]!["inline_keyboard"]!.AsArray()
        .SelectMany(row => row!.AsArray()).Select(b => $"{b!["text"]}|{b["callback_data"]}").ToList();

    private sealed class RecordingHandler(List<(string, JsonNode)> calls) : HttpMessageHandler
    {
        private int _messageId = 100;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var method = request.RequestUri!.Segments.Last();
            var body = request.Content == null ? "{}" : await request.Content.ReadAsStringAsync(cancellationToken);
            lock (calls) calls.Add((method, JsonNode.Parse(body)!));
            var result = method is "sendMessage" or "editMessageReplyMarkup"
                ? $$$"""{"message_id":{{{Interlocked.Increment(ref _messageId)}}},"date":0,"chat":{"id":{{{TelegramChatId}}},"type":"private"}}"""
                : "true";
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent($$$"""{"ok":true,"result":{{{result}}}}""", Encoding.UTF8, "application/json") };
        }
    }
}

/// <summary>
/// The built program's assembly, loaded into the test process for classes that no HTTP route reaches
/// without the Telegram host.
/// </summary>
internal static class BuiltProgram
{
    private static readonly Lazy<Assembly> Assembly = new(Load);

    /// <summary>A type of the program, or of one of its packages when the assembly is named.</summary>
    public static Type Type(string name, string? assembly = null) =>
        assembly == null ? Assembly.Value.GetType(name, true)! : Assembly.Value.GetType(name) ?? System.Type.GetType($"{name}, {assembly}", true)!;

    private static Assembly Load()
    {
        var directory = Path.GetDirectoryName(ProgramHost.StartInfo().ArgumentList[0])!;
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            var name = new AssemblyName(e.Name).Name + ".dll";
            var path = Path.Combine(directory, name);
            if (!File.Exists(path))
                path = Path.Combine(AspNetCoreDirectory, name);
            return File.Exists(path) ? System.Reflection.Assembly.LoadFrom(path) : null;
        };
        return System.Reflection.Assembly.LoadFrom(Path.Combine(directory, "MelreVex.dll"));
    }

    /// <summary>The ASP.NET Core shared framework beside the running .NET one (the program's web types).</summary>
    private static string AspNetCoreDirectory
    {
        get
        {
            var runtime = new DirectoryInfo(RuntimeEnvironment.GetRuntimeDirectory());
            return Path.Combine(runtime.Parent!.Parent!.FullName, "Microsoft.AspNetCore.App", runtime.Name);
        }
    }
}
