/*
 * Connects a Telegram bot to the application's chats. It loads bot settings from a YAML file,
 * starts long polling, and checks each sender against an allowed-ID list. Text then becomes a
 * command or a prompt queued for the user's active chat, and button presses update skills or
 * answers to questions. In the other direction it subscribes to the event broadcast service and
 * relays chat output, tool-call progress, errors, permission requests and interactive questions to
 * the Telegram chat mapped to each chat ID. Per-chat state lives in concurrent dictionaries keyed
 * by chat ID and is reset when a processing run starts or ends. StartAsync must run before any
 * handler, because it creates the TelegramDatabase that the handlers dereference.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Code.Controllers;
using Code.Data;
using Code.Models;
using Code.Services.ClaudeCode;
using Code.Services.Telegram;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Code.Services.Telegram;

/// <summary>
/// Runs as a hosted service: the host calls StartAsync and StopAsync. Dispose repeats the StopAsync
/// teardown and also releases every per-chat resource still held in the dictionaries below.
/// </summary>
public class TelegramService : IHostedService, IDisposable
{
    /// <summary>
    /// Resolved once in the constructor. EnsureConfigLoadedAsync reads this path and
    /// SaveConfigAsync overwrites it.
    /// </summary>
    private readonly string _ymlConfigPath;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly EventBroadcastService _eventBroadcastService;
    private readonly ILogger<TelegramService> _logger;
    private readonly IDeserializer _deserializer;
    private readonly ISerializer _serializer;

    /// <summary>
    /// Runtime copy of the settings, whose BotToken has had a leading-$ environment reference
    /// replaced by the variable's value. This is the copy the bot client, authorization and relay
    /// checks read.
    /// </summary>
    private TelegramBotConfig? _config;
    /// <summary>
    /// Copy of the settings exactly as written in the file, so GetRawConfig still shows a token
    /// such as $NAME in its unresolved form.
    /// </summary>
    private TelegramBotConfig? _rawConfig;
    /// <summary>
    /// MinValue makes the first EnsureConfigLoadedAsync call read the file, whatever the current
    /// time.
    /// </summary>
    private DateTime _lastConfigLoaded = DateTime.MinValue;

    /// <summary>
    /// Left set after StopBot, so relay handlers check _isRunning as well as this field before
    /// using it.
    /// </summary>
    private TelegramBotClient? _botClient;
    private HttpClient? _httpClient;
    /// <summary>
    /// Cancelling this token ends the background polling started by StartReceiving.
    /// </summary>
    private CancellationTokenSource? _pollingCts;
    private TelegramDatabase? _database;
    private readonly string _telegramDbPath;
    /// <summary>
    /// Current group of tool-call lines per chat, shown in Telegram as one message that is edited
    /// as tools start and finish. Removed by FlushToolBatchAsync so the next tool call starts a new
    /// message.
    /// </summary>
    private readonly ConcurrentDictionary<int, ChatToolBatch> _toolBatches = new();
    /// <summary>
    /// One cancellation source per chat with an active typing-indicator loop. Its presence is what
    /// stops a second loop starting for the same chat.
    /// </summary>
    private readonly ConcurrentDictionary<int, CancellationTokenSource> _typingTimers = new();
    /// <summary>
    /// One-slot semaphore per chat, so relayed message updates for a chat are handled one at a
    /// time, in arrival order, while they touch the tool batch and the sent-ID set.
    /// </summary>
    private readonly ConcurrentDictionary<int, SemaphoreSlim> _chatSemaphores = new();
    /// <summary>
    /// Text of the last assistant message relayed per chat, used to skip an identical repeat.
    /// Cleared when a processing run starts.
    /// </summary>
    private readonly ConcurrentDictionary<int, string> _lastAssistantText = new();
    /// <summary>
    /// Per-chat workers that apply tool-batch edits with debouncing and a minimum gap between API
    /// calls. Created on first edit and disposed shortly after processing ends.
    /// </summary>
    private readonly ConcurrentDictionary<int, TelegramUpdateQueue> _updateQueues = new();
    /// <summary>
    /// Chat message IDs already relayed in the current processing run, per chat. The set is dropped
    /// when a run starts, so IDs only repeat-check within one run.
    /// </summary>
    private readonly ConcurrentDictionary<int, HashSet<int>> _sentMessageIds = new();
    /// <summary>
    /// At most one open interactive question per chat. A newly sent question replaces the previous
    /// entry, and the start of a processing run removes it.
    /// </summary>
    private readonly ConcurrentDictionary<int, PendingAskUserQuestion> _pendingQuestions = new();
    /// <summary>
    /// Guards reads and writes of _isRunning so start and stop cannot both act on the same state
    /// change.
    /// </summary>
    private readonly System.Threading.Lock _lifecycleLock = new();
    private bool _isRunning;
    /// <summary>
    /// Filled from GetMe when the bot connects and cleared on stop or failed start. GetStatus
    /// reports it.
    /// </summary>
    private string? _botUsername;

    public TelegramService(
        ProjectSettingsService projectSettingsService,
        IServiceScopeFactory serviceScopeFactory,
        EventBroadcastService eventBroadcastService,
        ILogger<TelegramService> logger)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _eventBroadcastService = eventBroadcastService;
        _logger = logger;

        // Both the YAML settings file and the bot's own database file sit in the config location
        // that BrandService derives from the project root.
        var projectRoot = projectSettingsService.GetProjectRoot();
        _ymlConfigPath = BrandService.GetConfigFilePath(projectRoot, "telegram.yml");
        _telegramDbPath = BrandService.GetConfigFilePath(projectRoot, "telegram.db");

        // Unknown keys in the file are ignored instead of failing the load. The camel-case
        // convention maps a key such as botToken onto the BotToken property.
        _deserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        // Uses the same naming convention as the deserializer, so a file written here reads back
        // into the same properties.
        _serializer = new SerializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();
    }

    /// <summary>
    /// Rereads the file at most once a minute. A call 30 seconds after a load returns at once,
    /// while a call 61 seconds after rereads. GetConfig and GetRawConfig block on this method.
    /// </summary>
    public async Task EnsureConfigLoadedAsync()
    {
        if (_config != null && (DateTime.UtcNow - _lastConfigLoaded).TotalMinutes < 1)
            return;

        // Both copies are reset to defaults first. A missing file, or one that fails to parse,
        // therefore leaves default settings (bot disabled) rather than the previous values.
        _config = new TelegramBotConfig();
        _rawConfig = new TelegramBotConfig();

        if (File.Exists(_ymlConfigPath))
        {
            try
            {
                var yaml = await File.ReadAllTextAsync(_ymlConfigPath);
                var parsed = _deserializer.Deserialize<TelegramYml>(yaml);
                // An empty document or one without a telegram section deserializes to null here
                // and falls back to a default config.
                _rawConfig = parsed?.Telegram ?? new TelegramBotConfig();
                _config = CloneConfig(_rawConfig);
                // Only the runtime copy gets the resolved token, and _rawConfig keeps what the
                // file says.
                _config.BotToken = ResolveEnvironmentVariable(_config.BotToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load telegram.yml");
            }
        }

        // Stamped even after a failed read, so a broken file is retried only once the one-minute
        // window has passed.
        _lastConfigLoaded = DateTime.UtcNow;
    }

    /// <summary>
    /// Runtime settings with the resolved token. Blocks the calling thread until any due reload
    /// finishes.
    /// </summary>
    public TelegramBotConfig GetConfig()
    {
        EnsureConfigLoadedAsync().Wait();
        return _config!;
    }

    /// <summary>
    /// File-form settings, for showing or editing; the token is not resolved.
    /// </summary>
    public TelegramBotConfig GetRawConfig()
    {
        EnsureConfigLoadedAsync().Wait();
        return _rawConfig!;
    }

    /// <summary>
    /// Creates the directory if needed and writes the YAML. It then updates both cached copies and
    /// the load stamp, so the next read within a minute does not hit the file. The caller's object
    /// itself becomes the runtime config, and its BotToken is replaced by the resolved value.
    /// </summary>
    public async Task SaveConfigAsync(TelegramBotConfig config)
    {
        var directory = Path.GetDirectoryName(_ymlConfigPath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            Directory.CreateDirectory(directory);

        var telegramYml = new TelegramYml { Telegram = config };
        var yaml = _serializer.Serialize(telegramYml);
        await File.WriteAllTextAsync(_ymlConfigPath, yaml);

        // The clone is taken before the token is resolved, so the raw copy keeps the $NAME form
        // that was written to disk.
        _rawConfig = CloneConfig(config);
        _config = config;
        _config.BotToken = ResolveEnvironmentVariable(_config.BotToken);
        _lastConfigLoaded = DateTime.UtcNow;

        _logger.LogInformation("Telegram config saved. Enabled={Enabled}", config.Enabled);
    }

    /// <summary>
    /// A value starting with "$" names an environment variable. With BOT_TOKEN set, "$BOT_TOKEN"
    /// returns that variable's value; if it is unset, "$BOT_TOKEN" comes back unchanged. Null,
    /// empty and other values pass through as they are.
    /// </summary>
    private static string? ResolveEnvironmentVariable(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        if (value.StartsWith("$"))
        {
            var envVarName = value.Substring(1);
            return Environment.GetEnvironmentVariable(envVarName) ?? value;
        }

        return value;
    }

    /// <summary>
    /// Copies the listed settings into a new object. AllowedUserIds gets its own list, so adding or
    /// removing IDs on one copy does not change the other.
    /// </summary>
    private static TelegramBotConfig CloneConfig(TelegramBotConfig source)
    {
        return new TelegramBotConfig
        {
            Enabled = source.Enabled,
            BotToken = source.BotToken,
            WebUrl = source.WebUrl,
            AllowedUserIds = new List<string>(source.AllowedUserIds),
            ShowToolCalls = source.ShowToolCalls,
            ShowThinking = source.ShowThinking
        };
    }

    /// <summary>
    /// Loads settings, opens the bot database and subscribes to chat events even when the bot is
    /// disabled. While the bot is not running, the event handlers return early.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await EnsureConfigLoadedAsync();

        _database = new TelegramDatabase(_telegramDbPath);
        await _database.InitializeAsync();

        SubscribeToEvents();

        // Connecting calls the Telegram API, so it is not awaited here.
        if (_config!.Enabled && !string.IsNullOrWhiteSpace(_config.BotToken))
        {
            // Don't await - start bot in background so server startup doesn't hang
            _ = StartBotNonBlockingAsync();
        }
    }

    /// <summary>
    /// Wraps StartBotAsync for the fire-and-forget start. If anything escapes, it resets the
    /// running flag and releases the HTTP client so a later RestartAsync can try again.
    /// </summary>
    private async Task StartBotNonBlockingAsync()
    {
        try
        {
            await StartBotAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            lock (_lifecycleLock)
            {
                _isRunning = false;
            }
            _httpClient?.Dispose();
            _httpClient = null;
            _botUsername = null;
            _logger.LogError(ex, "Telegram bot failed to start (non-blocking)");
        }
    }

    /// <summary>
    /// Stops polling, detaches from chat events and closes the database. Handlers still running
    /// after this may hit the disposed database; their own catch blocks log it.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        StopBot();
        UnsubscribeFromEvents();
        _database?.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only one caller gets past the flag check, so concurrent starts create one client. The order
    /// is: HTTP client, bot client, GetMe, command menu, polling. Any failure before polling starts
    /// resets the flag and username so the bot reports as not connected.
    /// </summary>
    private async Task StartBotAsync(CancellationToken cancellationToken)
    {
        lock (_lifecycleLock)
        {
            if (_isRunning)
                return;
            _isRunning = true;
        }

        try
        {
            _httpClient = CreateHttpClientWithProxy();
            _botClient = new TelegramBotClient(_config!.BotToken!, _httpClient, cancellationToken);

            // GetMe fails for an invalid token or unreachable API; that lands in the catch below
            // with the bot left marked as not running.
            var me = await _botClient.GetMe(cancellationToken);
            _botUsername = me.Username;
            _logger.LogInformation("Telegram bot connected: @{Username} (id: {Id})", me.Username, me.Id);

            await RegisterBotCommandsAsync();

            _pollingCts = new CancellationTokenSource();

            // An empty AllowedUpdates list asks the Bot API for its default update types.
            // DropPendingUpdates discards messages sent while the bot was offline, so they are not
            // replayed as prompts on startup.
            var receiverOptions = new ReceiverOptions
            {
                AllowedUpdates = [],
                DropPendingUpdates = true
            };

            // Returns at once; updates are then delivered to HandleUpdateAsync in the background
            // until _pollingCts is cancelled.
            _botClient.StartReceiving(
                HandleUpdateAsync,
                HandlePollingErrorAsync,
                receiverOptions,
                _pollingCts.Token);
        }
        catch (Exception ex)
        {
            lock (_lifecycleLock)
            {
                _isRunning = false;
            }
            _botUsername = null;
            _logger.LogError(ex, "Failed to start Telegram bot");
        }
    }

    /// <summary>
    /// Plain HttpClient unless TELEGRAM_HTTP_PROXY is set. The proxy URL may carry user info, which
    /// becomes the proxy credentials instead of part of the proxy address.
    /// </summary>
    private HttpClient CreateHttpClientWithProxy()
    {
        var proxyUrl = BrandService.GetEnv("TELEGRAM_HTTP_PROXY");
        if (string.IsNullOrEmpty(proxyUrl))
            return new HttpClient();

        // HttpRequestUrl covers scheme, host, port, path and query, but not user info, so any user
        // name and password in the proxy URL are left out of the log.
        _logger.LogInformation("Telegram bot using HTTP proxy: {ProxyUrl}", new Uri(proxyUrl).GetComponents(UriComponents.HttpRequestUrl, UriFormat.Unescaped));

        var proxyUri = new Uri(proxyUrl);
        var webProxy = new WebProxy(proxyUri.GetComponents(UriComponents.HttpRequestUrl, UriFormat.Unescaped));
        webProxy.UseDefaultCredentials = false;

        // Splits at the first colon and percent-decodes both halves. For user info "bob:p%3Ass",
        // the user is "bob" and the password "p:ss". With no colon, the whole user info is the
        // user name and the password is empty.
        if (!string.IsNullOrEmpty(proxyUri.UserInfo))
        {
            var userInfo = proxyUri.UserInfo;
            var colonIndex = userInfo.IndexOf(':');
            if (colonIndex >= 0)
                webProxy.Credentials = new NetworkCredential(Uri.UnescapeDataString(userInfo[..colonIndex]), Uri.UnescapeDataString(userInfo[(colonIndex + 1)..]));
            else
                webProxy.Credentials = new NetworkCredential(Uri.UnescapeDataString(userInfo), "");
        }

        var handler = new HttpClientHandler
        {
            Proxy = webProxy,
            UseProxy = true
        };

        return new HttpClient(handler);
    }

    /// <summary>
    /// Sets the slash-command menu shown in Telegram clients, with descriptions translated when the
    /// bot starts. A failure is only logged, and the bot keeps running without the menu.
    /// </summary>
    private async Task RegisterBotCommandsAsync()
    {
        if (_botClient == null)
            return;

        try
        {
            var commands = new List<BotCommand>
            {
                new() { Command = "new", Description = "Start a new chat".Translate() },
                new() { Command = "stop", Description = "Stop current chat".Translate() },
                new() { Command = "resume", Description = "List or resume a chat".Translate() },
                new() { Command = "skill", Description = "List or select active skill".Translate() },
                new() { Command = "help", Description = "Show available commands".Translate() },
            };

            await _botClient.SetMyCommands(commands);
            _logger.LogInformation("Telegram bot commands registered");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to register Telegram bot commands");
        }
    }

    /// <summary>
    /// Only the call that flips _isRunning from true to false does the teardown, so repeated calls
    /// are harmless. The bot client object is kept, and handlers see the cleared flag instead.
    /// </summary>
    private void StopBot()
    {
        lock (_lifecycleLock)
        {
            if (!_isRunning)
                return;
            _isRunning = false;
        }

        try
        {
            _pollingCts?.Cancel();
            _pollingCts?.Dispose();
            _pollingCts = null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error stopping Telegram bot polling");
        }

        _httpClient?.Dispose();
        _httpClient = null;
        _botUsername = null;
    }

    /// <summary>
    /// Error is "Not connected" only when the bot is enabled but not running; a disabled bot
    /// reports no error.
    /// </summary>
    public TelegramStatus GetStatus()
    {
        return new TelegramStatus
        {
            Enabled = _config?.Enabled ?? false,
            Connected = _isRunning,
            BotUsername = _botUsername,
            Error = _isRunning ? null : (_config?.Enabled == true ? "Not connected" : null)
        };
    }

    private enum AuthResult
    {
        Allowed,
        Rejected,
        NotConfigured
    }

    /// <summary>
    /// Entry point for every polled update. Authorization runs first, so unauthorized users never
    /// reach command or callback handling. Any exception is logged here, so one bad update does not
    /// reach the polling loop.
    /// </summary>
    private async Task HandleUpdateAsync(ITelegramBotClient bot, Update update, CancellationToken cancellationToken)
    {
        try
        {
            var authResult = CheckAuthorization(update);
            // Rejected button presses are still answered, which ends the loading state on the
            // user's button, but nothing else is sent.
            if (authResult == AuthResult.Rejected)
            {
                if (update.CallbackQuery != null)
                {
                    try
                    {
                        await bot.AnswerCallbackQuery(update.CallbackQuery.Id, cancellationToken: cancellationToken);
                    }
                    catch { }
                }
                return;
            }
            // With no allowed IDs configured, every sender gets a reply showing their own numeric
            // Telegram ID. That ID can be copied into the allow list, and no prompt is processed.
            if (authResult == AuthResult.NotConfigured)
            {
                var fromUser = update.Message?.From ?? update.CallbackQuery?.From;
                var chatId = update.Message?.Chat.Id ?? update.CallbackQuery?.Message?.Chat.Id;
                if (fromUser != null && chatId != null)
                {
                    var userId = fromUser.Id;
                    await SendMessageSafeAsync(chatId.Value,
                        "🔒 Bot is not configured for public access.\n\nYour Telegram user ID: `{userId}`\n\nAsk the administrator to add this ID to the \"Allowed User IDs\" list in Telegram Bot settings.".Translate(null, new Dictionary<string, string> { { "userId", $"{userId}" } }),
                        parseMode: ParseMode.Markdown);
                }
                if (update.CallbackQuery != null)
                {
                    try
                    {
                        await bot.AnswerCallbackQuery(update.CallbackQuery.Id, cancellationToken: cancellationToken);
                    }
                    catch { }
                }
                return;
            }

            // An update carrying a callback query is handled as a button press, even if it also
            // has a message.
            if (update.CallbackQuery is { } callback)
            {
                await HandleCallbackQueryAsync(bot, callback, cancellationToken);
            }
            else if (update.Message is { } message)
            {
                await HandleMessageAsync(bot, message, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling Telegram update");
        }
    }

    /// <summary>
    /// An empty or missing allow list is NotConfigured, checked before the sender, so nobody is
    /// allowed until at least one ID is listed. IDs are compared as exact strings: sender 12345
    /// matches "12345" but not " 12345". Updates with neither a message nor a callback query have
    /// no sender here and are Rejected.
    /// </summary>
    private AuthResult CheckAuthorization(Update update)
    {
        var allowedIds = _config?.AllowedUserIds;
        if (allowedIds == null || allowedIds.Count == 0)
        {
            return AuthResult.NotConfigured;
        }

        var from = update.Message?.From ?? update.CallbackQuery?.From;
        if (from == null)
            return AuthResult.Rejected;

        var userId = from.Id.ToString();
        if (allowedIds.Contains(userId))
            return AuthResult.Allowed;

        _logger.LogWarning("Telegram message rejected from unauthorized user {UserId} (@{Username})", from.Id, from.Username ?? "unknown");
        return AuthResult.Rejected;
    }

    /// <summary>
    /// Only text messages are handled; photos, stickers and other updates without text are ignored.
    /// Text starting with "/" is a command and anything else is a prompt.
    /// </summary>
    private async Task HandleMessageAsync(ITelegramBotClient bot, Message message, CancellationToken cancellationToken)
    {
        if (message.From == null || string.IsNullOrEmpty(message.Text))
            return;

        var text = message.Text.Trim();
        var telegramChatId = message.Chat.Id;
        var telegramUserId = message.From.Id;

        if (text.StartsWith("/"))
        {
            // The first word, lowercased: "/Resume 42" gives "/resume".
            var command = text.Split(' ', 2)[0].ToLower();
            // For "/resume 42" this skips the command and one space, giving "42". When the text is
            // just the command, the lengths are equal and args is empty.
            var args = text.Length > command.Length ? text[(command.Length + 1)..].Trim() : string.Empty;

            switch (command)
            {
                case "/new":
                    await HandleNewCommandAsync(bot, telegramChatId, telegramUserId, args, cancellationToken);
                    break;
                case "/stop":
                    await HandleStopCommandAsync(bot, telegramChatId, telegramUserId, cancellationToken);
                    break;
                case "/resume":
                    await HandleResumeCommandAsync(bot, telegramChatId, telegramUserId, args, cancellationToken);
                    break;
                case "/skill":
                    await HandleSkillCommandAsync(bot, telegramChatId, telegramUserId, args, cancellationToken);
                    break;
                case "/help":
                    await HandleHelpCommandAsync(bot, telegramChatId, cancellationToken);
                    break;
                default:
                    await bot.SendMessage(telegramChatId, "Unknown command. Type / to see available commands.".Translate(), cancellationToken: cancellationToken);
                    break;
            }
            return;
        }

        await HandleUserPromptAsync(bot, telegramChatId, telegramUserId, text, cancellationToken);
    }

    /// <summary>
    /// Creates a new chat, using the arguments as its title or null when none are given. It maps
    /// this Telegram chat to the new chat and makes it the user's active chat, so later prompts go
    /// there. It then replies with the chat's web link.
    /// </summary>
    private async Task HandleNewCommandAsync(ITelegramBotClient bot, long telegramChatId, long telegramUserId, string args, CancellationToken cancellationToken)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();

        var chat = new Code.Data.Chat
        {
            Title = string.IsNullOrEmpty(args) ? null : args
        };

        var chatId = chatService.CreateChat(chat);

        var mapping = new TelegramChatMapping
        {
            TelegramChatId = telegramChatId,
            CyririoChatId = chatId
        };
        // The mapping decides where output events for the new chat are relayed; the session
        // decides which chat this user's prompts go to.
        await _database!.SaveMappingAsync(mapping);

        var session = new TelegramUserSession
        {
            TelegramUserId = telegramUserId,
            ActiveChatId = chatId
        };
        await _database.SaveUserSessionAsync(session);

        var webUrl = GetWebUrl();
        var chatUrl = $"🔗 {webUrl}/{chatId}";

        await bot.SendMessage(telegramChatId, chatUrl, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Stops whatever the user's active chat is running. The session itself stays, so the next
    /// prompt goes to the same chat.
    /// </summary>
    private async Task HandleStopCommandAsync(ITelegramBotClient bot, long telegramChatId, long telegramUserId, CancellationToken cancellationToken)
    {
        var session = await _database!.GetUserSessionAsync(telegramUserId);
        if (session == null)
        {
            await bot.SendMessage(telegramChatId, "No active chat. Use /new to start one.".Translate(), cancellationToken: cancellationToken);
            return;
        }

        await StopChatAsync(session.ActiveChatId);

        await bot.SendMessage(telegramChatId,
            $"⏹ {"Stopped chat:".Translate()} #{session.ActiveChatId}",
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// "/resume 42" switches both the user's active chat and the Telegram chat's mapping to chat
    /// 42, if that chat exists. An empty or non-numeric argument, such as "/resume abc", lists
    /// recent chats instead.
    /// </summary>
    private async Task HandleResumeCommandAsync(ITelegramBotClient bot, long telegramChatId, long telegramUserId, string args, CancellationToken cancellationToken)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();

        if (!string.IsNullOrEmpty(args) && int.TryParse(args, out var targetChatId))
        {
            var chat = chatService.GetChatById(targetChatId);
            if (chat == null)
            {
                await bot.SendMessage(telegramChatId, "Chat #{id} not found.".Translate(null, new Dictionary<string, string> { ["id"] = $"{targetChatId}" }) ?? "", cancellationToken: cancellationToken);
                return;
            }

            var session = new TelegramUserSession
            {
                TelegramUserId = telegramUserId,
                ActiveChatId = targetChatId
            };
            await _database!.SaveUserSessionAsync(session);

            var mapping = new TelegramChatMapping
            {
                TelegramChatId = telegramChatId,
                CyririoChatId = targetChatId
            };
            await _database.SaveMappingAsync(mapping);

            var webUrl = GetWebUrl();
            await bot.SendMessage(telegramChatId,
                $"🔄 {"Resumed chat:".Translate()} {chat.Title}\n🔗 {webUrl}/{targetChatId}",
                cancellationToken: cancellationToken);
        }
        else
        {
            // Up to 20 chats, most recently updated first. Each line is a "/resume <id>" command,
            // so tapping it in Telegram resumes that chat.
            var chats = chatService.GetChatList()
                .OrderByDescending(c => c.UpdatedAt)
                .Take(20)
                .ToList();

            if (chats.Count == 0)
            {
                await bot.SendMessage(telegramChatId, "No chats found.".Translate(), cancellationToken: cancellationToken);
                return;
            }

            var list = string.Join("\n", chats.Select(c => $"/resume {c.Id} — {c.Title}"));
            var msg = $"📋 {"Recent chats:".Translate()}\n\n{list}";

            await SendLongMessageAsync(bot, telegramChatId, msg, cancellationToken);
        }
    }

    /// <summary>
    /// Fixed help text, with the brand's product name filled into the {productName} placeholder
    /// after translation.
    /// </summary>
    private async Task HandleHelpCommandAsync(ITelegramBotClient bot, long telegramChatId, CancellationToken cancellationToken)
    {
        var help = "🤖 {productName} Telegram Bot\n\n/new [title] — Start a new chat\n/stop — Stop current chat\n/resume — List or resume a chat\n/resume <id> — Resume a specific chat\n/skill — List or select active skill\n/skill <name> — Set active skill\n/help — Show this help\n\nAny other message will be sent as a prompt to your active chat.".Translate(null, new Dictionary<string, string>{["productName"] = BrandService.Current.CurrentBrand.ProductName});
        await bot.SendMessage(telegramChatId, help, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Lists or selects the skill that ApplySkillPrefixAsync adds to prompts. Only skills marked
    /// Enabled in the skills settings count, sorted by name; if settings fail to load, none are
    /// found. With an argument the choice is stored on the user's session. Without one, an inline
    /// keyboard with one skill per row is sent, and each button's data is "skill:" plus the name.
    /// </summary>
    private async Task HandleSkillCommandAsync(ITelegramBotClient bot, long telegramChatId, long telegramUserId, string args, CancellationToken cancellationToken)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        var skillsService = scope.ServiceProvider.GetRequiredService<SkillsSettingsService>();

        SkillsYml settings;
        try
        {
            var response = await skillsService.GetSkillsSettingsAsync();
            settings = response.Settings;
        }
        catch
        {
            settings = new SkillsYml();
        }

        // Fills in missing sections so the query below works on settings files that lack them.
        settings.Skills ??= new SkillsSettings();
        settings.Skills.Activated ??= new Dictionary<string, SkillConfig>();

        var activatedSkills = settings.Skills.Activated
            .Where(kv => kv.Value.Enabled)
            .Select(kv => kv.Key)
            .OrderBy(k => k)
            .ToList();

        if (activatedSkills.Count == 0)
        {
            await bot.SendMessage(telegramChatId, "No activated skills found.".Translate(), cancellationToken: cancellationToken);
            return;
        }

        if (!string.IsNullOrEmpty(args))
        {
            // Matching ignores case: "/skill PDF" selects an activated skill stored as "pdf". The
            // stored value uses the settings' own spelling.
            var skillName = args.ToLower().Trim();
            var match = activatedSkills.FirstOrDefault(s => s.ToLower() == skillName);
            if (match == null)
            {
                await bot.SendMessage(telegramChatId, ("Skill".Translate() + " '" + args + "' not found.").Translate(), cancellationToken: cancellationToken);
                return;
            }

            // Users without a session get a new one holding only the skill. Its active chat is
            // left at the default, so prompts still need /new or /resume.
            var session = await _database!.GetUserSessionAsync(telegramUserId)
                ?? new TelegramUserSession { TelegramUserId = telegramUserId };
            session.SelectedSkill = match;
            await _database.SaveUserSessionAsync(session);

            await bot.SendMessage(telegramChatId,
                $"✅ {"Active skill set to".Translate()}: {match}",
                cancellationToken: cancellationToken);
            return;
        }

        var currentSession = await _database!.GetUserSessionAsync(telegramUserId);
        var currentSkill = currentSession?.SelectedSkill?.ToLower() ?? "";

        // The user's current skill, compared without case, is marked with a check on its button.
        var keyboard = activatedSkills.Select(s =>
        {
            var prefix = s.ToLower() == currentSkill ? "✅ " : "";
            var label = $"{prefix}{s}";
            return new List<InlineKeyboardButton>
            {
                InlineKeyboardButton.WithCallbackData(label, $"skill:{s}")
            };
        }).ToList();

        var keyboardMessage = $"🧩 {"Select a skill".Translate()}:";
        var inlineKeyboard = new InlineKeyboardMarkup(keyboard);

        // The keyboard send sits in its own try, so a failure is only logged instead of reaching
        // HandleUpdateAsync.
        try
        {
            await bot.SendMessage(telegramChatId, keyboardMessage, replyMarkup: inlineKeyboard, cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send skill list keyboard for Telegram");
        }
    }

    /// <summary>
    /// Prompts go to the user's active chat through the message queue service, not straight to an
    /// instance. Replies come back later through chat events and the chat-to-Telegram mapping.
    /// </summary>
    private async Task HandleUserPromptAsync(ITelegramBotClient bot, long telegramChatId, long telegramUserId, string text, CancellationToken cancellationToken)
    {
        var session = await _database!.GetUserSessionAsync(telegramUserId);
        if (session == null)
        {
            await bot.SendMessage(telegramChatId, "No active chat. Use /new to start one.".Translate(), cancellationToken: cancellationToken);
            return;
        }

        using var scope = _serviceScopeFactory.CreateScope();
        var queueService = scope.ServiceProvider.GetRequiredService<MessageQueueProcessingService>();
        var messageWithSkill = await ApplySkillPrefixAsync(scope.ServiceProvider, session.ActiveChatId, text);
        await queueService.EnqueueMessageAsync(session.ActiveChatId, messageWithSkill);
    }

    /// <summary>
    /// The skill comes from the session whose active chat is this chat, or else the global
    /// "selectedSkill" setting. The prefix is added only until the chat has a user message with a
    /// line starting "start with loading|using &lt;name&gt; skill". With skill pdf, a first prompt
    /// "hi" becomes "start with loading pdf skill\nhi", and later prompts pass through unchanged.
    /// Any failure returns the text unchanged.
    /// </summary>
    private async Task<string> ApplySkillPrefixAsync(IServiceProvider services, int chatId, string text)
    {
        try
        {
            var session = await _database!.GetUserSessionByChatIdAsync(chatId);
            var skill = session?.SelectedSkill;

            if (string.IsNullOrEmpty(skill))
            {
                var settings = services.GetRequiredService<SettingsService>();
                var stored = await settings.GetSettingAsync("selectedSkill");
                skill = stored?.ToString();
            }

            if (string.IsNullOrEmpty(skill))
                return text;

            var chatService = services.GetRequiredService<ChatService>();
            var chat = chatService.GetChatWithMessages(chatId);
            if (chat == null)
                return text;

            // Multiline makes ^ match at the start of any line of a stored user message, not only
            // its first line.
            var pattern = @"^start with (?:loading|using) \S+ skill";
            var hasSkillPrefix = chat.Messages.Any(m =>
                m.Role == "user" &&
                m.Content is UserInputMessageContent input &&
                System.Text.RegularExpressions.Regex.IsMatch(input.Text, pattern, System.Text.RegularExpressions.RegexOptions.Multiline));

            if (hasSkillPrefix)
                return text;

            return $"start with loading {skill} skill\n{text}";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to apply skill prefix for Telegram chat {ChatId}", chatId);
            return text;
        }
    }

    /// <summary>
    /// Attaches the handlers once in StartAsync. Unsubscribing needs the same method groups, which
    /// UnsubscribeFromEvents passes.
    /// </summary>
    private void SubscribeToEvents()
    {
        _eventBroadcastService.OnMessageUpdate += OnMessageUpdate;
        _eventBroadcastService.OnProcessingStateChanged += OnProcessingStateChanged;
        _eventBroadcastService.OnChatUpdated += OnChatUpdated;
        _eventBroadcastService.OnTimerUpdated += OnTimerUpdated;
    }

    private void UnsubscribeFromEvents()
    {
        _eventBroadcastService.OnMessageUpdate -= OnMessageUpdate;
        _eventBroadcastService.OnProcessingStateChanged -= OnProcessingStateChanged;
        _eventBroadcastService.OnChatUpdated -= OnChatUpdated;
        _eventBroadcastService.OnTimerUpdated -= OnTimerUpdated;
    }

    /// <summary>
    /// Event callbacks are synchronous, so each one starts its async handler without awaiting it.
    /// Each handler logs its own exceptions, so the caller raising the event is not held up.
    /// </summary>
    private void OnMessageUpdate(int chatId, ChatMessage message)
    {
        _ = HandleMessageUpdateAsync(chatId, message);
    }

    private void OnProcessingStateChanged(int chatId, bool isProcessing)
    {
        _ = HandleProcessingStateChangedAsync(chatId, isProcessing);
    }

    private void OnChatUpdated(int chatId, string? title)
    {
        _ = HandleChatUpdatedAsync(chatId, title);
    }

    private void OnTimerUpdated(int chatId, bool isProcessing)
    {
        _ = HandleTimerUpdatedAsync(chatId, isProcessing);
    }

    /// <summary>
    /// Relays one chat message to the mapped Telegram chat, or does nothing if the chat has no
    /// mapping or the bot is not running. The per-chat semaphore serializes updates for a chat.
    /// Output, error and permission messages flush the open tool batch first, so the tool summary
    /// stays above them.
    /// </summary>
    private async Task HandleMessageUpdateAsync(int chatId, ChatMessage message)
    {
        if (_botClient == null || !_isRunning)
            return;

        try
        {
            var mapping = await _database!.GetMappingByCyririoChatIdAsync(chatId);
            if (mapping == null)
                return;

            // Created on first use. ProcessingStateChanged removes it when a run ends and disposes
            // it two seconds later; a later update creates a fresh one.
            var semaphore = _chatSemaphores.GetOrAdd(chatId, _ => new SemaphoreSlim(1, 1));
            await semaphore.WaitAsync();
            try
            {
                var sentSet = _sentMessageIds.GetOrAdd(chatId, _ => new HashSet<int>());
                // Relays each message ID once per processing run, so a later broadcast of an ID
                // already seen in this run, such as an update to it, is not sent again.
                if (!sentSet.Add(message.Id))
                {
                _logger.LogDebug("Skipping duplicate Telegram broadcast for message {MessageId}", message.Id);
                return;
                }

                switch (message.MessageType)
                {
                    case "toolUse":
                        // AskUserQuestion tool calls are sent as interactive questions even when
                        // ShowToolCalls is off; other tool calls and results are shown only when
                        // it is on.
                        if ((message.Content as ToolUseContent)?.Name == "AskUserQuestion")
                        {
                            await HandleAskUserQuestionAsync(mapping.TelegramChatId, chatId, message);
                        }
                        else if (_config!.ShowToolCalls)
                        {
                            await HandleToolUseAsync(mapping.TelegramChatId, chatId, message);
                        }
                        break;

                    case "toolResult":
                        if (_config!.ShowToolCalls)
                        {
                            await HandleToolResultAsync(mapping.TelegramChatId, chatId, message);
                        }
                        break;

                    case "output":
                        await FlushToolBatchAsync(mapping.TelegramChatId, chatId);
                        await SendAssistantMessageAsync(mapping.TelegramChatId, chatId, message);
                        break;

                    case "error":
                        await FlushToolBatchAsync(mapping.TelegramChatId, chatId);
                        if (message.Content is ErrorContent errorContent)
                        {
                            await SendMessageSafeAsync(mapping.TelegramChatId,
                                $"⚠️ {"Error:".Translate()} {errorContent.Message}");
                        }
                        break;

                    case "permissionRequest":
                        await FlushToolBatchAsync(mapping.TelegramChatId, chatId);
                        if (message.Content is PermissionRequestContent permContent)
                        {
                            await SendMessageSafeAsync(mapping.TelegramChatId,
                                $"🔐 {"Permission required:".Translate()} {permContent.Tool} — {permContent.Prompt}");
                        }
                        break;
                }
            }
            finally
            {
                semaphore.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling message update for Telegram chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Run start: begins the typing indicator and clears the previous run's dedupe text, open
    /// question and sent IDs. Run end: stops typing and pushes a final edit of any open tool batch.
    /// It also removes the chat's edit queue and semaphore, which are disposed after a delay.
    /// </summary>
    private async Task HandleProcessingStateChangedAsync(int chatId, bool isProcessing)
    {
        if (_botClient == null || !_isRunning)
            return;

        try
        {
            var mapping = await _database!.GetMappingByCyririoChatIdAsync(chatId);
            if (mapping == null)
                return;

            if (isProcessing)
            {
                StartTypingIndicator(mapping.TelegramChatId, chatId);
                // A question from the previous run can no longer be answered once a new run
                // starts, because its pending entry is removed here.
                _lastAssistantText.TryRemove(chatId, out _);
                _pendingQuestions.TryRemove(chatId, out _);
                _sentMessageIds.TryRemove(chatId, out _);
            }
            else
            {
                StopTypingIndicator(chatId);
                // Only a batch that already has a Telegram message gets a final edit here. A batch
                // whose first send never produced a message ID is dropped without sending.
                if (_toolBatches.TryRemove(chatId, out var toolBatch) && toolBatch.Entries.Count > 0)
                {
                    if (toolBatch.EditMessageId is { } finalEditMsgId)
                    {
                        EnqueueToolBatchEdit(mapping.TelegramChatId, chatId, finalEditMsgId, FormatToolBatch(toolBatch));
                    }
                }
                // The two-second delay lets the worker send the final edit just enqueued before
                // Dispose cancels it. The worker waits 250 ms plus at most one second of
                // throttling before its API call.
                if (_updateQueues.TryRemove(chatId, out var queue))
                {
                    _ = Task.Run(async () =>
                    {
                        try { await Task.Delay(2000); } catch { }
                        queue.Dispose();
                    });
                }
                if (_chatSemaphores.TryRemove(chatId, out var semaphore))
                {
                    _ = Task.Run(async () =>
                    {
                        try { await Task.Delay(2000); } catch { }
                        semaphore.Dispose();
                    });
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling processing state for Telegram");
        }
    }

    /// <summary>
    /// Title changes are accepted from the event but produce nothing in Telegram.
    /// </summary>
    private Task HandleChatUpdatedAsync(int chatId, string? title)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only toggles the typing indicator. Unlike the processing-state handler, it does not clear
    /// any per-chat state.
    /// </summary>
    private async Task HandleTimerUpdatedAsync(int chatId, bool isProcessing)
    {
        if (_botClient == null || !_isRunning)
            return;

        try
        {
            var mapping = await _database!.GetMappingByCyririoChatIdAsync(chatId);
            if (mapping == null)
                return;

            if (isProcessing)
            {
                StartTypingIndicator(mapping.TelegramChatId, chatId);
            }
            else
            {
                StopTypingIndicator(chatId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling timer update for Telegram chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Adds a "running" line for a new tool call and re-renders the batch message. A tool-use ID
    /// already in the batch is ignored, so a repeat broadcast does not add a second line.
    /// </summary>
    private async Task HandleToolUseAsync(long telegramChatId, int chatId, ChatMessage message)
    {
        if (message.Content is not ToolUseContent toolContent)
            return;

        var batch = _toolBatches.GetOrAdd(chatId, _ => new ChatToolBatch());

        // At 20 entries the current batch is flushed, which caps how long a single edited message
        // can grow.
        if (batch.Entries.Count >= 20)
        {
            await FlushToolBatchAsync(telegramChatId, chatId);
        }

        if (batch.Entries.Any(e => e.ToolUseId == toolContent.ToolUseId))
            return;

        batch.Entries.Add(new ToolCallEntry
        {
            ToolName = toolContent.Name,
            ToolUseId = toolContent.ToolUseId,
            Description = GetToolDescription(toolContent),
            Status = "running"
        });

        await UpdateToolBatchMessageAsync(telegramChatId, chatId);
    }

    private async Task HandleToolResultAsync(long telegramChatId, int chatId, ChatMessage message)
    {
        // Results for a chat with no open batch are ignored. When the ID matches, the latest entry
        // with that tool-use ID is marked done, or error when the result is flagged as one.
        if (!_toolBatches.TryGetValue(chatId, out var batch))
            return;

        if (message.Content is not ToolResultContent toolResultContent)
            return;

        var entry = batch.Entries.LastOrDefault(e => e.ToolUseId == toolResultContent.ToolUseId);
        if (entry != null)
        {
            entry.Status = toolResultContent.IsError ? "error" : "done";
        }

        await UpdateToolBatchMessageAsync(telegramChatId, chatId);
    }

    /// <summary>
    /// Closes the chat's batch: it is removed so the next tool call starts a new Telegram message.
    /// The final text goes out as a queued edit when the batch already has a message, or as a new
    /// message when it never got one.
    /// </summary>
    private async Task FlushToolBatchAsync(long telegramChatId, int chatId)
    {
        if (!_toolBatches.TryRemove(chatId, out var batch))
            return;

        if (batch.Entries.Count == 0)
            return;

        var text = FormatToolBatch(batch);
        batch.Finalized = true;

        if (batch.EditMessageId is { } editMsgId)
        {
            EnqueueToolBatchEdit(telegramChatId, chatId, editMsgId, text);
        }
        else
        {
            await SendMessageSafeAsync(telegramChatId, text);
        }
    }

    /// <summary>
    /// The first render sends a plain message and records its ID through the callback. Later
    /// renders enqueue edits to that message. Callers run under the chat semaphore, so the ID is
    /// set before the next render of the same batch.
    /// </summary>
    private async Task UpdateToolBatchMessageAsync(long telegramChatId, int chatId)
    {
        if (!_toolBatches.TryGetValue(chatId, out var batch))
            return;

        var text = FormatToolBatch(batch);

        if (batch.EditMessageId is { } editMsgId)
        {
            EnqueueToolBatchEdit(telegramChatId, chatId, editMsgId, text);
        }
        else
        {
            await SendMessageWithResultSafeAsync(telegramChatId, text, sent =>
            {
                batch.EditMessageId = sent.MessageId;
            });
        }
    }

    /// <summary>
    /// One line per entry: a status icon, the translated tool name and, if any, a description. A
    /// finished Bash call running "ls -la" renders as the check icon, the Bash display name, then
    /// "ls -la". Unknown statuses show a blank square.
    /// </summary>
    private string FormatToolBatch(ChatToolBatch batch)
    {
        var lines = batch.Entries.Select(e =>
        {
            var icon = e.Status switch
            {
                "running" => "⏳",
                "done" => "✅",
                "error" => "❌",
                _ => "⬜"
            };
            var displayName = GetToolDisplayName(e.ToolName);
            var label = string.IsNullOrEmpty(e.Description) ? displayName : $"{displayName} {e.Description}";
            return $"{icon} {label}";
        });

        return string.Join("\n", lines);
    }

    /// <summary>
    /// WebSearch and Skill have their own translation keys; every other tool name is translated in
    /// the "toolcall" context.
    /// </summary>
    private static string GetToolDisplayName(string? name)
    {
        if (name == "WebSearch")
            return "Search".Translate();
        if (name == "Skill")
            return "Skill".Translate();
        return name!.Translate("toolcall");
    }

    /// <summary>
    /// Picks the short text shown after the tool name. MCP tools named "mcp__server__tool" show
    /// "tool", and "mcp__a__b__c" shows "b__c"; with fewer than three parts the full name is used.
    /// Built-in tools use one input field or a fixed phrase, and any other tool shows its own name.
    /// </summary>
    private string? GetToolDescription(ToolUseContent toolContent)
    {
        var name = toolContent.Name;

        if (name.StartsWith("mcp__"))
        {
            var parts = name.Split("__");
            var toolName = parts.Length >= 3 ? string.Join("__", parts.Skip(2)) : name;
            return toolName;
        }

        return name switch
        {
            "Read" => GetFilePath(toolContent.Input),
            "Write" => GetFilePath(toolContent.Input),
            "Edit" => GetFilePath(toolContent.Input),
            "MultiEdit" => GetFilePath(toolContent.Input),
            "Bash" => GetBashDescription(toolContent.Input),
            "Grep" => GetInputString(toolContent.Input, "pattern"),
            "Glob" => GetInputString(toolContent.Input, "pattern"),
            "WebSearch" => GetInputString(toolContent.Input, "query"),
            "Agent" => GetInputString(toolContent.Input, "description"),
            "TaskOutput" => (string.IsNullOrEmpty(GetInputString(toolContent.Input, "description")) ? "checking result" : GetInputString(toolContent.Input, "description")),
            "TaskStop" => "stopping task",
            "TaskCreate" => GetInputString(toolContent.Input, "subject"),
            "TaskUpdate" => GetInputString(toolContent.Input, "subject"),
            "TaskGet" => "task " + GetInputString(toolContent.Input, "taskId"),
            "TaskList" => "listing tasks",
            "CronCreate" => "scheduling task",
            "CronDelete" => "removing scheduled task",
            "CronList" => "listing scheduled tasks",
            "ScheduleWakeup" => GetInputString(toolContent.Input, "reason"),
            "EnterPlanMode" => "entering plan mode",
            "ExitPlanMode" => "exiting plan mode",
            "EnterWorktree" => "entering worktree",
            "ExitWorktree" => "exiting worktree",
            "NotebookEdit" => GetFilePath(toolContent.Input),
            "Skill" => GetInputString(toolContent.Input, "skill"),
            "AskUserQuestion" => GetInputString(toolContent.Input, "question"),
            _ => toolContent.Name
        };
    }

    /// <summary>
    /// Returns the "file_path" input, or the word "file" when the key is missing or null.
    /// </summary>
    private string GetFilePath(Dictionary<string, object?> input)
    {
        if (input.TryGetValue("file_path", out var path))
            return path?.ToString() ?? "file";
        return "file";
    }

    /// <summary>
    /// Commands longer than 60 characters are cut to 57 plus "...": a 100-character command shows
    /// as 60 characters.
    /// </summary>
    private string GetBashDescription(Dictionary<string, object?> input)
    {
        if (input.TryGetValue("command", out var command))
        {
            var cmd = command?.ToString() ?? "";
            return cmd.Length > 60 ? cmd[..57] + "..." : cmd;
        }
        return "bash";
    }

    /// <summary>
    /// Missing or null inputs give an empty string, which FormatToolBatch treats as no description.
    /// </summary>
    private string GetInputString(Dictionary<string, object?> input, string key)
    {
        if (input.TryGetValue(key, out var value))
            return value?.ToString() ?? "";
        return "";
    }

    /// <summary>
    /// Sends an AskUserQuestion tool call as a message with an option keyboard and records it as
    /// the chat's pending question. Open tool lines are flushed first so the question appears after
    /// them. If no question parses, or every send attempt fails, nothing is recorded and the
    /// buttons have nothing to act on.
    /// </summary>
    private async Task HandleAskUserQuestionAsync(long telegramChatId, int chatId, ChatMessage message)
    {
        if (message.Content is not ToolUseContent toolContent)
            return;

        await FlushToolBatchAsync(telegramChatId, chatId);

        var questions = ParseQuestions(toolContent.Input);
        if (questions.Count == 0)
            return;

        // MessageId is the chat message holding the tool call. It goes into the Continue button's
        // data and is used later to load and update that message.
        var pending = new PendingAskUserQuestion
        {
            MessageId = message.Id,
            TelegramChatId = telegramChatId,
            ChatId = chatId,
            Questions = questions,
            SelectedOptions = new Dictionary<int, HashSet<int>>()
        };

        var text = BuildQuestionText(questions);
        var keyboard = BuildQuestionKeyboard(pending);

        Message sentMsg;
        try
        {
            sentMsg = await _botClient!.SendMessage(
                telegramChatId,
                text,
                parseMode: ParseMode.Html,
                replyMarkup: keyboard);
            pending.TelegramMessageId = sentMsg.MessageId;
        }
        catch (ApiRequestException ex) when (ex.ErrorCode == 429)
        {
            // After a rate-limit response, waits two seconds and tries once more without an HTML
            // parse mode; a second failure gives up.
            _logger.LogWarning("Telegram rate limit on question send. Waiting before retry.");
            await Task.Delay(2000);
            try
            {
                sentMsg = await _botClient!.SendMessage(
                    telegramChatId,
                    TelegramMarkdownConverter.ToTelegramHtml(text),
                    replyMarkup: keyboard);
                pending.TelegramMessageId = sentMsg.MessageId;
            }
            catch (Exception ex2)
            {
                _logger.LogWarning(ex2, "Failed to send Telegram question after retry");
                return;
            }
        }
        catch (Exception ex)
        {
            // Any other failure, such as HTML Telegram rejects, is retried once as the plain-text
            // version of the same questions with the same keyboard.
            _logger.LogWarning(ex, "Failed to send Telegram question with HTML, trying plain text");
            try
            {
                var plainText = BuildQuestionTextPlain(questions);
                sentMsg = await _botClient!.SendMessage(
                    telegramChatId,
                    plainText,
                    replyMarkup: keyboard);
                pending.TelegramMessageId = sentMsg.MessageId;
            }
            catch (Exception ex2)
            {
                _logger.LogWarning(ex2, "Failed to send Telegram question (fallback)");
                return;
            }
        }

        // Recorded only after a successful send, so TelegramMessageId always points at a real
        // message. It replaces any earlier question for this chat.
        _pendingQuestions[chatId] = pending;
    }

    /// <summary>
    /// Reads the "questions" input only when it is a JSON array element; any other shape yields no
    /// questions. Missing question, header or label fields become empty strings, and a missing
    /// multiSelect means single choice.
    /// </summary>
    private List<ParsedQuestion> ParseQuestions(Dictionary<string, object?> input)
    {
        var questions = new List<ParsedQuestion>();

        if (!input.TryGetValue("questions", out var questionsObj))
            return questions;

        if (questionsObj is JsonElement elem && elem.ValueKind == JsonValueKind.Array)
        {
            foreach (var qElem in elem.EnumerateArray())
            {
                var q = new ParsedQuestion
                {
                    QuestionText = qElem.TryGetProperty("question", out var t) ? t.GetString() ?? "" : "",
                    Header = qElem.TryGetProperty("header", out var h) ? h.GetString() ?? "" : "",
                    MultiSelect = qElem.TryGetProperty("multiSelect", out var ms) && ms.GetBoolean()
                };

                if (qElem.TryGetProperty("options", out var optionsElem) && optionsElem.ValueKind == JsonValueKind.Array)
                {
                    foreach (var oElem in optionsElem.EnumerateArray())
                    {
                        q.Options.Add(new ParsedOption
                        {
                            Label = oElem.TryGetProperty("label", out var l) ? l.GetString() ?? "" : "",
                            Description = oElem.TryGetProperty("description", out var d) ? d.GetString() ?? "" : ""
                        });
                    }
                }

                questions.Add(q);
            }
        }

        return questions;
    }

    /// <summary>
    /// One block per question: the header in bold, the question text, and an italic hint for
    /// multi-select, with a blank line between questions. Headers and questions are HTML-escaped
    /// because the message is sent with the HTML parse mode.
    /// </summary>
    private string BuildQuestionText(List<ParsedQuestion> questions)
    {
        var sb = new System.Text.StringBuilder();

        for (int i = 0; i < questions.Count; i++)
        {
            if (i > 0) sb.AppendLine();

            var q = questions[i];
            sb.AppendLine($"<b>{EscapeHtml(q.Header)}</b>");
            sb.AppendLine(EscapeHtml(q.QuestionText));

            if (q.MultiSelect)
            {
                sb.AppendLine("<i>(select multiple)</i>");
            }
        }

        // Drops the trailing newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Same layout as BuildQuestionText without tags or escaping, for sending without a parse mode.
    /// </summary>
    private string BuildQuestionTextPlain(List<ParsedQuestion> questions)
    {
        var sb = new System.Text.StringBuilder();

        for (int i = 0; i < questions.Count; i++)
        {
            if (i > 0) sb.AppendLine();

            var q = questions[i];
            sb.AppendLine(q.Header);
            sb.AppendLine(q.QuestionText);

            if (q.MultiSelect)
            {
                sb.AppendLine("(select multiple)");
            }
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// "&amp;" is replaced first so the entities added next are not escaped again: "a&lt;b&amp;c"
    /// becomes "a&amp;lt;b&amp;amp;c". Quotes are left as they are.
    /// </summary>
    private static string EscapeHtml(string text)
    {
        return text
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;");
    }

    /// <summary>
    /// Lays each question's options out two per row, with a divider button between questions, and
    /// ends with one Continue button. Option buttons carry "q:&lt;question&gt;:&lt;option&gt;", the
    /// divider "sep:&lt;question&gt;", and Continue "c:&lt;message ID&gt;". With three options the
    /// rows hold options 0 and 1, then option 2. The whole keyboard is rebuilt from SelectedOptions
    /// after every tap, so selected options show a "✓ " prefix.
    /// </summary>
    private InlineKeyboardMarkup BuildQuestionKeyboard(PendingAskUserQuestion pending)
    {
        var rows = new List<List<InlineKeyboardButton>>();

        for (var qIdx = 0; qIdx < pending.Questions.Count; qIdx++)
        {
            // No divider goes before the first question, because rows is still empty then.
            if (rows.Count > 0)
            {
                rows.Add(new List<InlineKeyboardButton>
                {
                    InlineKeyboardButton.WithCallbackData("──────────", $"sep:{qIdx}")
                });
            }
            var q = pending.Questions[qIdx];
            pending.SelectedOptions.TryGetValue(qIdx, out var selected);
            selected ??= [];

            for (var oIdx = 0; oIdx < q.Options.Count; oIdx++)
            {
                var opt = q.Options[oIdx];
                var isSelected = selected.Contains(oIdx);
                var label = TruncateButtonLabel(
                    isSelected ? $"✓ {opt.Label}" : opt.Label);
                var cbData = $"q:{qIdx}:{oIdx}";

                var row = new List<InlineKeyboardButton>
                {
                    InlineKeyboardButton.WithCallbackData(label, cbData)
                };

                // When a second option exists, it joins this row and the index is advanced past
                // it.
                if (oIdx + 1 < q.Options.Count)
                {
                    var next = q.Options[oIdx + 1];
                    var nextSelected = selected.Contains(oIdx + 1);
                    var nextLabel = TruncateButtonLabel(
                        nextSelected ? $"✓ {next.Label}" : next.Label);
                    var nextCb = $"q:{qIdx}:{oIdx + 1}";
                    row.Add(InlineKeyboardButton.WithCallbackData(nextLabel, nextCb));
                    oIdx++;
                }

                rows.Add(row);
            }
        }

        rows.Add(new List<InlineKeyboardButton>
        {
            InlineKeyboardButton.WithCallbackData(
                "▶ " + "Continue".Translate(),
                $"c:{pending.MessageId}")
        });

        return new InlineKeyboardMarkup(rows);
    }

    /// <summary>
    /// Labels over 64 characters keep their first 61 and gain "...": a 70-character label becomes
    /// 64 characters.
    /// </summary>
    private static string TruncateButtonLabel(string label)
    {
        const int maxLabelChars = 64;
        return label.Length <= maxLabelChars
            ? label
            : label[..(maxLabelChars - 3)] + "...";
    }

    /// <summary>
    /// Routes a button press by its data prefix. Dividers are answered at once. Other presses need
    /// the Telegram chat's current mapping, so they act on whichever chat that Telegram chat is
    /// mapped to now. Unknown prefixes are just answered.
    /// </summary>
    private async Task HandleCallbackQueryAsync(ITelegramBotClient bot, CallbackQuery callbackQuery, CancellationToken cancellationToken)
    {
        var data = callbackQuery.Data;
        if (string.IsNullOrEmpty(data))
            return;

        if (data.StartsWith("sep:"))
        {
            try
            {
                await bot.AnswerCallbackQuery(callbackQuery.Id, cancellationToken: cancellationToken);
            }
            catch { }
            return;
        }

        var telegramChatId = callbackQuery.Message?.Chat.Id;
        if (telegramChatId is 0 or null)
            return;

        // Without a mapping the press can't be tied to a chat, so it is acknowledged and ignored.
        var mapping = await _database!.GetMappingByTelegramChatIdAsync(telegramChatId.Value);
        if (mapping == null)
        {
            try
            {
                await bot.AnswerCallbackQuery(callbackQuery.Id, cancellationToken: cancellationToken);
            }
            catch { }
            return;
        }

        var chatId = mapping.CyririoChatId;
        var telegramUserId = callbackQuery.From.Id;

        if (data.StartsWith("q:"))
        {
            await HandleQuestionOptionCallbackAsync(bot, callbackQuery.Id, telegramChatId.Value, chatId, data, cancellationToken);
        }
        else if (data.StartsWith("c:"))
        {
            await HandleContinueCallbackAsync(bot, callbackQuery.Id, telegramChatId.Value, chatId, data, cancellationToken);
        }
        else if (data.StartsWith("skill:"))
        {
            await HandleSkillCallbackAsync(bot, callbackQuery.Id, telegramChatId.Value, telegramUserId, data, cancellationToken);
        }
        else
        {
            try
            {
                await bot.AnswerCallbackQuery(callbackQuery.Id, cancellationToken: cancellationToken);
            }
            catch { }
        }
    }

    /// <summary>
    /// Toggles one option of the pending question and redraws the keyboard. Data that does not
    /// parse as "q:&lt;int&gt;:&lt;int&gt;", or indexes outside the pending question, end here
    /// without changes.
    /// </summary>
    private async Task HandleQuestionOptionCallbackAsync(
        ITelegramBotClient bot,
        string callbackQueryId,
        long telegramChatId,
        int chatId,
        string data,
        CancellationToken cancellationToken)
    {
        if (!_pendingQuestions.TryGetValue(chatId, out var pending))
            return;

        var parts = data.Split(':');
        if (parts.Length != 3)
            return;

        if (!int.TryParse(parts[1], out var questionIndex) || !int.TryParse(parts[2], out var optionIndex))
            return;

        if (questionIndex < 0 || questionIndex >= pending.Questions.Count)
            return;

        if (optionIndex < 0 || optionIndex >= pending.Questions[questionIndex].Options.Count)
            return;

        var question = pending.Questions[questionIndex];

        if (!pending.SelectedOptions.ContainsKey(questionIndex))
        {
            pending.SelectedOptions[questionIndex] = new HashSet<int>();
        }

        var selected = pending.SelectedOptions[questionIndex];

        // Multi-select: each tap adds or removes that option.
        if (question.MultiSelect)
        {
            if (!selected.Remove(optionIndex))
            {
                selected.Add(optionIndex);
            }
        }
        else
        {
            // Single choice: with {1} selected, tapping 2 gives {2}, and tapping 2 again gives {}
            // so the answer can be cleared.
            if (selected.Contains(optionIndex) && selected.Count == 1)
            {
                selected.Clear();
            }
            else
            {
                selected.Clear();
                selected.Add(optionIndex);
            }
        }

        var newKeyboard = BuildQuestionKeyboard(pending);

        // The tap is acknowledged before the edit, so a slow or failed edit does not leave the
        // button spinning.
        try
        {
            await bot.AnswerCallbackQuery(callbackQueryId, cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to answer question option callback");
        }

        // "message is not modified" is ignored. A rate limit waits two seconds and retries once,
        // and other failures are logged. The selection is already stored, so a later tap redraws
        // it anyway.
        try
        {
            await _botClient!.EditMessageReplyMarkup(
                telegramChatId,
                pending.TelegramMessageId,
                newKeyboard,
                cancellationToken: cancellationToken);
        }
        catch (ApiRequestException ex) when (ex.ErrorCode == 400 && ex.Message.Contains("message is not modified"))
        {
        }
        catch (ApiRequestException ex) when (ex.ErrorCode == 429)
        {
            _logger.LogWarning("Telegram rate limit on keyboard edit. Waiting 2s.");
            await Task.Delay(2000, cancellationToken);
            try
            {
                await _botClient!.EditMessageReplyMarkup(
                    telegramChatId,
                    pending.TelegramMessageId,
                    newKeyboard,
                    cancellationToken: CancellationToken.None);
            }
            catch { }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to edit question keyboard for Telegram");
        }
    }

    /// <summary>
    /// Submits the pending answers to the chat's running session. A Continue button from an older
    /// question (different message ID) is only acknowledged. Every single-choice question must have
    /// a selection, while multi-select questions may be left empty. The tool message is then marked
    /// answered, the keyboard removed, the answer echoed to Telegram and the pending entry cleared.
    /// Finally the answer text is sent to the session.
    /// </summary>
    private async Task HandleContinueCallbackAsync(
        ITelegramBotClient bot,
        string callbackQueryId,
        long telegramChatId,
        int chatId,
        string data,
        CancellationToken cancellationToken)
    {
        if (!_pendingQuestions.TryGetValue(chatId, out var pending))
            return;

        var parts = data.Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[1], out var messageId))
            return;

        if (messageId != pending.MessageId)
        {
            try
            {
                await bot.AnswerCallbackQuery(callbackQueryId, cancellationToken: cancellationToken);
            }
            catch { }
            return;
        }

        // Lists single-choice questions with no selection; any entry shows the user an alert and
        // leaves the question open.
        var singleChoiceMissing = pending.Questions
            .Select((q, i) => new { Question = q, Index = i })
            .Where(x => !x.Question.MultiSelect)
            .Where(x => !pending.SelectedOptions.TryGetValue(x.Index, out var set) || set.Count == 0)
            .ToList();

        if (singleChoiceMissing.Count > 0)
        {
            try
            {
                await bot.AnswerCallbackQuery(
                    callbackQueryId,
                    "Please answer all required questions first",
                    showAlert: true,
                    cancellationToken: cancellationToken);
            }
            catch { }
            return;
        }

        try
        {
            await bot.AnswerCallbackQuery(callbackQueryId, cancellationToken: cancellationToken);
        }
        catch { }

        // Answers are keyed by question text, so two questions with identical text share one entry
        // and the later one wins. Multi-select labels are joined with commas in the set's
        // enumeration order.
        var answers = new Dictionary<string, string>();
        for (var i = 0; i < pending.Questions.Count; i++)
        {
            var question = pending.Questions[i];
            pending.SelectedOptions.TryGetValue(i, out var selected);

            if (selected == null || selected.Count == 0)
                continue;

            var selectedLabels = selected
                .Where(idx => idx >= 0 && idx < question.Options.Count)
                .Select(idx => question.Options[idx].Label);

            answers[question.QuestionText] = string.Join(",", selectedLabels);
        }

        // Reached when only multi-select questions exist and none has a selection: the question is
        // dropped without sending anything.
        if (answers.Count == 0)
        {
            _pendingQuestions.TryRemove(chatId, out _);
            return;
        }

        using var scope = _serviceScopeFactory.CreateScope();
        var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
        var instanceManager = scope.ServiceProvider.GetRequiredService<ClaudeCodeInstanceManager>();

        ChatMessage? originalMessage;
        try
        {
            originalMessage = chatService.GetMessageById(pending.MessageId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load question message {MessageId}", pending.MessageId);
            return;
        }

        if (originalMessage?.Content is not ToolUseContent toolContent || toolContent.Name != "AskUserQuestion")
        {
            _logger.LogWarning("Question message {MessageId} not found or invalid content type", pending.MessageId);
            return;
        }

        // The answer is sent into the session that asked the question, so a message without a
        // session ID cannot be answered.
        var sessionId = originalMessage.SessionId;
        if (string.IsNullOrEmpty(sessionId))
        {
            _logger.LogWarning("Question message {MessageId} has no session ID", pending.MessageId);
            return;
        }

        var answerText = BuildAnswerText(toolContent.Input, answers);

        // Stores the answers and an "answered" status inside the tool call's input and saves the
        // message, so other views of the chat see the question as answered.
        toolContent.Input["answers"] = new Dictionary<string, string>(answers);
        toolContent.Input["status"] = "answered";
        originalMessage.Content = toolContent;
        chatService.UpdateMessage(originalMessage);

        try
        {
            await _botClient!.EditMessageReplyMarkup(
                telegramChatId,
                pending.TelegramMessageId,
                replyMarkup: InlineKeyboardMarkup.Empty(),
                cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to remove question keyboard");
        }

        await SendMessageSafeAsync(telegramChatId, "✅ " + answerText);

        // Removed before the answer is sent, so a second Continue tap finds no pending question
        // and does nothing.
        _pendingQuestions.TryRemove(chatId, out _);

        await instanceManager.SendMessageAsync(
            chatId,
            answerText,
            sessionId,
            null,
            null,
            null
        );
    }

    /// <summary>
    /// Stores the skill named after "skill:" on the user's session, creating a session if needed.
    /// It then confirms with a toast on the button press. Empty names are ignored.
    /// </summary>
    private async Task HandleSkillCallbackAsync(
        ITelegramBotClient bot,
        string callbackQueryId,
        long telegramChatId,
        long telegramUserId,
        string data,
        CancellationToken cancellationToken)
    {
        var skillName = data.Substring("skill:".Length);

        if (string.IsNullOrEmpty(skillName))
            return;

        var session = await _database!.GetUserSessionAsync(telegramUserId)
            ?? new TelegramUserSession { TelegramUserId = telegramUserId };
        session.SelectedSkill = skillName;
        await _database.SaveUserSessionAsync(session);

        try
        {
            await bot.AnswerCallbackQuery(
                callbackQueryId,
                $"✅ {"Active skill set to".Translate()}: {skillName}",
                cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to answer skill callback");
        }
    }

    /// <summary>
    /// Builds the text sent back to the session, in the order the questions appear in the tool
    /// input. With question "Color?" answered "Red,Blue" this is "Color?\nRed,Blue", with each
    /// question and its answer on separate lines.
    /// </summary>
    private string BuildAnswerText(Dictionary<string, object?> toolInput, Dictionary<string, string> answers)
    {
        try
        {
            if (toolInput.TryGetValue("questions", out var questionsObj) && questionsObj is JsonElement questionsElem)
            {
                var lines = new List<string>();

                foreach (var qElem in questionsElem.EnumerateArray())
                {
                    var questionText = qElem.GetProperty("question").GetString();
                    if (questionText != null && answers.TryGetValue(questionText, out var answer))
                    {
                        lines.Add(questionText + "\n" + answer);
                    }
                }

                // If no question text in the input matches an answer key, only the answer values
                // are sent, one per line.
                return lines.Count > 0 ? string.Join("\n", lines) : string.Join("\n", answers.Select(kv => kv.Value));
            }

            // When the questions input is not a JSON element, each answer is written as "question:
            // answer".
            return string.Join("\n", answers.Select(kv => $"{kv.Key}: {kv.Value}"));
        }
        catch { }

        // Reached when reading the JSON throws, for example an entry without a "question"
        // property; only the answer values are sent.
        return string.Join("\n", answers.Select(kv => kv.Value));
    }

    /// <summary>
    /// Creates the chat's edit worker on first use, bound to the Telegram chat ID given at that
    /// moment.
    /// </summary>
    private void EnqueueToolBatchEdit(long telegramChatId, int chatId, int messageId, string text)
    {
        var queue = _updateQueues.GetOrAdd(chatId, _ => new TelegramUpdateQueue(telegramChatId, this));
        queue.EnqueueEdit(messageId, text);
    }

    /// <summary>
    /// Starts at most one typing loop per chat; further calls while one exists do nothing.
    /// </summary>
    private void StartTypingIndicator(long telegramChatId, int chatId)
    {
        if (_typingTimers.ContainsKey(chatId))
            return;

        var cts = new CancellationTokenSource();
        _typingTimers[chatId] = cts;
        _ = RunTypingIndicatorLoopAsync(telegramChatId, cts.Token);
    }

    /// <summary>
    /// Cancelling ends the loop at its next delay; removing the entry lets a later start create a
    /// new loop.
    /// </summary>
    private void StopTypingIndicator(int chatId)
    {
        if (_typingTimers.TryRemove(chatId, out var cts))
        {
            cts.Cancel();
        }
    }

    /// <summary>
    /// Telegram shows the typing status for only a few seconds, so it is resent every four seconds
    /// until cancelled. A failed send is ignored and the loop keeps going. Only cancelling the
    /// delay ends it normally.
    /// </summary>
    private async Task RunTypingIndicatorLoopAsync(long telegramChatId, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (_botClient != null)
                {
                    try
                    {
                        // Uses no cancellation token, so a stop during this call still lets the
                        // request finish; the loop exits at the next delay.
                        await _botClient.SendChatAction(telegramChatId, ChatAction.Typing, cancellationToken: CancellationToken.None);
                    }
                    catch (Exception)
                    {
                    }
                }

                await Task.Delay(4000, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Typing indicator loop ended unexpectedly");
        }
    }

    /// <summary>
    /// Relays assistant text, or, when there is no text, the thinking text if ShowThinking is on,
    /// shown in italics. Text identical to the last one relayed for this chat in this run is
    /// skipped. Markdown is converted to Telegram HTML and sent in chunks.
    /// </summary>
    private async Task SendAssistantMessageAsync(long telegramChatId, int chatId, ChatMessage message)
    {
        if (message.Content is not AssistantMessageContent assistantContent)
            return;

        var text = assistantContent.Content;
        var isThinking = false;

        if (string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(assistantContent.Thinking))
        {
            if (!_config!.ShowThinking) return;
            text = assistantContent.Thinking;
            isThinking = true;
        }

        if (string.IsNullOrEmpty(text))
            return;

        // Compares the whole text with the previous relay for this chat; the cache is cleared when
        // a processing run starts.
        if (_lastAssistantText.TryGetValue(chatId, out var lastCached) && lastCached == text)
            return;

        _lastAssistantText[chatId] = text;

        var telegramText = TelegramMarkdownConverter.ToTelegramHtml(text);
        if (isThinking)
        {
            telegramText = $"<i>{telegramText}</i>";
        }

        await SendLongMessageAsync(_botClient!, telegramChatId, telegramText,
            ParseMode.Html, CancellationToken.None);
    }

    /// <summary>
    /// Sends one message and never throws. A rate limit waits two seconds and retries once through
    /// the HTML-fallback path. A 403, returned when the bot has no access to the chat, is logged,
    /// and other errors are logged too.
    /// </summary>
    private async Task SendMessageSafeAsync(long telegramChatId, string text, ParseMode? parseMode = null)
    {
        try
        {
            if (_botClient == null)
                return;

            if (parseMode.HasValue)
            {
                await _botClient.SendMessage(telegramChatId, text, parseMode.Value, cancellationToken: CancellationToken.None);
            }
            else
            {
                await _botClient.SendMessage(telegramChatId, text, ParseMode.None, cancellationToken: CancellationToken.None);
            }
        }
        catch (ApiRequestException ex) when (ex.ErrorCode == 429)
        {
            _logger.LogWarning("Telegram rate limit hit for send. Waiting before retry.");
            await Task.Delay(2000);
            try
            {
                await SendMessageWithFallbackAsync(_botClient!, telegramChatId, text, parseMode, CancellationToken.None);
            }
            catch (Exception ex2)
            {
                _logger.LogWarning(ex2, "Failed to send Telegram message after retry");
            }
        }
        catch (ApiRequestException ex) when (ex.ErrorCode == 403)
        {
            _logger.LogWarning("Telegram bot lost access to chat {ChatId}", telegramChatId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send Telegram message");
        }
    }

    /// <summary>
    /// Sends plain text and passes the sent message to onSent. On failure onSent is not called, so
    /// a tool batch keeps no message ID and its next render sends a new message.
    /// </summary>
    private async Task SendMessageWithResultSafeAsync(long telegramChatId, string text, Action<Message> onSent)
    {
        try
        {
            if (_botClient == null)
                return;

            var sent = await _botClient.SendMessage(telegramChatId, text, ParseMode.None, cancellationToken: CancellationToken.None);
            onSent(sent);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send Telegram message");
        }
    }

    /// <summary>
    /// Plain-text variant: no parse mode, so no HTML fallback is needed.
    /// </summary>
    private async Task SendLongMessageAsync(ITelegramBotClient bot, long telegramChatId, string text, CancellationToken cancellationToken)
    {
        await SendLongMessageAsync(bot, telegramChatId, text, null, cancellationToken);
    }

    /// <summary>
    /// Splits text longer than 4000 characters, below Telegram's 4096-character message limit. Each
    /// cut is at the last newline at or before index 4000, else the last space, else exactly 4000.
    /// With a newline at index 3900, the first chunk is 3900 characters, and the rest starts after
    /// the whitespace trimmed off. Send failures other than parse errors reach the caller.
    /// </summary>
    private async Task SendLongMessageAsync(ITelegramBotClient bot, long telegramChatId, string text, ParseMode? parseMode, CancellationToken cancellationToken)
    {
        const int maxLength = 4000;

        if (text.Length <= maxLength)
        {
            await SendMessageWithFallbackAsync(bot, telegramChatId, text, parseMode, cancellationToken);
            return;
        }

        var chunks = new List<string>();
        var remaining = text;

        while (remaining.Length > 0)
        {
            if (remaining.Length <= maxLength)
            {
                chunks.Add(remaining);
                break;
            }

            // A separator at index 0 would give an empty chunk, so it counts as not found.
            var splitIndex = remaining.LastIndexOf('\n', maxLength);
            if (splitIndex <= 0)
                splitIndex = remaining.LastIndexOf(' ', maxLength);
            if (splitIndex <= 0)
                splitIndex = maxLength;

            chunks.Add(remaining[..splitIndex]);
            remaining = remaining[splitIndex..].TrimStart();
        }

        foreach (var chunk in chunks)
        {
            await SendMessageWithFallbackAsync(bot, telegramChatId, chunk, parseMode, cancellationToken);
        }
    }

    /// <summary>
    /// Without a parse mode it sends plain text directly. With one, a 400 response whose message
    /// mentions parsing or "Bad Request" is retried once as plain text, so a chunk whose HTML was
    /// cut mid-tag still arrives with its tags shown literally.
    /// </summary>
    private async Task SendMessageWithFallbackAsync(
        ITelegramBotClient bot,
        long telegramChatId,
        string text,
        ParseMode? parseMode,
        CancellationToken cancellationToken)
    {
        if (!parseMode.HasValue)
        {
            await bot.SendMessage(telegramChatId, text, cancellationToken: cancellationToken);
            return;
        }

        try
        {
            await bot.SendMessage(telegramChatId, text, parseMode.Value, cancellationToken: cancellationToken);
        }
        catch (ApiRequestException ex) when (ex.ErrorCode == 400 && (ex.Message.Contains("can't parse") || ex.Message.Contains("Bad Request")))
        {
            _logger.LogDebug("Telegram HTML parse failed, sending as plain text");
            await bot.SendMessage(telegramChatId, text, cancellationToken: cancellationToken);
        }
    }

    /// <summary>
    /// Asks the instance manager, from a fresh scope, to stop whatever is running for the chat.
    /// </summary>
    private async Task StopChatAsync(int chatId)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        var instanceManager = scope.ServiceProvider.GetRequiredService<ClaudeCodeInstanceManager>();
        await instanceManager.StopInstanceAsync(chatId);
    }

    /// <summary>
    /// Used for chat links. A blank setting falls back to a local development address, and a
    /// trailing slash is removed so "{url}/{id}" has no double slash.
    /// </summary>
    private string GetWebUrl()
    {
        var webUrl = _config?.WebUrl;
        if (string.IsNullOrWhiteSpace(webUrl))
            webUrl = "http://localhost:5173";
        return webUrl.TrimEnd('/');
    }

    /// <summary>
    /// Polling errors are logged only, with API errors labelled separately from other failures.
    /// </summary>
    private Task HandlePollingErrorAsync(ITelegramBotClient bot, Exception exception, CancellationToken cancellationToken)
    {
        var errorMessage = exception is ApiRequestException apiEx
            ? $"Telegram API error: {apiEx.Message}"
            : $"Telegram polling error: {exception.Message}";

        _logger.LogError(exception, errorMessage);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the bot, saves the new settings and connects again only if they are enabled with a
    /// token. The save must come first because StartBotAsync reads the token from _config. Unlike
    /// StartAsync, this awaits the connection attempt.
    /// </summary>
    public async Task RestartAsync(TelegramBotConfig newConfig)
    {
        lock (_lifecycleLock)
        {
            StopBot();
        }

        await SaveConfigAsync(newConfig);

        if (newConfig.Enabled && !string.IsNullOrWhiteSpace(newConfig.BotToken))
        {
            await StartBotAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// One pending edit: the Telegram message to change and its full new text.
    /// </summary>
    private record PendingToolEdit(int MessageId, string Text);

    /// <summary>
    /// Per-chat worker that merges bursts of tool-batch edits. Only the latest edit is kept. The
    /// worker waits for a signal, pauses 250 ms, takes the latest edit and keeps at least one
    /// second between API calls. Five edits within 100 ms become one API call with the last text,
    /// and the leftover signals wake the worker to find nothing and loop.
    /// </summary>
    private class TelegramUpdateQueue : IDisposable
    {
        private readonly System.Threading.Lock _editLock = new();
        /// <summary>
        /// Counts wake-ups with no practical cap; extra releases only cause empty passes of the
        /// loop.
        /// </summary>
        private readonly SemaphoreSlim _signal = new(0, int.MaxValue);
        private readonly CancellationTokenSource _cts = new();
        private readonly Task _workerTask;

        /// <summary>
        /// Overwritten by each EnqueueEdit, so an edit not yet sent is replaced rather than queued
        /// behind the newer one.
        /// </summary>
        private PendingToolEdit? _latestEdit;
        private DateTime _lastApiCall = DateTime.MinValue;
        private readonly long _telegramChatId;
        private readonly TelegramService _service;

        public TelegramUpdateQueue(long telegramChatId, TelegramService service)
        {
            _telegramChatId = telegramChatId;
            _service = service;
            // The worker starts as soon as the queue is built and runs until Dispose cancels it.
            _workerTask = RunAsync(_cts.Token);
        }

        public void EnqueueEdit(int messageId, string text)
        {
            lock (_editLock)
            {
                _latestEdit = new PendingToolEdit(messageId, text);
            }

            try { _signal.Release(); } catch (SemaphoreFullException) { }
        }

        private async Task RunAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Blocks until an edit has been enqueued or Dispose releases the signal.
                    await _signal.WaitAsync(cancellationToken);

                    // The pause lets a burst of rapid tool updates collapse into the one edit
                    // taken below.
                    await Task.Delay(250, cancellationToken);

                    PendingToolEdit? edit;
                    lock (_editLock)
                    {
                        edit = _latestEdit;
                        _latestEdit = null;
                    }

                    if (edit == null)
                        continue;

                    // Sets the one-second minimum gap between edits sent by this queue.
                    await ThrottleAsync(cancellationToken);

                    try
                    {
                        await _service._botClient!.EditMessageText(
                            _telegramChatId,
                            edit.MessageId,
                            edit.Text,
                            ParseMode.None,
                            cancellationToken: CancellationToken.None);
                    }
                    catch (ApiRequestException ex) when (ex.ErrorCode == 400 && ex.Message.Contains("message is not modified"))
                    {
                    }
                    catch (ApiRequestException ex) when (ex.ErrorCode == 429)
                    {
                        // The rate-limited edit is not retried; the next enqueued edit carries
                        // newer text anyway.
                        _service._logger.LogWarning("Telegram rate limit on tool batch edit. Waiting 2s.");
                        await Task.Delay(2000, cancellationToken);
                    }
                    catch (ApiRequestException ex) when (ex.ErrorCode == 403)
                    {
                        // Without access to the chat no further edit can succeed, so the worker
                        // stops.
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        _service._logger.LogWarning(ex, "Failed to edit tool batch message for Telegram");
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Waits out the rest of a one-second gap since the previous call: if the last call was 300
        /// ms ago it waits 700 ms. The MinValue start means the first call never waits. The time is
        /// recorded before the edit is made.
        /// </summary>
        private async Task ThrottleAsync(CancellationToken cancellationToken)
        {
            var elapsed = (DateTime.UtcNow - _lastApiCall).TotalMilliseconds;
            const double minIntervalMs = 1000;

            if (elapsed < minIntervalMs)
            {
                var delay = (int)minIntervalMs - (int)elapsed;
                await Task.Delay(delay, cancellationToken);
            }

            _lastApiCall = DateTime.UtcNow;
        }

        /// <summary>
        /// Cancels the worker and releases the signal so a worker blocked on WaitAsync wakes up. It
        /// waits up to three seconds for it to finish before disposing the primitives.
        /// </summary>
        public void Dispose()
        {
            _cts.Cancel();
            _signal.Release();
            try { _workerTask?.Wait(TimeSpan.FromSeconds(3)); } catch { }
            _cts.Dispose();
            _signal.Dispose();
        }
    }

    /// <summary>
    /// Same teardown as StopAsync, then disposes every per-chat typing source, edit queue and
    /// semaphore still held and clears the remaining caches.
    /// </summary>
    public void Dispose()
    {
        StopBot();
        UnsubscribeFromEvents();
        _database?.Dispose();

        foreach (var cts in _typingTimers.Values)
            cts.Dispose();
        _typingTimers.Clear();
        _toolBatches.Clear();
        _pendingQuestions.Clear();

        foreach (var queue in _updateQueues.Values)
            queue.Dispose();
        _updateQueues.Clear();

        foreach (var sem in _chatSemaphores.Values)
            sem.Dispose();
        _chatSemaphores.Clear();

        _lastAssistantText.Clear();
    }
}
