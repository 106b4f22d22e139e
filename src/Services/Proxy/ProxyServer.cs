/*
 * Runs a local HTTP server on a loopback port that forwards chat requests to an upstream endpoint
 * chosen per named environment and records forwarded calls. StartAsync builds and starts the
 * server and reads back its bound port. Each chat POST goes through HandleProxyRequest. It
 * resolves the endpoint and an optional outbound proxy from the environment's variables. It then
 * either hands off to HandleDeepSeekRequest or picks a converter, forwards the body, and relays
 * the reply, line by line when streaming. Finally it writes a ProxyRequestLog to ProxyDatabase
 * and, when tokens were reported, updates stats and broadcasts in the background. Model-list GETs
 * are relayed without conversion or logging.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Code.Services.Proxy.Converters;
using Code.Services.Proxy.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Code.Services.Proxy;
using ProxyEndpoint = Code.Data.ProxyEndpoint;

namespace Code.Services.Proxy;

/// <summary>
/// Run by the host through StartAsync and StopAsync. Port and IsActive report what StartAsync
/// managed to set up.
/// </summary>
public class ProxyServer : IHostedService, IProxyPortProvider
{
    /// <summary>
    /// Null until StartAsync builds it. StopAsync disposes it only when it was set.
    /// </summary>
    private WebApplication? _app;
    private readonly ProxyDatabase _proxyDatabase;
    private readonly IProxyStatsService _proxyStatsService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ProxyServer> _logger;
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// Null until the started server reports a URL. Because port 0 is requested, this holds the
    /// port actually assigned when listening began.
    /// </summary>
    private int? _port;
    /// <summary>
    /// Set only by UpdateActiveStatus, so it is true exactly when a port was read.
    /// </summary>
    private bool _isActive;

    public int? Port => _port;
    public bool IsActive => _isActive;

    public ProxyServer(
        ProxyDatabase proxyDatabase,
        IProxyStatsService proxyStatsService,
        IHttpClientFactory httpClientFactory,
        IServiceScopeFactory scopeFactory,
        ILogger<ProxyServer> logger)
    {
        _proxyDatabase = proxyDatabase;
        _proxyStatsService = proxyStatsService;
        _httpClientFactory = httpClientFactory;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Initialized before the server accepts requests, because forwarded requests write
            // their logs to this database.
            _proxyDatabase.Initialize();

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = Array.Empty<string>(),
                ContentRootPath = Directory.GetCurrentDirectory(),
            });

            builder.WebHost.ConfigureKestrel(options =>
            {
                // Port 0 lets the OS choose any free port, and loopback keeps the server reachable
                // from this machine only. The real port must therefore be read back after start.
                options.Listen(IPAddress.Loopback, 0);
            });

            // Removes the inner host's logging providers so its framework logs stay quiet; this
            // class reports through the injected _logger instead.
            builder.Services.AddLogging(logging => logging.ClearProviders());

            _app = builder.Build();

            // Both chat routes share one handler. The remaining path later decides the upstream
            // path and, on the DeepSeek branch, which converter method runs. A chatId that isn't
            // an integer fails parameter binding before the handler runs.
            _app.MapPost("{environmentName}/{chatId}/v1/messages", HandleProxyRequest);
            _app.MapPost("{environmentName}/{chatId}/v1/chat/completions", HandleProxyRequest);
            _app.MapGet("{environmentName}/{chatId}/v1/models", HandleModelsRequest);

            await _app.StartAsync(cancellationToken);
            
            var addresses = _app.Urls;
            if (addresses.Any())
            {
                var url = addresses.First();
                var uri = new Uri(url);
                _port = uri.Port;
                _logger.LogInformation("Internal proxy server started on port {Port}", _port);
            }
            else
            {
                _logger.LogWarning("Internal proxy server started but no URL was assigned");
            }

            // Also runs when no URL was found, which leaves IsActive false.
            UpdateActiveStatus();
        }
        catch (Exception ex)
        {
            // Not rethrown, so the hosting app keeps starting even if this server never listens.
            _logger.LogError(ex, "Failed to start internal proxy server");
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_app != null)
        {
            _logger.LogInformation("Stopping internal proxy server on port {Port}", _port);
            // Stops the listener. _port and _isActive keep their last values.
            await _app.DisposeAsync();
        }
    }

    private void UpdateActiveStatus()
    {
        _isActive = _port.HasValue;
    }

    private ProxyEndpoint? ResolveFromEnvironment(string environmentName)
    {
        try
        {
            using var envScope = _scopeFactory.CreateScope();
            var envService = envScope.ServiceProvider.GetService<EnvironmentService>();
            if (envService == null)
                return null;
            
            var resolved = envService.ResolveVariables(environmentName);
            
            var proxyType = "anthropic";
            // The brand-specific key is tried first and MELREVEX_PROXY_TYPE second. A value such
            // as "OpenAI" becomes "openai". An absent or empty value keeps the default
            // "anthropic".
            var proxyTypeKey = BrandService.Current.CurrentBrand.GetEnvVarName("PROXY_TYPE");
            if (resolved.TryGetValue(proxyTypeKey, out var pt)
                || resolved.TryGetValue("MELREVEX_PROXY_TYPE", out pt))
            {
                if (!string.IsNullOrEmpty(pt))
                    proxyType = pt.ToLowerInvariant();
            }
            
            if (!resolved.TryGetValue("ANTHROPIC_BASE_URL", out var anthropicUrl) || string.IsNullOrEmpty(anthropicUrl))
                return null;
            
            return new ProxyEndpoint
            {
                BaseUrl = anthropicUrl.TrimEnd('/'),
                ProviderType = proxyType,
                Name = $"Environment: {environmentName}",
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to resolve environment {EnvironmentName}", environmentName);
            return null;
        }
    }

    /// <summary>
    /// Chooses the outbound proxy in this order: the environment's HTTPS_PROXY, then its
    /// HTTP_PROXY, then the same two process environment variables. Errors while resolving the
    /// environment are swallowed and fall through to the process variables. May return null or an
    /// empty string, and callers treat both as no proxy.
    /// </summary>
    private string? GetHttpProxy(string environmentName)
    {
        try
        {
            using var envScope = _scopeFactory.CreateScope();
            var envService = envScope.ServiceProvider.GetService<EnvironmentService>();
            if (envService != null)
            {
                var resolved = envService.ResolveVariables(environmentName);
                if (resolved.TryGetValue("HTTPS_PROXY", out var httpsProxy) && !string.IsNullOrEmpty(httpsProxy))
                    return httpsProxy;
                if (resolved.TryGetValue("HTTP_PROXY", out var httpProxy) && !string.IsNullOrEmpty(httpProxy))
                    return httpProxy;
            }
        }
        catch
        {
        }
        
        var httpsProxyEnv = Environment.GetEnvironmentVariable("HTTPS_PROXY");
        if (!string.IsNullOrEmpty(httpsProxyEnv))
            return httpsProxyEnv;
        var httpProxyEnv = Environment.GetEnvironmentVariable("HTTP_PROXY");
        return httpProxyEnv;
    }

    /// <summary>
    /// Handles both chat routes. When no endpoint resolves it answers 503 without logging.
    /// Otherwise it reads the body, fills the log, and either delegates or converts and forwards
    /// the request itself. Any exception is logged with the status set at that moment, and a 502
    /// JSON error is written only if the response hasn't started.
    /// </summary>
    private async Task HandleProxyRequest(HttpContext context, string environmentName, int chatId)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // First 8 hex characters of a hyphen-free GUID, such as "3f2a9c1b". Ties the log entry to
        // the warning logged on failure.
        var requestId = Guid.NewGuid().ToString("N")[..8];

        var endpoint = ResolveFromEnvironment(environmentName);

        if (endpoint == null)
        {
            context.Response.StatusCode = 503;
            await context.Response.WriteAsync("No API endpoint configured. Set ANTHROPIC_BASE_URL in your environment.".Translate());
            return;
        }

        var log = new ProxyRequestLog
        {
            RequestId = requestId,
            ChatId = chatId,
            EnvironmentName = environmentName,
            Timestamp = DateTime.UtcNow,
            ProviderType = endpoint.ProviderType,
        };

        // Resolved before the try so both the DeepSeek path and the direct path use the same
        // proxy.
        var httpProxyUrl = GetHttpProxy(environmentName);

        try
        {
            // Buffering allows the body to be read here and rewound to position 0, so later
            // readers of Request.Body start from the beginning.
            context.Request.EnableBuffering();
            var reader = new StreamReader(context.Request.Body);
            var rawBody = await reader.ReadToEndAsync();
            context.Request.Body.Position = 0;

            // SerializeHeaders drops Authorization and X-Api-Key before the headers are stored.
            log.RequestHeaders = SerializeHeaders(context.Request.Headers);

            try
            {
                // Best effort. A body that isn't JSON, or whose model or messages have other
                // types, throws into the empty catch. Fields not read yet keep their defaults, and
                // the request is still forwarded.
                using var doc = JsonDocument.Parse(rawBody);
                if (doc.RootElement.TryGetProperty("model", out var modelProp))
                    log.Model = modelProp.GetString() ?? string.Empty;
                if (doc.RootElement.TryGetProperty("messages", out var msgs))
                    log.MessagesCount = msgs.GetArrayLength();
            }
            catch
            {
            }

            // Streaming is detected by matching these two literal spellings in the raw text. The
            // flag decides whether a 200 reply is relayed line by line.
            log.IsStreaming = rawBody.Contains("\"stream\":true") || rawBody.Contains("\"stream\": true");

            var type = ParseProviderType(endpoint.ProviderType);

            // Both DeepSeek kinds skip the converters below. HandleDeepSeekRequest sends the
            // request and completes and stores the log itself.
            if (type == ProviderType.DeepSeek || type == ProviderType.AnthropicDeepSeek)
            {
                await HandleDeepSeekRequest(context, endpoint, rawBody, log, chatId, type, stopwatch, httpProxyUrl);
                return;
            }

            var converter = ResolveConverter(type);
            // The converter returns the body to send upstream plus a note on the conversion. The
            // log keeps this upstream body, not the client's raw body.
            var (upstreamBody, conversionLog) = converter.ConvertRequest(rawBody, log.Model);

            log.RequestBody = upstreamBody;
            log.ConversionLog = conversionLog;

            // Removes the route prefix so only the protocol path reaches the converter. For
            // example, "/dev/42/v1/messages" becomes "/v1/messages".
            var incomingPath = context.Request.Path.Value ?? "";
            var routePrefix = $"/{environmentName}/{chatId}";
            if (incomingPath.StartsWith(routePrefix))
                incomingPath = incomingPath.Substring(routePrefix.Length);

            var upstreamUrl = converter.BuildUpstreamUrl(endpoint.BaseUrl, incomingPath);
            log.ConversionLog += $" → {upstreamUrl}";

            // With a proxy URL, a handler and client are built for this request, and the finally
            // below disposes the handler. Otherwise the named factory client is used. An
            // unparsable proxy URL throws here and ends in the 502 path.
            HttpClientHandler? perEnvHandler = null;
            HttpClient client;
            if (!string.IsNullOrEmpty(httpProxyUrl))
            {
                var proxyUri = new Uri(httpProxyUrl);
                perEnvHandler = new HttpClientHandler
                {
                    Proxy = new WebProxy(proxyUri),
                    UseProxy = true,
                };
                client = new HttpClient(perEnvHandler);
            }
            else
            {
                client = _httpClientFactory.CreateClient("ProxyClient");
            }

            try
            {
                // No client-side timeout, so long streamed replies aren't cut off by the client.
                client.Timeout = Timeout.InfiniteTimeSpan;
                using var requestMessage = new HttpRequestMessage(HttpMethod.Post, upstreamUrl);

                var headersToForward = converter.GetHeadersToForward();
                // Only headers the converter lists are copied. Host and Content-Length are always
                // skipped because the outgoing request sets its own. Content headers can't be
                // added to requestMessage.Headers, so the body's content type comes from the
                // StringContent.
                foreach (var header in context.Request.Headers)
                {
                    if (header.Key.Equals("Host", StringComparison.OrdinalIgnoreCase) ||
                        header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (headersToForward.Contains(header.Key))
                        requestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
                }

                requestMessage.Content = new StringContent(upstreamBody, Encoding.UTF8, "application/json");

                // ResponseHeadersRead returns once headers arrive, so a streamed body can be
                // relayed while it is still being produced.
                using var response = await client.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead);

                log.StatusCode = (int)response.StatusCode;

                // Headers and status are set before any body write, because they are fixed once
                // the response starts.
                CopyResponseHeaders(response, context.Response);
                context.Response.StatusCode = log.StatusCode;

                // Only a streaming request answered with 200 is relayed line by line. Error
                // replies to streaming requests are read whole, so their JSON can be parsed below.
                if (log.IsStreaming && log.StatusCode == 200)
                {
                    await StreamResponseWithTokenExtraction(response, log, context, converter);
                }
                else
                {
                    var responseBody = await response.Content.ReadAsStringAsync();
                    log.ResponseBody = responseBody;
                    log.ResponseHeaders = SerializeResponseHeaders(response.Headers, response.Content.Headers);
                    
                    var usage = converter.ExtractUsage(responseBody);
                    if (usage != null)
                    {
                        log.PromptTokens = usage.PromptTokens;
                        log.CompletionTokens = usage.CompletionTokens;
                        log.TotalTokens = usage.TotalTokens;
                        log.CacheReadTokens = usage.CacheReadTokens;
                        log.CacheWriteTokens = usage.CacheWriteTokens;
                    }
                    
                    // No ContentType is set here; the client gets the Content-Type copied from
                    // upstream.
                    await context.Response.WriteAsync(responseBody);
                }

                stopwatch.Stop();
                log.DurationMs = (int)stopwatch.ElapsedMilliseconds;

                // For 400 and above, a body like {"error":{"message":"bad model"}} replaces "HTTP
                // 400" with "bad model" and stores the whole error object as details. A body that
                // isn't JSON keeps the generic message.
                if (log.StatusCode >= 400)
                {
                    log.IsError = true;
                    log.ErrorMessage = $"HTTP {log.StatusCode}";
                    if (!string.IsNullOrEmpty(log.ResponseBody))
                    {
                        try
                        {
                            using var errDoc = JsonDocument.Parse(log.ResponseBody);
                            if (errDoc.RootElement.TryGetProperty("error", out var errEl))
                            {
                                if (errEl.TryGetProperty("message", out var errMsg))
                                    log.ErrorMessage = errMsg.GetString() ?? log.ErrorMessage;
                                log.ErrorDetails = errEl.GetRawText();
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                _proxyDatabase.LogRequest(log);
                
                // Stats and broadcast run unawaited, and only when tokens were reported. The
                // client response is already written by this point.
                if (log.TotalTokens > 0)
                {
                    _ = BroadcastRequestStatsAsync(chatId, log);
                }
            }
            finally
            {
                // Runs whether or not sending succeeded. It is null when the factory client was
                // used.
                perEnvHandler?.Dispose();
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            log.DurationMs = (int)stopwatch.ElapsedMilliseconds;
            log.IsError = true;
            // Records whatever status was set when the failure happened, before the 502 below
            // replaces it. For example, it is 200 if nothing had been set yet, or the upstream
            // status if headers were already copied.
            log.StatusCode = context.Response.StatusCode;
            log.ErrorMessage = ex.Message;
            log.ErrorDetails = ex.StackTrace ?? string.Empty;

            _logger.LogWarning(ex, "Proxy error for request {RequestId}", requestId);

            // Once the body has started, status and headers are already sent, so the failure can
            // only be logged, not reported to the client.
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = 502;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(new
                {
                    error = new { type = "proxy_error", message = "Proxy error:".Translate() + " " + ex.Message }
                }));
            }

            _proxyDatabase.LogRequest(log);
        }
    }

    /// <summary>
    /// Runs ProxyAnthropicProtocolAsync for paths containing /v1/messages and
    /// ProxyOpenAiProtocolAsync otherwise. Both receive the HttpContext, and the status is read
    /// from context.Response after the call rather than from the result. Cache token counts and
    /// error details aren't filled on this path. Exceptions propagate to HandleProxyRequest's
    /// catch, which records them.
    /// </summary>
    private async Task HandleDeepSeekRequest(
        HttpContext context, ProxyEndpoint endpoint, string rawBody,
        ProxyRequestLog log, int chatId, ProviderType providerType,
        System.Diagnostics.Stopwatch stopwatch, string? httpProxyUrl)
    {
        var isAnthropicProtocol = context.Request.Path.Value?.Contains("/v1/messages") == true;
        // The converter gets the database path, the shared client factory, and the outbound proxy
        // chosen for this environment.
        var deepSeekConverter = new DeepSeekProtocolConverter(
            _scopeFactory.CreateScope().ServiceProvider.GetRequiredService<ILogger<DeepSeekProtocolConverter>>(),
            _proxyDatabase.DbPath) { HttpClientFactory = _httpClientFactory, HttpProxyUrl = httpProxyUrl };
        ProxyResult result;

        if (isAnthropicProtocol)
        {
            result = await deepSeekConverter.ProxyAnthropicProtocolAsync(
                context, endpoint, rawBody, log.Model, context.RequestAborted);
        }
        else
        {
            result = await deepSeekConverter.ProxyOpenAiProtocolAsync(
                context, endpoint, rawBody, log.Model, context.RequestAborted);
        }

        stopwatch.Stop();
        log.DurationMs = (int)stopwatch.ElapsedMilliseconds;
        log.StatusCode = context.Response.StatusCode;
        log.ConversionLog = result.ConversionLog;
        log.PromptTokens = result.PromptTokens;
        log.CompletionTokens = result.CompletionTokens;
        log.TotalTokens = result.TotalTokens;

        if (log.StatusCode >= 400)
        {
            log.IsError = true;
            log.ErrorMessage = $"HTTP {log.StatusCode}";
        }

        _proxyDatabase.LogRequest(log);

        if (log.TotalTokens > 0)
            _ = BroadcastRequestStatsAsync(chatId, log);
    }

    /// <summary>
    /// Any type other than OpenAi uses AnthropicProtocolConverter. The DeepSeek kinds never reach
    /// here. A new converter is built for each request.
    /// </summary>
    private IProtocolConverter ResolveConverter(ProviderType type) => type switch
    {
        ProviderType.OpenAi => new OpenAiProtocolConverter(),
        _ => new AnthropicProtocolConverter(),
    };

    /// <summary>
    /// Matching ignores case, and null or unknown values fall back to Anthropic. For example,
    /// "OpenAI" gives OpenAi, while "deep-seek" gives Anthropic.
    /// </summary>
    private static ProviderType ParseProviderType(string? type) => type?.ToLowerInvariant() switch
    {
        "openai" => ProviderType.OpenAi,
        "deepseek" => ProviderType.DeepSeek,
        "anthropicdeepseek" => ProviderType.AnthropicDeepSeek,
        _ => ProviderType.Anthropic,
    };

    /// <summary>
    /// Relays the upstream model list using the same endpoint and proxy selection as chat requests,
    /// but with a 30-second timeout. The upstream status and body pass through unchanged under a
    /// JSON content type. Nothing is written to the database.
    /// </summary>
    private async Task HandleModelsRequest(HttpContext context, string environmentName, int chatId)
    {
        var endpoint = ResolveFromEnvironment(environmentName);

        if (endpoint == null)
        {
            context.Response.StatusCode = 503;
            await context.Response.WriteAsync("No API endpoint configured".Translate());
            return;
        }

        try
        {
            HttpClientHandler? perEnvHandler = null;
            HttpClient client;
            var httpProxyUrl = GetHttpProxy(environmentName);
            if (!string.IsNullOrEmpty(httpProxyUrl))
            {
                var proxyUri = new Uri(httpProxyUrl);
                perEnvHandler = new HttpClientHandler
                {
                    Proxy = new WebProxy(proxyUri),
                    UseProxy = true,
                };
                client = new HttpClient(perEnvHandler);
            }
            else
            {
                client = _httpClientFactory.CreateClient("ProxyClient");
            }

            try
            {
                client.Timeout = TimeSpan.FromSeconds(30);

                var upstreamUrl = endpoint.BaseUrl.TrimEnd('/') + "/v1/models";
                using var requestMessage = new HttpRequestMessage(HttpMethod.Get, upstreamUrl);

                // Only the caller's Authorization and x-api-key headers are forwarded; other
                // headers are not.
                var authHeader = context.Request.Headers.Authorization.FirstOrDefault();
                if (!string.IsNullOrEmpty(authHeader))
                    requestMessage.Headers.TryAddWithoutValidation("Authorization", authHeader);

                if (context.Request.Headers.TryGetValue("x-api-key", out var apiKeyHeader))
                    requestMessage.Headers.TryAddWithoutValidation("x-api-key", apiKeyHeader.ToArray());

                using var response = await client.SendAsync(requestMessage);

                var responseBody = await response.Content.ReadAsStringAsync();
                context.Response.StatusCode = (int)response.StatusCode;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(responseBody);
            }
            finally
            {
                perEnvHandler?.Dispose();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Proxy error fetching models");

            // Unlike the chat handler, the error JSON has no type field, and no content type is
            // set.
            context.Response.StatusCode = 502;
            await context.Response.WriteAsync(JsonSerializer.Serialize(new
            {
                error = new { message = "Proxy error:".Translate() + " " + ex.Message }
            }));
        }
    }

    /// <summary>
    /// Relays an event-stream reply line by line while collecting the full text for the log. Each
    /// data line except [DONE] goes to the converter only to read usage; its converted output is
    /// discarded, so lines reach the client as received. The last chunk that reports usage
    /// overwrites earlier counts.
    /// </summary>
    private async Task StreamResponseWithTokenExtraction(
        HttpResponseMessage response, ProxyRequestLog log, HttpContext context,
        IProtocolConverter converter)
    {
        var responseBuilder = new StringBuilder();

        var responseStream = await response.Content.ReadAsStreamAsync();
        var reader = new StreamReader(responseStream);

        // Set after CopyResponseHeaders and before the first write, so it replaces any copied
        // Content-Type.
        context.Response.ContentType = "text/event-stream";

        // ReadLineAsync strips line endings, so "\n" is added back on each write. Blank lines are
        // relayed too, which keeps the boundaries between events.
        while (!reader.EndOfStream)
        {
            var line = await reader.ReadLineAsync();
            if (line == null)
                break;

            if (line.StartsWith("data: ") && line != "data: [DONE]")
            {
                var (_, usage) = converter.ProcessStreamChunk(line, log.Model);
                if (usage != null)
                {
                    log.PromptTokens = usage.PromptTokens;
                    log.CompletionTokens = usage.CompletionTokens;
                    log.TotalTokens = usage.TotalTokens;
                    log.CacheReadTokens = usage.CacheReadTokens;
                    log.CacheWriteTokens = usage.CacheWriteTokens;
                }
            }

            await context.Response.WriteAsync(line + "\n");
            // Flushing after each line sends every event to the client as soon as it is read,
            // instead of waiting for a buffer to fill.
            await context.Response.Body.FlushAsync();

            responseBuilder.AppendLine(line);
        }

        log.ResponseBody = responseBuilder.ToString();
        log.ResponseHeaders = SerializeResponseHeaders(response.Headers, response.Content.Headers);
    }

    /// <summary>
    /// Called unawaited by both handlers, so every exception is caught and logged here. Stats are
    /// recorded first, then a new scope supplies EventBroadcastService, and the broadcast is
    /// skipped if that service isn't registered. A failure while recording stats also skips the
    /// broadcast.
    /// </summary>
    private async Task BroadcastRequestStatsAsync(int chatId, ProxyRequestLog log)
    {
        try
        {
            await _proxyStatsService.RecordRequestStatsAsync(log);
            
            using var scope = _scopeFactory.CreateScope();
            var broadcastService = scope.ServiceProvider.GetService<EventBroadcastService>();
            if (broadcastService != null)
            {
                await broadcastService.BroadcastProxyRequestLogged(chatId, log);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast proxy request stats for chat {ChatId}", chatId);
        }
    }

    #region Helper Methods

    /// <summary>
    /// Copies upstream message and content headers to the client, leaving out transfer-encoding,
    /// connection, keep-alive and server in any casing. TryAdd keeps a header already present on
    /// the response rather than overwriting it.
    /// </summary>
    private static void CopyResponseHeaders(HttpResponseMessage from, HttpResponse to)
    {
        var headersToSkip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "transfer-encoding",
            "connection",
            "keep-alive",
            "server"
        };

        foreach (var header in from.Headers)
        {
            if (!headersToSkip.Contains(header.Key))
                to.Headers.TryAdd(header.Key, header.Value.ToArray());
        }

        foreach (var header in from.Content.Headers)
        {
            if (!headersToSkip.Contains(header.Key))
                to.Headers.TryAdd(header.Key, header.Value.ToArray());
        }
    }

    /// <summary>
    /// Writes one "Name: v1, v2" line per request header, leaving out Authorization and X-Api-Key
    /// in any casing.
    /// </summary>
    private static string SerializeHeaders(IHeaderDictionary headers)
    {
        var sb = new StringBuilder();
        foreach (var header in headers.Where(h => !h.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase) && !h.Key.Equals("X-Api-Key", StringComparison.OrdinalIgnoreCase)))
        {
            sb.AppendLine($"{header.Key}: {string.Join(", ", header.Value.Count > 0 ? header.Value.ToArray() : Array.Empty<string>())}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Uses the same line format for the upstream reply, with message headers first and content
    /// headers after. No header is left out here.
    /// </summary>
    private static string SerializeResponseHeaders(HttpResponseHeaders responseHeaders, HttpContentHeaders contentHeaders)
    {
        var sb = new StringBuilder();
        foreach (var header in responseHeaders)
        {
            sb.AppendLine($"{header.Key}: {string.Join(", ", header.Value.ToArray())}");
        }
        foreach (var header in contentHeaders)
        {
            sb.AppendLine($"{header.Key}: {string.Join(", ", header.Value.ToArray())}");
        }
        return sb.ToString();
    }

    #endregion
}
