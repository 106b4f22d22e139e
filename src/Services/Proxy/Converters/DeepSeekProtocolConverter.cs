/*
 * Adapts traffic between proxy clients and a DeepSeek upstream that is reached through either the
 * Anthropic messages protocol or the OpenAI chat-completions protocol. On the Anthropic path the
 * model is rewritten and the message sequence is repaired by ReorderToolResults, then the response
 * is relayed line by line while token usage is collected. The OpenAI path hands payload
 * preparation to DeepSeekRequestTransformer and response rewriting to DeepSeekResponseProcessor,
 * and both work over one ReasoningCache built in the constructor. Both paths get their HttpClient
 * from CreateHttpClient, which reuses a static proxy handler shared by every instance. The other
 * public methods parse usage from single chunks or whole bodies and build upstream URLs for
 * callers that drive the request themselves.
 */
using System.Net.Http.Headers;
using System.IO;
using Code.Data;
using Code.Services.Proxy.Models;
using Code.Services.Proxy.StreamProcessing;
using Code.Services.Proxy.DeepSeek;
using Code.Services.Proxy.Reasoning;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Code.Services.Proxy.Converters;

/// <summary>
/// Instance state is the logger, the reasoning cache and the processor built over it; the HTTP
/// settings are settable properties that CreateHttpClient reads at send time.
/// </summary>
public class DeepSeekProtocolConverter : IProtocolConverter
{
    private readonly ILogger<DeepSeekProtocolConverter> _logger;
    private readonly ReasoningCache _reasoningCache;
    private readonly DeepSeekResponseProcessor _responseProcessor;

    public ProviderType ProviderType => Models.ProviderType.DeepSeek;

    public DeepSeekProtocolConverter(ILogger<DeepSeekProtocolConverter> logger, string proxyDbPath)
    {
        _logger = logger;
        // The cache is built over the proxy database path with a fixed numeric argument, and this
        // one instance is given to the response processor here and to every MessageNormalizer
        // created in ProxyOpenAiProtocolAsync, so both sides work against the same cache.
        _reasoningCache = new ReasoningCache(proxyDbPath, 604800);
        _responseProcessor = new DeepSeekResponseProcessor(_reasoningCache);
    }

    /// <summary>
    /// Returns the repaired body with its conversion log as Info; if anything throws out of
    /// ReorderToolResults, the original body goes out unchanged with a fixed passthrough marker.
    /// </summary>
    public (string Body, string Info) ConvertRequest(string requestBody, string model)
    {
        try
        {
            return ReorderToolResults(requestBody);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DeepSeek request conversion failed, passing through unchanged");
            return (requestBody, "DeepSeek passthrough (error)");
        }
    }

    /// <summary>
    /// Chunks that are empty, are not SSE data lines, or are the [DONE] terminator come back
    /// untouched with no usage. The chunk itself is never rewritten; only usage is read from it.
    /// </summary>
    public (string? Chunk, TokenUsage? Usage) ProcessStreamChunk(string chunk, string model)
    {
        if (string.IsNullOrEmpty(chunk) || !chunk.StartsWith("data: ") || chunk == "data: [DONE]")
        {
            return (chunk, null);
        }

        // Drops the six-character "data: " prefix so the rest can be parsed as JSON.
        var json = chunk[6..];
        TokenUsage? usage = null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Usage is reported only when the usage member is present, is not null and has
            // prompt_tokens, so chunks with a null or partial usage object yield no TokenUsage.
            if (root.TryGetProperty("usage", out var usageEl) &&
                usageEl.ValueKind != JsonValueKind.Null &&
                usageEl.TryGetProperty("prompt_tokens", out _))
            {
                usage = new TokenUsage();
                if (usageEl.TryGetProperty("prompt_tokens", out var pt))
                    usage.PromptTokens = pt.GetInt32();
                if (usageEl.TryGetProperty("completion_tokens", out var ct))
                    usage.CompletionTokens = ct.GetInt32();
                // When total_tokens is absent the total is the sum, so 12 prompt and 30 completion
                // tokens give 42.
                if (usageEl.TryGetProperty("total_tokens", out var tt))
                    usage.TotalTokens = tt.GetInt32();
                else
                    usage.TotalTokens = usage.PromptTokens + usage.CompletionTokens;
            }
        }
        catch { }

        // Malformed JSON or non-integer counts are swallowed by the empty catch, which leaves
        // usage null or only filled from the fields read before the failure.
        return (chunk, usage);
    }

    /// <summary>
    /// Reads usage from a complete, non-streamed body with the same field rules as the chunk path,
    /// except that prompt_tokens is not required: any usage member produces a TokenUsage, and
    /// missing counts stay unset. A usage value that is not an object makes TryGetProperty throw,
    /// and the catch turns that into null.
    /// </summary>
    public TokenUsage? ExtractUsage(string responseBody)
    {
        if (string.IsNullOrEmpty(responseBody))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;
            if (root.TryGetProperty("usage", out var usageEl))
            {
                var usage = new TokenUsage();
                if (usageEl.TryGetProperty("prompt_tokens", out var pt))
                    usage.PromptTokens = pt.GetInt32();
                if (usageEl.TryGetProperty("completion_tokens", out var ct))
                    usage.CompletionTokens = ct.GetInt32();
                if (usageEl.TryGetProperty("total_tokens", out var tt))
                    usage.TotalTokens = tt.GetInt32();
                else
                    usage.TotalTokens = usage.PromptTokens + usage.CompletionTokens;
                return usage;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Maps the path only when it ends with /v1/messages, then joins it to the base without a
    /// doubled slash: base "X/" with path "/v1/messages" gives "X/v1/chat/completions". Other paths
    /// are appended unchanged.
    /// </summary>
    public string BuildUpstreamUrl(string baseUrl, string requestPath)
    {
        var path = requestPath;
        if (path.EndsWith("/v1/messages"))
            path = path.Replace("/v1/messages", "/v1/chat/completions");
        return baseUrl.TrimEnd('/') + path;
    }

    /// <summary>
    /// Names match case-insensitively. GetHeadersToForward returns this shared static set itself,
    /// so a caller that modifies it changes it for every instance.
    /// </summary>
    private static readonly HashSet<string> HeadersToForward = new(StringComparer.OrdinalIgnoreCase)
    {
        "authorization", "content-type", "x-api-key", "anthropic-version", "anthropic-beta"
    };

    public HashSet<string> GetHeadersToForward() => HeadersToForward;

    /// <summary>
    /// Forwards an Anthropic-protocol request and writes the upstream status, headers and body
    /// straight to the client response. It returns a ProxyResult holding the conversion log and any
    /// token counts seen in streamed events; non-streamed bodies are relayed byte for byte without
    /// reading usage.
    /// </summary>
    public async Task<ProxyResult> ProxyAnthropicProtocolAsync(HttpContext context, ProxyEndpoint endpoint, string requestBody, string upstreamModel, CancellationToken cancellationToken)
    {
        var result = new ProxyResult();
        var client = CreateHttpClient();
        var upstreamUrl = endpoint.BaseUrl.TrimEnd('/');
        // A configured ChatEndpoint wins, with its leading slashes trimmed so exactly one slash
        // joins it to the trimmed base; otherwise v1/messages is used.
        var chatEndpoint = !string.IsNullOrEmpty(endpoint.ChatEndpoint) ? endpoint.ChatEndpoint.TrimStart('/') : "v1/messages";
        var fullUrl = upstreamUrl + "/" + chatEndpoint;

        // The model is rewritten first and the repair runs on that result, so the body sent
        // upstream carries both the upstream model name and the repaired message sequence.
        var rewritten = RewriteModel(requestBody, upstreamModel);
        var (body, conversionLog) = ReorderToolResults(rewritten);
        result.ConversionLog = conversionLog;

        var upstreamRequest = new HttpRequestMessage(HttpMethod.Post, fullUrl);
        // A key configured on the endpoint takes precedence; otherwise the client's own x-api-key
        // header is passed on, or an empty value when the client sent none.
        var userToken = string.IsNullOrEmpty(endpoint.ApiKey)
            ? context.Request.Headers["x-api-key"].FirstOrDefault() ?? ""
            : endpoint.ApiKey;
        upstreamRequest.Headers.Add("x-api-key", userToken);
        upstreamRequest.Content = new StringContent(body, Encoding.UTF8, "application/json");

        // Only these Anthropic headers are copied from the incoming request, and only when they
        // have a value; multi-valued headers keep all their values.
        var headersToCopy = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "anthropic-version", "anthropic-beta", "anthropic-dangerous-direct-browser-access" };
        foreach (var header in headersToCopy)
        {
            var value = context.Request.Headers[header];
            if (!string.IsNullOrEmpty(value))
                upstreamRequest.Headers.Add(header, value.ToArray());
        }

        // Streaming is decided from the original client body; a missing or non-boolean stream
        // field counts as not streaming.
        var isStreamRequested = IsStreamingRequest(requestBody);
        if (isStreamRequested)
        {
            upstreamRequest.Headers.Add("Accept", "text/event-stream");
        }

        HttpResponseMessage upstreamResponse;
        try
        {
            // For streams, ResponseHeadersRead returns as soon as headers arrive, so events can be
            // relayed while the body is still being produced; otherwise the whole body is buffered
            // first. Only HttpRequestException is turned into a response here, and other
            // exceptions propagate to the caller.
            upstreamResponse = await client.SendAsync(upstreamRequest, isStreamRequested ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            // Connection failures become a 502 with an Anthropic-style error object, and the
            // returned result has the conversion log but no usage.
            context.Response.StatusCode = 502;
            context.Response.ContentType = "application/json; charset=utf-8";
            var errorJson = JsonSerializer.Serialize(new
            {
                type = "error",
                error = new
                {
                    message = $"Upstream request failed: {ex.Message}",
                    type = "upstream_error"
                }
            });
            await context.Response.WriteAsync(errorJson, cancellationToken);
            return result;
        }

        // Status and headers have to be set before the first body byte is written, because the
        // response starts once writing begins.
        context.Response.StatusCode = (int)upstreamResponse.StatusCode;
        CopyResponseHeaders(upstreamResponse, context.Response);

        var contentType = upstreamResponse.Content.Headers.ContentType?.MediaType ?? "";
        // A response counts as a stream when it declares text/event-stream, or when streaming was
        // requested and the status is a success; an error status with a JSON body therefore takes
        // the buffered branch.
        var isStreaming = contentType.Contains("text/event-stream") || (isStreamRequested && upstreamResponse.IsSuccessStatusCode);

        if (isStreaming)
        {
            // These overwrite any content type and connection headers that CopyResponseHeaders
            // set, so the client sees an uncached event stream.
            context.Response.ContentType = "text/event-stream; charset=utf-8";
            context.Response.Headers["Cache-Control"] = "no-cache";
            context.Response.Headers["Connection"] = "close";

            // Cancellation, such as a client disconnect, ends the relay quietly, and the method
            // still returns whatever usage it collected.
            try
            {
                await using var upstreamStream = await upstreamResponse.Content.ReadAsStreamAsync(cancellationToken);
                
                using var reader = new StreamReader(upstreamStream);
                
                // Each upstream line is written back with its newline restored, so blank event
                // separators survive and the client gets the stream as it was sent.
                while (!reader.EndOfStream)
                {
                    var line = await reader.ReadLineAsync(cancellationToken);
                    if (line == null) break;
                    
                    await context.Response.WriteAsync(line + "\n", cancellationToken);
                    
                    // Usage is read from data lines after they have been forwarded; when several
                    // events carry usage, later values overwrite earlier ones in the result.
                    if (line.StartsWith("data: "))
                    {
                        var json = line[6..];
                        try
                        {
                            using var chunkDoc = JsonDocument.Parse(json);
                            if (chunkDoc.RootElement.TryGetProperty("usage", out var usageElem))
                            {
                                ExtractAnthropicUsage(usageElem, result);
                            }
                        }
                        catch { }
                    }

                    // Flushing after each line pushes each event to the client at once instead of
                    // waiting for the response buffer to fill.
                    await context.Response.Body.FlushAsync(cancellationToken);
                }
            }
            catch (OperationCanceledException) { }
        }
        else
        {
            // The upstream content type, including any charset parameter, is kept when present.
            context.Response.ContentType = upstreamResponse.Content.Headers.ContentType?.ToString() ?? "application/json; charset=utf-8";
            var bodyBytes = await upstreamResponse.Content.ReadAsByteArrayAsync(cancellationToken);
            await context.Response.Body.WriteAsync(bodyBytes, cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// Handles an OpenAI-protocol request. The transformer builds the upstream payload and reports
    /// how many assistant messages had reasoning patched or missing, a configured strategy may
    /// refuse the request over the missing ones, and the response passes through
    /// DeepSeekResponseProcessor before it reaches the client.
    /// </summary>
    public async Task<ProxyResult> ProxyOpenAiProtocolAsync(HttpContext context, ProxyEndpoint endpoint, string requestBody, string upstreamModel, CancellationToken cancellationToken)
    {
        var result = new ProxyResult();

        // 1. Prepare request
        var normalizer = new MessageNormalizer(_reasoningCache);
        // A fresh normalizer and transformer are built for each request, both over the converter's
        // shared reasoning cache.
        var transformer = new DeepSeekRequestTransformer(normalizer);
        // The auth string passed in is the endpoint's AuthType and ApiKey joined by a space.
        var prepared = transformer.PrepareRequest(requestBody, endpoint, $"{endpoint.AuthType} {endpoint.ApiKey}", upstreamModel);

        // The log records both counts even when the request is rejected just below.
        result.ConversionLog = $"DeepSeek OpenAI: {prepared.PatchedReasoningMessages} patched, {prepared.MissingReasoningMessages} missing";

        // 2. Strategy check
        var settings = DeepSeekProviderSettings.FromJson(endpoint.Settings);
        // With the reject strategy, any missing reasoning ends the request with a 409 before
        // anything is sent upstream; with any other strategy value the request goes on despite the
        // gap. For example, 2 missing messages produce missing_messages = 2 in the error body.
        if (prepared.MissingReasoningMessages > 0 && settings.MissingReasoningStrategy == "reject")
        {
            context.Response.StatusCode = (int)System.Net.HttpStatusCode.Conflict;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsync(JsonSerializer.Serialize(new
            {
                error = new
                {
                    message = $"Missing cached DeepSeek reasoning_content for {prepared.MissingReasoningMessages} assistant message(s). Start a new chat.",
                    type = "missing_reasoning_content",
                    code = "missing_reasoning_content",
                    missing_messages = prepared.MissingReasoningMessages,
                },
            }), cancellationToken);
            return result;
        }

        // 3. HTTP client — infinite timeout
        var client = CreateHttpClient(Timeout.InfiniteTimeSpan);
        var upstreamUrl = endpoint.BaseUrl.TrimEnd('/');
        // The default path is chat/completions relative to the base URL, unlike the Anthropic
        // path's v1/messages.
        var chatEndpoint = !string.IsNullOrEmpty(endpoint.ChatEndpoint) ? endpoint.ChatEndpoint.TrimStart('/') : "chat/completions";
        var fullUrl = upstreamUrl + "/" + chatEndpoint;

        var upstreamRequest = new HttpRequestMessage(HttpMethod.Post, fullUrl);
        // Token precedence is the endpoint key, then the client's x-api-key, then the client's
        // Authorization value with "Bearer " removed, then empty. The header is rebuilt with the
        // endpoint's AuthType, so with AuthType Bearer an incoming "Bearer k" is sent as "Bearer
        // k".
        var userToken = string.IsNullOrEmpty(endpoint.ApiKey)
            ? context.Request.Headers["x-api-key"].FirstOrDefault()
                ?? context.Request.Headers["Authorization"].FirstOrDefault()?.Replace("Bearer ", "")
                ?? ""
            : endpoint.ApiKey;
        upstreamRequest.Headers.Add("Authorization", $"{endpoint.AuthType} {userToken}");
        upstreamRequest.Content = new StringContent(prepared.PayloadJson, Encoding.UTF8, "application/json");

        // 4. Send
        HttpResponseMessage upstreamResponse;
        try
        {
            // Headers are always read first: the buffered branch reads the body itself, and the
            // streaming branch needs it unbuffered.
            upstreamResponse = await client.SendAsync(upstreamRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            // Connection failures produce a 502 with an OpenAI-style error object that also
            // carries a code.
            context.Response.StatusCode = (int)System.Net.HttpStatusCode.BadGateway;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsync(JsonSerializer.Serialize(new
            {
                error = new { message = $"Upstream request failed: {ex.Message}", type = "upstream_error", code = "upstream_connection_failed" }
            }), cancellationToken);
            return result;
        }

        // The status is set before any body is written.
        context.Response.StatusCode = (int)upstreamResponse.StatusCode;

        // 5. Stream or buffer
        var contentType = upstreamResponse.Content.Headers.ContentType?.MediaType ?? "";
        // Streaming is detected from the original client body, as on the Anthropic path; a
        // non-success status without an event-stream type goes to the buffered branch.
        var isStreaming = contentType.Contains("text/event-stream") || (IsStreamingRequest(requestBody) && upstreamResponse.IsSuccessStatusCode);

        if (isStreaming)
        {
            context.Response.ContentType = "text/event-stream; charset=utf-8";
            context.Response.Headers["Cache-Control"] = "no-cache";
            context.Response.Headers["Connection"] = "close";

            // The accumulator gathers state across the chunks of this one response and is passed
            // to the processor on every chunk and again at the end.
            var accumulator = new StreamAccumulator();
            // The scope comes from the normalized conversation and the cache namespace, and is
            // empty when the transformer gives no normalized messages. It is computed once so
            // every chunk and OnStreamEnd see the same value.
            var scope = prepared.NormalizedMessages != null
                ? ReasoningCacheKeys.ConversationScope(prepared.NormalizedMessages, prepared.CacheNamespace)
                : "";

            await using var upstreamStream = await upstreamResponse.Content.ReadAsStreamAsync(cancellationToken);
            using var reader = new StreamReader(upstreamStream);
            while (!reader.EndOfStream)
            {
                var line = await reader.ReadLineAsync(cancellationToken);
                if (line == null) break;

                // Blank lines are SSE event separators and are forwarded as a bare newline.
                if (string.IsNullOrEmpty(line))
                {
                    await context.Response.WriteAsync("\n", cancellationToken);
                    await context.Response.Body.FlushAsync(cancellationToken);
                    continue;
                }

                // Lines starting with a colon are SSE comments, forwarded untouched without JSON
                // parsing.
                if (line.StartsWith(":"))
                {
                    await context.Response.WriteAsync(line + "\n", cancellationToken);
                    await context.Response.Body.FlushAsync(cancellationToken);
                    continue;
                }

                if (line.StartsWith("data: "))
                {
                    var payload = line[6..];
                    // On the terminator the processor finishes with the accumulated stream before
                    // [DONE] is sent, and the loop stops, so nothing the upstream sends after
                    // [DONE] is relayed.
                    if (payload == "[DONE]")
                    {
                        _responseProcessor.OnStreamEnd(accumulator, scope);
                        await context.Response.WriteAsync("data: [DONE]\n\n", cancellationToken);
                        await context.Response.Body.FlushAsync(cancellationToken);
                        break;
                    }

                    try
                    {
                        var bytes = Encoding.UTF8.GetBytes(payload);
                        // The processor gets the payload bytes, the original model name, the
                        // accumulator and the scope, and returns the bytes that are sent in place
                        // of the upstream payload.
                        var processed = _responseProcessor.ProcessStreamChunk(bytes, prepared.OriginalModel, accumulator, scope);
                        
                        // Extract usage
                        using var chunkDoc = JsonDocument.Parse(payload);
                        // Usage is read from the upstream payload, not from the processed bytes;
                        // later chunks with usage overwrite earlier values.
                        if (chunkDoc.RootElement.TryGetProperty("usage", out var usageElem))
                        {
                            ExtractOpenAiUsage(usageElem, result);
                        }

                        // Each processed chunk is framed as one data line followed by a blank
                        // line.
                        await context.Response.WriteAsync($"data: {Encoding.UTF8.GetString(processed)}\n\n", cancellationToken);
                    }
                    catch
                    {
                        // If processing or parsing throws, the original line is forwarded so the
                        // client still gets the event, and that chunk may add no usage.
                        await context.Response.WriteAsync(line + "\n\n", cancellationToken);
                    }
                    await context.Response.Body.FlushAsync(cancellationToken);
                }
            }
        }
        else
        {
            context.Response.ContentType = upstreamResponse.Content.Headers.ContentType?.ToString() ?? "application/json; charset=utf-8";
            var bodyBytes = await upstreamResponse.Content.ReadAsByteArrayAsync(cancellationToken);
            // Only 2xx bodies pass through ProcessResponse, which also gets the normalized
            // messages and the cache namespace; error bodies reach the client unchanged.
            var statusCode = context.Response.StatusCode;

            if (statusCode >= 200 && statusCode < 300)
            {
                bodyBytes = _responseProcessor.ProcessResponse(
                    bodyBytes,
                    prepared.OriginalModel,
                    prepared.NormalizedMessages,
                    prepared.CacheNamespace);
            }

            await context.Response.Body.WriteAsync(bodyBytes, cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// Accepts both OpenAI names and Anthropic-style names, preferring prompt_tokens and
    /// completion_tokens when both exist. Unlike ExtractAnthropicUsage, it sets the total only when
    /// total_tokens is present, so a chunk without it leaves TotalTokens as it was.
    /// </summary>
    private static void ExtractOpenAiUsage(JsonElement usage, ProxyResult result)
    {
        if (usage.TryGetProperty("prompt_tokens", out var pt))
            result.PromptTokens = pt.GetInt32();
        else if (usage.TryGetProperty("input_tokens", out var it))
            result.PromptTokens = it.GetInt32();
        if (usage.TryGetProperty("completion_tokens", out var ct))
            result.CompletionTokens = ct.GetInt32();
        else if (usage.TryGetProperty("output_tokens", out var ot))
            result.CompletionTokens = ot.GetInt32();
        if (usage.TryGetProperty("total_tokens", out var tt))
            result.TotalTokens = tt.GetInt32();
    }

    // ─── Shared helpers ───────────────────────────────────────────────────────

    private static void ExtractAnthropicUsage(JsonElement usage, ProxyResult result)
    {
        // Fields missing from this event keep their values from earlier events, and the total is
        // recomputed each time: 100 input tokens from one event and 25 output tokens from a later
        // one give 125.
        if (usage.TryGetProperty("input_tokens", out var inputTokens))
            result.PromptTokens = inputTokens.GetInt32();
        if (usage.TryGetProperty("output_tokens", out var outputTokens))
            result.CompletionTokens = outputTokens.GetInt32();
        result.TotalTokens = result.PromptTokens + result.CompletionTokens;
    }

    /// <summary>
    /// Both are set from outside after construction and read on each CreateHttpClient call; a
    /// non-empty HttpProxyUrl takes precedence over the factory.
    /// </summary>
    public IHttpClientFactory? HttpClientFactory { get; set; }
    public string? HttpProxyUrl { get; set; }

    /// <summary>
    /// These statics are shared by all converter instances, and the lock keeps the handler and the
    /// URL it was built for consistent with each other.
    /// </summary>
    private static readonly object _proxyHandlerLock = new();
    private static System.Net.Http.HttpClientHandler? _proxyHandler;
    private static string? _proxyHandlerUrl;

    /// <summary>
    /// With a proxy URL, a new HttpClient wraps the shared handler, which is rebuilt only when the
    /// URL differs from the one it was made for; disposeHandler false means disposing the client
    /// leaves the shared handler usable. Without a proxy URL, the named factory client is used when
    /// a factory is set, otherwise a plain HttpClient. A null timeout leaves the client's default.
    /// </summary>
    private System.Net.Http.HttpClient CreateHttpClient(TimeSpan? timeout = null)
    {
        System.Net.Http.HttpClient client;
        if (!string.IsNullOrEmpty(HttpProxyUrl))
        {
            System.Net.Http.HttpClientHandler handler;
            lock (_proxyHandlerLock)
            {
                if (_proxyHandler == null || _proxyHandlerUrl != HttpProxyUrl)
                {
                    // A proxy URL that is not a valid absolute URI makes the Uri constructor throw
                    // here, inside the lock.
                    _proxyHandler = new System.Net.Http.HttpClientHandler { Proxy = new System.Net.WebProxy(new System.Uri(HttpProxyUrl)), UseProxy = true };
                    _proxyHandlerUrl = HttpProxyUrl;
                }
                handler = _proxyHandler;
            }
            client = new System.Net.Http.HttpClient(handler, disposeHandler: false);
        }
        else
        {
            client = HttpClientFactory?.CreateClient("ProxyClient") ?? new System.Net.Http.HttpClient();
        }
        if (timeout.HasValue) client.Timeout = timeout.Value;
        return client;
    }

    /// <summary>
    /// Fixes message sequences that DeepSeek's Anthropic endpoint rejects:
    /// - Removes redacted_thinking blocks
    /// - Splits user messages after tool_result blocks
    /// - Removes orphaned tool_use blocks
    /// - Reorders tool_result blocks to match tool_use order
    /// - Removes metadata field
    /// </summary>
    private (string Body, string Info) ReorderToolResults(string requestBody)
    {
        // Every step appends to this log, and the log is returned as the Info text whether the
        // repair succeeds or not.
        var log = new System.Text.StringBuilder();
        log.AppendLine($"Source messages: {GetMessageSummary(requestBody)}");
        try
        {
            // The passes run in order. Redacted blocks go first so they never count as content,
            // and the split in pass 2 comes before pass 3 so the new user messages are already
            // part of the run that follows an assistant turn. Any exception, including GetValue on
            // a type field that is not a string, returns the original body with the error in the
            // log.
            var root = System.Text.Json.Nodes.JsonNode.Parse(requestBody);
            // A root that is not an object, or a missing messages array, returns the body
            // untouched, metadata included.
            if (root is not System.Text.Json.Nodes.JsonObject obj)
                return (requestBody, log.ToString());

            var messages = obj["messages"] as System.Text.Json.Nodes.JsonArray;
            if (messages == null)
                return (requestBody, log.ToString());

            _logger.LogInformation("ReorderToolResults: processing {Count} messages", messages.Count);
            var originalCount = messages.Count;

            // Metadata is removed from the parsed tree only; if a later step throws, the original
            // body with its metadata is returned.
            if (obj.Remove("metadata"))
                log.AppendLine("Removed top-level field: metadata");

            // Pass 1: Remove redacted_thinking blocks from all messages
            for (int i = 0; i < messages.Count; i++)
            {
                // Only messages whose content is an array of blocks are examined; string content
                // has no blocks to filter.
                if (messages[i] is not System.Text.Json.Nodes.JsonObject msg)
                    continue;

                var content = msg["content"];
                if (content is not System.Text.Json.Nodes.JsonArray blocks)
                    continue;

                var hasRedacted = blocks.Any(b => b is System.Text.Json.Nodes.JsonObject o &&
                    o["type"]?.GetValue<string>() == "redacted_thinking");

                if (hasRedacted)
                {
                    log.AppendLine($"msg[{i}]: removed redacted_thinking blocks");
                    var newBlocks = new System.Text.Json.Nodes.JsonArray();
                    foreach (var block in blocks)
                    {
                        if (block is System.Text.Json.Nodes.JsonObject o &&
                            o["type"]?.GetValue<string>() == "redacted_thinking")
                            continue;
                        // Kept blocks are cloned because a JsonNode that already has a parent
                        // array cannot be added to a second one; the same reason holds for every
                        // DeepClone below.
                        newBlocks.Add(DeepClone(block));
                    }
                    msg["content"] = newBlocks;
                }
            }

            // Pass 2: Split user messages after tool_result blocks
            var insertions = new List<(int atIndex, System.Text.Json.Nodes.JsonNode node)>();
            // New messages are collected instead of inserted during this loop so the loop indices
            // stay valid.
            for (int i = 0; i < messages.Count; i++)
            {
                if (messages[i] is not System.Text.Json.Nodes.JsonObject msg)
                    continue;

                if (msg["role"]?.GetValue<string>() != "user")
                    continue;

                var content = msg["content"];
                if (content is not System.Text.Json.Nodes.JsonArray blocks)
                    continue;

                // The first scan only picks text blocks that come after the first tool_result, and
                // other block types after it stay in place. Example: [tool_result A, text x,
                // tool_result B] keeps [A, B] in the message and moves x into a new user message
                // right after it.
                bool inToolResults = false;
                var afterBlocks = new System.Text.Json.Nodes.JsonArray();
                bool hasTextAfter = false;

                foreach (var block in blocks)
                {
                    if (block is System.Text.Json.Nodes.JsonObject obj2 &&
                        obj2["type"]?.GetValue<string>() == "tool_result")
                    {
                        inToolResults = true;
                        continue;
                    }
                    if (inToolResults &&
                        block is System.Text.Json.Nodes.JsonObject obj3 &&
                        obj3["type"]?.GetValue<string>() == "text")
                    {
                        hasTextAfter = true;
                        afterBlocks.Add(DeepClone(block));
                    }
                }

                if (hasTextAfter)
                {
                    log.AppendLine($"msg[{i}]: split user message — separated {afterBlocks.Count} text block(s) after tool_result into new user message");
                    var beforeBlocks = new System.Text.Json.Nodes.JsonArray();
                    // The second scan applies the same rule to build the kept blocks, so the two
                    // scans must stay in step.
                    inToolResults = false;
                    foreach (var block in blocks)
                    {
                        if (block is System.Text.Json.Nodes.JsonObject obj4 &&
                            obj4["type"]?.GetValue<string>() == "tool_result")
                            inToolResults = true;
                        if (inToolResults &&
                            block is System.Text.Json.Nodes.JsonObject obj5 &&
                            obj5["type"]?.GetValue<string>() == "text")
                            continue;
                        beforeBlocks.Add(DeepClone(block));
                    }
                    msg["content"] = beforeBlocks;

                    // A single moved text block becomes plain string content; several stay as an
                    // array of blocks.
                    var newMsg = new System.Text.Json.Nodes.JsonObject
                    {
                        ["role"] = "user",
                        ["content"] = afterBlocks.Count == 1
                            ? (System.Text.Json.Nodes.JsonNode)(afterBlocks[0]?["text"]?.GetValue<string>() ?? "")
                            : afterBlocks
                    };
                    insertions.Add((i + 1, newMsg));
                }
            }

            // Apply insertions in reverse order
            foreach (var (atIndex, node) in insertions.OrderByDescending(x => x.atIndex))
            {
                // Inserting from the highest index down keeps each recorded position correct,
                // because an insertion only shifts the messages after it.
                messages.Insert(atIndex, node);
            }

            // Pass 3: Reorder tool_result blocks to match preceding tool_use order
            for (int i = 0; i < messages.Count; i++)
            {
                // Each assistant message with tool_use blocks is matched against the run of user
                // messages directly after it.
                if (messages[i] is not System.Text.Json.Nodes.JsonObject msg)
                    continue;

                var role = msg["role"]?.GetValue<string>();
                if (role != "assistant")
                    continue;

                var content = msg["content"];
                if (content is not System.Text.Json.Nodes.JsonArray blocks)
                    continue;

                // Extract tool_use ids from this assistant message
                var toolUseIds = new List<string>();
                var toolUseIndices = new List<int>();
                for (int j = 0; j < blocks.Count; j++)
                {
                    if (blocks[j] is System.Text.Json.Nodes.JsonObject toolObj &&
                        toolObj["type"]?.GetValue<string>() == "tool_use")
                    {
                        var id = toolObj["id"]?.GetValue<string>();
                        // tool_use blocks with a missing or empty id are left out of matching and
                        // are never removed or reordered by id.
                        if (!string.IsNullOrEmpty(id))
                        {
                            toolUseIds.Add(id);
                            toolUseIndices.Add(j);
                        }
                    }
                }

                if (toolUseIds.Count == 0)
                    continue;

                _logger.LogInformation("ReorderToolResults: assistant msg[{Idx}] has {Count} tool_use blocks: {Ids}", 
                    i, toolUseIds.Count, string.Join(", ", toolUseIds));

                // Find following user messages with tool_results
                var followingUserMessageIndices = new List<int>();
                var allResultBlocks = new HashSet<string>();
                var toolResultNodes = new List<(int msgIdx, string toolUseId, System.Text.Json.Nodes.JsonNode node)>();

                // The run stops at the first object message whose role is not user; entries that
                // are not objects are skipped without ending the run.
                for (int k = i + 1; k < messages.Count; k++)
                {
                    if (messages[k] is not System.Text.Json.Nodes.JsonObject nextMsg)
                        continue;

                    var nextRole = nextMsg["role"]?.GetValue<string>();
                    if (nextRole != "user")
                        break;

                    followingUserMessageIndices.Add(k);
                    var nextContent = nextMsg["content"];

                    if (nextContent is System.Text.Json.Nodes.JsonArray nextBlocks)
                    {
                        foreach (var nextBlock in nextBlocks)
                        {
                            if (nextBlock is System.Text.Json.Nodes.JsonObject nextObj &&
                                nextObj["type"]?.GetValue<string>() == "tool_result")
                            {
                                // A tool_result without tool_use_id is recorded under the empty
                                // string, which matches no kept tool_use id, so it can only land
                                // in the leftover part of the reordering.
                                var toolUseId = nextObj["tool_use_id"]?.GetValue<string>() ?? "";
                                allResultBlocks.Add(toolUseId);
                                toolResultNodes.Add((k, toolUseId, nextObj));
                            }
                        }
                    }
                }

                if (followingUserMessageIndices.Count == 0)
                    continue;

                // Case: user messages follow but contain no tool_results
                if (allResultBlocks.Count == 0 || toolResultNodes.Count == 0)
                {
                    _logger.LogWarning("ReorderToolResults: msg[{Idx}] has NO tool_results — removing all {Count} tool_use blocks", 
                        i, toolUseIds.Count);
                    log.AppendLine($"msg[{i}]: removed all {toolUseIds.Count} orphaned tool_use blocks (no matching tool_results)");
                    log.AppendLine($"msg[{i}]: removed {followingUserMessageIndices.Count} user message(s) containing only tool_result blocks");

                    // Every tool_use block is dropped by position. The remaining content becomes
                    // an empty string when nothing is left, or plain text when a single text block
                    // remains.
                    var keepBlocks = new System.Text.Json.Nodes.JsonArray();
                    for (int k = 0; k < blocks.Count; k++)
                    {
                        var isToolUse = toolUseIndices.Contains(k);
                        if (!isToolUse)
                            keepBlocks.Add(DeepClone(blocks[k]));
                    }
                    if (keepBlocks.Count == 0)
                    {
                        msg["content"] = "";
                    }
                    else if (keepBlocks.Count == 1 && keepBlocks[0] is System.Text.Json.Nodes.JsonObject kb && kb["type"]?.GetValue<string>() == "text")
                    {
                        msg["content"] = kb["text"]?.GetValue<string>() ?? "";
                    }
                    else
                    {
                        msg["content"] = keepBlocks;
                    }

                    // Only following user messages whose content is a non-empty array made
                    // entirely of tool_result blocks are removed, from the highest index down; the
                    // continue skips reordering for this assistant message.
                    RemoveUserToolResultMessages(messages, followingUserMessageIndices);
                    continue;
                }

                // Case: assistant has tool_use ids not found in any user message
                var orphanedToolUseIds = new HashSet<string>();
                // A tool_use id with no tool_result in the following run is orphaned; for example,
                // ids [a, b] with only a result for a leave b orphaned.
                foreach (var tid in toolUseIds)
                {
                    if (!allResultBlocks.Contains(tid))
                        orphanedToolUseIds.Add(tid);
                }

                if (orphanedToolUseIds.Count > 0)
                {
                    _logger.LogWarning("ReorderToolResults: msg[{Idx}] has {Count} orphaned tool_use blocks: {Ids}", 
                        i, orphanedToolUseIds.Count, string.Join(", ", orphanedToolUseIds));
                    log.AppendLine($"msg[{i}]: removed {orphanedToolUseIds.Count} orphaned tool_use blocks: [{string.Join(", ", orphanedToolUseIds)}]");
                    // Orphaned tool_use blocks are removed by id, and the content collapses the
                    // same way as in the case where all of them are removed.
                    var updatedContent = new System.Text.Json.Nodes.JsonArray();
                    foreach (var block in blocks)
                    {
                        if (block is System.Text.Json.Nodes.JsonObject assistObj &&
                            assistObj["type"]?.GetValue<string>() == "tool_use" &&
                            orphanedToolUseIds.Contains(assistObj["id"]?.GetValue<string>() ?? ""))
                            continue;
                        updatedContent.Add(DeepClone(block));
                    }
                    if (updatedContent.Count == 0)
                    {
                        msg["content"] = "";
                    }
                    else if (updatedContent.Count == 1 && updatedContent[0] is System.Text.Json.Nodes.JsonObject up && up["type"]?.GetValue<string>() == "text")
                    {
                        msg["content"] = up["text"]?.GetValue<string>() ?? "";
                    }
                    else
                    {
                        msg["content"] = updatedContent;
                    }

                    // Following user messages are rebuilt without tool_result blocks for orphaned
                    // ids, and a message left empty gets empty string content instead of an empty
                    // array.
                    foreach (var idx in followingUserMessageIndices)
                    {
                        if (messages[idx] is System.Text.Json.Nodes.JsonObject followMsg)
                        {
                            var followContent = followMsg["content"];
                            if (followContent is System.Text.Json.Nodes.JsonArray followBlocks)
                            {
                                var newFollowBlocks = new System.Text.Json.Nodes.JsonArray();
                                foreach (var block in followBlocks)
                                {
                                    if (block is System.Text.Json.Nodes.JsonObject resObj &&
                                        resObj["type"]?.GetValue<string>() == "tool_result" &&
                                        orphanedToolUseIds.Contains(resObj["tool_use_id"]?.GetValue<string>() ?? ""))
                                        continue;
                                    newFollowBlocks.Add(DeepClone(block));
                                }
                                followMsg["content"] = newFollowBlocks.Count > 0 ? newFollowBlocks : (System.Text.Json.Nodes.JsonNode)"";
                            }
                        }
                    }

                    // The orphaned ids are also dropped from the working lists, so the reordering
                    // below uses only ids that have results.
                    toolResultNodes.RemoveAll(r => orphanedToolUseIds.Contains(r.toolUseId));
                    var remainingIds = new List<string>();
                    foreach (var tid in toolUseIds)
                        if (!orphanedToolUseIds.Contains(tid))
                            remainingIds.Add(tid);
                    toolUseIds = remainingIds;
                }

                // Reorder tool_results to match tool_use order
                if (toolResultNodes.Count > 0)
                {
                    var resultOrder = toolResultNodes.Select(r => r.toolUseId).ToList();
                    log.AppendLine($"msg[{i}]: reordered {toolResultNodes.Count} tool_result blocks from [{string.Join(", ", resultOrder)}] to [{string.Join(", ", toolUseIds)}]");

                    // Results are ordered by tool_use order, taking for each id the first unused
                    // result with that id; results that match no id, and extra duplicates, follow
                    // in their original order. Example: tool_use [a, b] with results [b, a] gives
                    // [a, b].
                    var reorderedNodes = new List<System.Text.Json.Nodes.JsonNode>();
                    var usedNodes = new HashSet<int>();

                    foreach (var useId in toolUseIds)
                    {
                        for (int k = 0; k < toolResultNodes.Count; k++)
                        {
                            if (!usedNodes.Contains(k) && toolResultNodes[k].toolUseId == useId)
                            {
                                reorderedNodes.Add(toolResultNodes[k].node);
                                usedNodes.Add(k);
                                break;
                            }
                        }
                    }

                    for (int k = 0; k < toolResultNodes.Count; k++)
                    {
                        if (!usedNodes.Contains(k))
                            reorderedNodes.Add(toolResultNodes[k].node);
                    }

                    // The reordered results are written back into the existing tool_result slots
                    // in sequence across the following messages, so each message keeps its number
                    // of results and its other blocks stay where they were. With [b-result, text,
                    // a-result] in one message and order [a, b], the message becomes [a-result,
                    // text, b-result].
                    int nodeIdx = 0;
                    foreach (var followIdx in followingUserMessageIndices)
                    {
                        if (messages[followIdx] is not System.Text.Json.Nodes.JsonObject followMsg)
                            continue;

                        var followContent = followMsg["content"];
                        if (followContent is not System.Text.Json.Nodes.JsonArray followBlocks)
                            continue;

                        var newBlocks = new System.Text.Json.Nodes.JsonArray();
                        foreach (var block in followBlocks)
                        {
                            if (block is System.Text.Json.Nodes.JsonObject trObj &&
                                trObj["type"]?.GetValue<string>() == "tool_result")
                            {
                                if (nodeIdx < reorderedNodes.Count)
                                {
                                    newBlocks.Add(DeepClone(reorderedNodes[nodeIdx]));
                                    nodeIdx++;
                                }
                            }
                            else
                            {
                                newBlocks.Add(DeepClone(block));
                            }
                        }
                        followMsg["content"] = newBlocks;
                    }
                }
            }

            // Only pass 2 insertions and the removal of tool-result-only messages change the
            // count.
            var finalCount = messages.Count;
            if (finalCount != originalCount)
                log.AppendLine($"Message count changed: {originalCount} → {finalCount}");

            // The mutated tree is serialised with all pass edits and without the metadata field.
            var converted = obj.ToJsonString();
            log.AppendLine($"Converted messages: {GetMessageSummary(converted)}");
            return (converted, log.ToString());
        }
        catch (Exception ex)
        {
            log.AppendLine($"ERROR during conversion: {ex.Message}");
            return (requestBody, log.ToString());
        }
    }

    /// <summary>
    /// Builds a compact trace for the log, such as user(text) → assistant[text,tool_use] →
    /// user[tool_result]. Array content lists block types, string content shows (text), and
    /// anything else shows only the role. Invalid JSON, or a messages value that is not an array,
    /// gives (parse error).
    /// </summary>
    private static string GetMessageSummary(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("messages", out var msgs))
                return "(no messages)";
            var parts = new List<string>();
            for (int i = 0; i < msgs.GetArrayLength(); i++)
            {
                var msg = msgs[i];
                var role = msg.TryGetProperty("role", out var r) ? r.GetString() : "?";
                var content = msg.TryGetProperty("content", out var c);
                if (content && c.ValueKind == JsonValueKind.Array)
                {
                    var types = new List<string>();
                    foreach (var block in c.EnumerateArray())
                        if (block.TryGetProperty("type", out var t))
                            types.Add(t.GetString() ?? "?");
                    parts.Add($"{role}[{string.Join(",", types)}]");
                }
                else if (content && c.ValueKind == JsonValueKind.String)
                    parts.Add($"{role}(text)");
                else
                    parts.Add(role ?? "?");
            }
            return string.Join(" → ", parts);
        }
        catch { return "(parse error)"; }
    }

    /// <summary>
    /// Indices come in the ascending order of the calling loop and are removed from last to first,
    /// so earlier removals do not shift later ones. Messages with string content, an empty array or
    /// any block other than tool_result are kept.
    /// </summary>
    private static void RemoveUserToolResultMessages(System.Text.Json.Nodes.JsonArray messages, List<int> userMsgIndices)
    {
        var indicesToRemove = new List<int>();
        foreach (var idx in userMsgIndices)
        {
            if (messages[idx] is not System.Text.Json.Nodes.JsonObject msg)
                continue;
            var content = msg["content"];
            var isToolOnly = content is System.Text.Json.Nodes.JsonArray arr &&
                arr.Count > 0 &&
                arr.All(b => b is System.Text.Json.Nodes.JsonObject o && o["type"]?.GetValue<string>() == "tool_result");
            if (isToolOnly)
                indicesToRemove.Add(idx);
        }
        for (int i = indicesToRemove.Count - 1; i >= 0; i--)
            messages.RemoveAt(indicesToRemove[i]);
    }

    /// <summary>
    /// Serialising and reparsing yields a parentless copy that can be attached to a new array.
    /// </summary>
    private static System.Text.Json.Nodes.JsonNode DeepClone(System.Text.Json.Nodes.JsonNode node)
    {
        var json = node.ToJsonString();
        return System.Text.Json.Nodes.JsonNode.Parse(json)!;
    }

    // ─── Helpers ──────────────────────────────────────────────────────────

    private static string RewriteModel(string requestBody, string model)
    {
        // Top-level properties are copied into a dictionary and model is replaced or added, with
        // every other field kept as its parsed JSON value. EnumerateObject throws for a root that
        // is not an object.
        var doc = JsonDocument.Parse(requestBody);
        var dict = new Dictionary<string, JsonElement>();
        foreach (var prop in doc.RootElement.EnumerateObject())
            dict[prop.Name] = prop.Value;
        dict["model"] = JsonSerializer.SerializeToElement(model);
        return JsonSerializer.Serialize(dict);
    }

    /// <summary>
    /// A stream field that is not a boolean, or a body that does not parse, counts as not
    /// streaming.
    /// </summary>
    private static bool IsStreamingRequest(string requestBody)
    {
        try
        {
            using var doc = JsonDocument.Parse(requestBody);
            if (doc.RootElement.TryGetProperty("stream", out var stream))
                return stream.GetBoolean();
        }
        catch { }
        return false;
    }

    private static void CopyResponseHeaders(HttpResponseMessage from, HttpResponse to)
    {
        // Hop-by-hop and server headers are skipped; content headers are copied after the message
        // headers and overwrite any header of the same name.
        var skipHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "transfer-encoding", "connection", "keep-alive", "server"
        };
        foreach (var header in from.Headers)
        {
            if (!skipHeaders.Contains(header.Key))
                to.Headers[header.Key] = header.Value.ToArray();
        }
        foreach (var header in from.Content.Headers)
        {
            if (!skipHeaders.Contains(header.Key))
                to.Headers[header.Key] = header.Value.ToArray();
        }
    }
}
