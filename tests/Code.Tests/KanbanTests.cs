using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace Code.Tests;

/// <summary>
/// One program for the kanban tests, with an environment "local" selected in the settings,
/// so that queued cards reach the Claude stand-in.
/// </summary>
public sealed class KanbanHostFixture : IDisposable
{
    public ProgramHost Host { get; }

    public KanbanHostFixture()
    {
        var project = ProgramHost.NewProjectFolder();
        Directory.CreateDirectory(Path.Combine(project, ".cyririo"));
        File.WriteAllText(Path.Combine(project, ".cyririo", "environments.yml"),
            "environments:\n  local:\n    variables:\n      - CYRIRIO_CODE_PROXY_TYPE=direct\n");
        Host = new ProgramHost(projectPath: project);
        Host.SetSettingAsync("selectedEnvironment", "local").GetAwaiter().GetResult();
    }

    public void Dispose() => Host.Dispose();
}

public class KanbanTests : IClassFixture<KanbanHostFixture>
{
    private readonly ProgramHost _host;

    public KanbanTests(KanbanHostFixture fixture) => _host = fixture.Host;

    private async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(HttpMethod method, string url, object? body = null)
    {
        var response = await _host.Client.SendAsync(new HttpRequestMessage(method, "/api/Kanban/" + url) { Content = body == null ? null : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        // The body is parsed only when it starts like JSON. An empty or plain-text error body
        // gives a default element instead of a parse exception.
        return (response.StatusCode, text.StartsWith('{') || text.StartsWith('[') ? JsonDocument.Parse(text).RootElement : default);
    }

    private async Task<JsonElement> OkAsync(HttpMethod method, string url, object? body = null)
    {
        var (status, json) = await SendAsync(method, url, body);
        // Any 2xx counts, since creates, updates and deletes answer with different success codes.
        Assert.True((int)status is >= 200 and < 300, $"{method} {url}: {status}");
        return json;
    }

    private async Task<int> CreateBoardAsync(string name) => (await OkAsync(HttpMethod.Post, "boards", new { name })).GetProperty("id").GetInt32();

    /// <summary>Creates the columns in order and answers their ids.</summary>
    private async Task<int[]> CreateColumnsAsync(int boardId, params string[] names)
    {
        // Each column POST answers the whole board, so the last answer lists every column in board
        // order. With no names the element stays default and GetProperty throws.
        JsonElement board = default;
        foreach (var name in names)
            board = await OkAsync(HttpMethod.Post, $"boards/{boardId}/columns", new { name });
        return board.GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("id").GetInt32()).ToArray();
    }

    private async Task<int> CreateCardAsync(int columnId, string description, string? tags = null)
    {
        var board = await OkAsync(HttpMethod.Post, $"columns/{columnId}/cards", new { description, tags });
        // Single assumes the description is unique in the column; two cards with the same text
        // would throw here.
        return Cards(board, columnId).Single(c => c.GetProperty("description").GetString() == description).GetProperty("id").GetInt32();
    }

    private static IEnumerable<JsonElement> Cards(JsonElement board, int columnId) =>
        board.GetProperty("columns").EnumerateArray().Single(c => c.GetProperty("id").GetInt32() == columnId).GetProperty("cards").EnumerateArray();

    private static string[] Names(JsonElement items, string property = "name") =>
        items.EnumerateArray().Select(i => i.GetProperty(property).GetString()!).ToArray();

    private Task<JsonElement> BoardAsync(int id) => OkAsync(HttpMethod.Get, $"boards/{id}");

    [Fact]
    public async Task BoardsAreCreatedUpdatedReorderedAndDeleted()
    {
        // The fixture's program is shared by every test in the class, so the board list holds
        // other tests' boards too. The random prefix picks out this test's boards.
        var prefix = Guid.NewGuid().ToString("N")[..6];
        var first = await CreateBoardAsync(prefix + "one");
        var second = await CreateBoardAsync(prefix + "two");
        await OkAsync(HttpMethod.Put, $"boards/{first}", new { name = prefix + "first", description = "renamed" });
        Assert.Equal("renamed", (await BoardAsync(first)).GetProperty("description").GetString());

        // Positions only set the order: 1000 before 2000 puts the second board first.
        await OkAsync(HttpMethod.Put, "boards/reorder", new[] { new { id = first, position = 2000 }, new { id = second, position = 1000 } });
        var ours = Names(await OkAsync(HttpMethod.Get, "boards")).Where(n => n.StartsWith(prefix));
        Assert.Equal([prefix + "two", prefix + "first"], ours);

        await OkAsync(HttpMethod.Delete, $"boards/{first}");
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Get, $"boards/{first}")).Status);
    }

    [Fact]
    public async Task ColumnsAreCreatedUpdatedReorderedAndDeleted()
    {
        var board = await CreateBoardAsync("columns");
        var ids = await CreateColumnsAsync(board, "Todo", "Doing", "Done");
        await OkAsync(HttpMethod.Put, $"columns/{ids[1]}", new { name = "In progress" });
        await OkAsync(HttpMethod.Put, $"boards/{board}/columns/reorder", new[] { new { id = ids[2], position = 1 }, new { id = ids[0], position = 2 }, new { id = ids[1], position = 3 } });
        Assert.Equal(["Done", "Todo", "In progress"], Names((await BoardAsync(board)).GetProperty("columns")));

        await OkAsync(HttpMethod.Delete, $"columns/{ids[0]}");
        Assert.Equal(["Done", "In progress"], Names((await BoardAsync(board)).GetProperty("columns")));
    }

    [Fact]
    public async Task CardsAreCreatedUpdatedMovedReorderedAndDeleted()
    {
        var board = await CreateBoardAsync("cards");
        var columns = await CreateColumnsAsync(board, "Todo", "Done");
        int todo = columns[0], done = columns[1];
        var a = await CreateCardAsync(todo, "a");
        var b = await CreateCardAsync(todo, "b");
        var x = await CreateCardAsync(todo, "x");
        await OkAsync(HttpMethod.Put, $"cards/{b}", new { description = "b2", color = "#ff0000", tags = "bug" });
        await OkAsync(HttpMethod.Put, $"cards/{x}/move", new { columnId = done, position = 1 });
        await OkAsync(HttpMethod.Put, $"columns/{todo}/cards/reorder", new[] { new { id = b, position = 1 }, new { id = a, position = 2 } });

        var json = await BoardAsync(board);
        Assert.Equal(["b2", "a"], Cards(json, todo).Select(card => card.GetProperty("description").GetString()));
        Assert.Equal("#ff0000", Cards(json, todo).First().GetProperty("color").GetString());
        Assert.Equal(["x"], Cards(json, done).Select(card => card.GetProperty("description").GetString()));

        await OkAsync(HttpMethod.Delete, $"cards/{x}");
        await OkAsync(HttpMethod.Delete, $"columns/{todo}/cards");
        json = await BoardAsync(board);
        Assert.Empty(Cards(json, todo));
        Assert.Empty(Cards(json, done));
    }

    [Fact]
    public async Task TagsAreSavedAddedDeletedResetAndColorACard()
    {
        // The defaults are read first, so the reset at the end can be compared with them.
        var defaults = Names(await OkAsync(HttpMethod.Get, "tags"));
        Assert.Contains("bug", defaults);

        // Saving sends a complete list, and the DELETE answers the list that remains. After
        // removing urgent, ui and api are left in order.
        await OkAsync(HttpMethod.Post, "tags", new { tags = new[] { new { name = "urgent", color = "#111111" }, new { name = "ui", color = "#222222" } } });
        await OkAsync(HttpMethod.Post, "tags/add", new { name = "api", color = "#333333" });
        Assert.Equal(["ui", "api"], Names(await OkAsync(HttpMethod.Delete, "tags/urgent")));

        var column = (await CreateColumnsAsync(await CreateBoardAsync("tags"), "Todo"))[0];
        var card = await CreateCardAsync(column, "tagged", "api, other");
        var tags = await OkAsync(HttpMethod.Get, $"cards/{card}/tags");
        Assert.Equal(["api", "other"], Names(tags));
        // "other" is not a saved tag, so it gets the grey the code uses for unknown tags; "api"
        // keeps its saved color.
        Assert.Equal(["#333333", "#6b7280"], Names(tags, "color"));

        Assert.Equal(defaults, Names(await OkAsync(HttpMethod.Post, "tags/reset")));
    }

    [Fact]
    public async Task MistakesAreAnsweredByTheCodesOwnErrors()
    {
        var board = await CreateBoardAsync("mistakes");
        var column = (await CreateColumnsAsync(board, "Todo"))[0];
        // One unknown id fails the whole reorder with 400, not only that entry.
        var (status, _) = await SendAsync(HttpMethod.Put, $"boards/{board}/columns/reorder", new[] { new { id = column, position = 1 }, new { id = 999999, position = 2 } });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Post, "columns/999999/cards", new { description = "lost" })).Status);
        var card = await CreateCardAsync(column, "stays");
        // A move to a column that does not exist answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Put, $"cards/{card}/move", new { columnId = 999999, position = 1 })).Status);
    }

    [Fact]
    public async Task QueueCardsRunAsChatsOneAtATime()
    {
        var board = await CreateBoardAsync("queue");
        var queue = (await CreateColumnsAsync(board, "Queue"))[0];
        await CreateCardAsync(queue, "first prompt");
        await CreateCardAsync(queue, "second prompt");

        // The first card becomes a chat that runs through the Claude stand-in; the second waits while its instance is kept.
        await OkAsync(HttpMethod.Post, "process-queue");
        // Only one card may be in Sent at this point; the second must still wait in the queue.
        var first = (await WaitForAsync(board, "Sent", 1))[0].GetProperty("chatId").GetInt32();
        await WaitForReplyAsync(first, "first prompt");
        Assert.Equal(["second prompt"], Cards(await BoardAsync(board), queue).Select(c => c.GetProperty("description").GetString()));

        // Stopping the chat leaves Claude Code idle, and the next card is sent.
        await StopAsync(first);
        // The filter keeps a late check of the first card from matching instead of the second.
        var second = (await WaitForAsync(board, "Sent", 1, c => c.GetProperty("description").GetString() == "second prompt"))[0].GetProperty("chatId").GetInt32();
        await WaitForReplyAsync(second, "second prompt");
        await StopAsync(second);

        // The hub call sends a card queued later.
        await CreateCardAsync(queue, "third prompt");
        await using var hub = new HubConnectionBuilder().WithUrl(_host.BaseUrl + "/svelteChatHub").Build();
        await hub.StartAsync();
        await hub.InvokeAsync("TriggerKanbanQueueProcessing");
        var third = (await WaitForAsync(board, "Sent", 1, c => c.GetProperty("description").GetString() == "third prompt", seconds: 5))[0].GetProperty("chatId").GetInt32();

        // The monitor (every 30 s) moves the cards whose chats have no instance any more to Finished.
        var finished = await WaitForAsync(board, "Finished", 2, seconds: 40);
        // The expected order is first, then second: the order in which their chats were stopped.
        Assert.Equal([first, second], finished.Select(c => c.GetProperty("chatId").GetInt32()));

        // A card that keeps its chat, moved back to the head of the queue, does not hold up a card queued after it.
        await WaitForReplyAsync(third, "third prompt");
        await StopAsync(third);
        // Position 0 puts the finished card ahead of every queued card.
        await OkAsync(HttpMethod.Put, $"cards/{finished[0].GetProperty("id").GetInt32()}/move", new { columnId = queue, position = 0 });
        await CreateCardAsync(queue, "fourth prompt");
        await hub.InvokeAsync("TriggerKanbanQueueProcessing");
        await WaitForAsync(board, "Sent", 1, c => c.GetProperty("description").GetString() == "fourth prompt", seconds: 5);
    }

    private Task WaitForReplyAsync(int chatId, string prompt) =>
        WaitUntilAsync(async () => (await _host.Client.GetStringAsync($"/api/chat/{chatId}")).Contains("You said: " + prompt));

    private async Task StopAsync(int chatId) =>
        Assert.True((await _host.Client.PostAsync($"/api/SvelteChat/stop/{chatId}", null)).IsSuccessStatusCode);

    /// <summary>
    /// Answers the matching cards from the last poll. A column that does not exist yet counts as
    /// empty, because FirstOrDefault on JsonElement gives an Undefined element.
    /// </summary>
    private async Task<List<JsonElement>> WaitForAsync(int board, string columnName, int count, Func<JsonElement, bool>? filter = null, int seconds = 20)
    {
        List<JsonElement> cards = [];
        await WaitUntilAsync(async () =>
        {
            var column = (await BoardAsync(board)).GetProperty("columns").EnumerateArray().FirstOrDefault(c => c.GetProperty("name").GetString() == columnName);
            // The filter runs before counting, so other cards in the column do not satisfy the
            // count.
            cards = column.ValueKind == JsonValueKind.Undefined ? [] : column.GetProperty("cards").EnumerateArray().Where(filter ?? (_ => true)).ToList();
            return cards.Count == count;
        }, seconds);
        return cards;
    }

    /// <summary>
    /// The condition is always tried once before the deadline is checked, so even a zero timeout
    /// polls once. A timeout fails through the assertion, not an exception.
    /// </summary>
    private static async Task WaitUntilAsync(Func<Task<bool>> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(200);
        }
    }
}
