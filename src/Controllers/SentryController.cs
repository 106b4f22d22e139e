/*
 * Receives error and message reports posted by browser code and forwards each one to Sentry as an
 * envelope over HTTP. Each action validates its body, then calls a private sender that splits the
 * DSN constant into key, host and project, builds an event object, serializes it with
 * Newtonsoft.Json into a three-line envelope and posts it through the injected HttpClient. Error
 * reports also run their stack text through a regex frame parser and their user agent through a
 * substring browser check. Exceptions thrown while sending are logged and answered with 500. The
 * classes at the end are the request body shapes.
 */
using Microsoft.AspNetCore.Mvc;
using System.Text;
using System.Net.Http;

namespace Code.Controllers;

/// <summary>
/// The [controller] token becomes "Sentry", so the two actions answer POST api/Sentry/client-error
/// and POST api/Sentry/client-message.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class SentryController : ControllerBase
{
    private readonly ILogger<SentryController> _logger;
    /// <summary>
    /// Created once per controller instance from the factory and shared by both send methods.
    /// </summary>
    private readonly HttpClient _httpClient;
    
    // Client-side Sentry DSN - replace with your actual DSN
    private const string ClientSentryDsn = "https://PUBLIC_KEY@sentry.example/PROJECT_ID";

    public SentryController(
        ILogger<SentryController> logger,
        IHttpClientFactory httpClientFactory)
    {
        _logger = logger;
        // The unnamed client has no base address, so each request carries the full Sentry URL
        // built from the DSN.
        _httpClient = httpClientFactory.CreateClient();
    }

    [HttpPost("client-error")]
    public async Task<IActionResult> ReportClientError([FromBody] ClientErrorReport error)
    {
        // The try also covers DSN parsing and serialization, so any exception from the send path
        // becomes a logged 500 rather than an unhandled error.
        try
        {
            // Body properties default to empty strings, so a missing Message and a JSON null both
            // fail this check and return 400 before anything is sent.
            if (error == null || string.IsNullOrEmpty(error.Message))
            {
                return BadRequest(new { message = "Invalid error report".Translate() });
            }

            // Forward to client Sentry instance
            await SendToClientSentryAsync(error);

            // A non-success reply from Sentry is only logged inside the sender, so this 200 means
            // the request was sent, not that Sentry stored it.
            return Ok(new { message = "Error reported to Sentry".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to forward client error to Sentry");
            return StatusCode(500, new { message = "Failed to report error".Translate() });
        }
    }

    /// <summary>
    /// Same flow as the error endpoint, but the body carries only a message and a level, with no
    /// stack or context.
    /// </summary>
    [HttpPost("client-message")]
    public async Task<IActionResult> ReportClientMessage([FromBody] ClientMessageReport message)
    {
        try
        {
            if (message == null || string.IsNullOrEmpty(message.Message))
            {
                return BadRequest(new { message = "Invalid message report".Translate() });
            }

            // Forward to client Sentry instance
            await SendMessageToClientSentryAsync(message);

            return Ok(new { message = "Message reported to Sentry".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to forward client message to Sentry");
            return StatusCode(500, new { message = "Failed to report message".Translate() });
        }
    }

    private async Task SendToClientSentryAsync(ClientErrorReport error)
    {
        // Parse DSN
        var dsnParts = ClientSentryDsn.Split('@');
        var publicKey = dsnParts[0].Split("https://")[1];
        var hostAndProject = dsnParts[1];
        var host = hostAndProject.Split('/')[0];
        var projectId = hostAndProject.Split('/')[1];

        // Construct Sentry envelope endpoint
        var sentryUrl = $"https://{host}/api/{projectId}/envelope/?sentry_key={publicKey}&sentry_version=7&sentry_client=sentry.javascript.browser";

        // Create envelope
        var eventId = Guid.NewGuid().ToString();
        
        // Create exception value
        var exceptionType = !string.IsNullOrEmpty(error.Type) ? error.Type : "Error";
        // With Type "TypeError" and Message "x is undefined", the text is "TypeError: x is
        // undefined", followed by a newline and the raw stack when one is present. This full text
        // goes into message.formatted, while exception.value below keeps only the bare message.
        var exceptionValue = exceptionType + ": " + error.Message;
        if (!string.IsNullOrEmpty(error.StackTrace))
        {
            exceptionValue += "\n" + error.StackTrace;
        }

        var eventData = new
        {
            event_id = eventId,
            timestamp = DateTime.UtcNow.ToString("o"),
            message = new
            {
                formatted = exceptionValue
            },
            exception = new
            {
                values = new[]
                {
                    new
                    {
                        // The type falls back to "Error" when the client sent none. The stacktrace
                        // object is null when there is no stack text, so ParseStackTrace is not
                        // called then.
                        type = exceptionType,
                        value = error.Message,
                        stacktrace = !string.IsNullOrEmpty(error.StackTrace) ? new
                        {
                            frames = ParseStackTrace(error.StackTrace)
                        } : null,
                        mechanism = new
                        {
                            type = "generic",
                            handled = true
                        }
                    }
                }
            },
            request = new
            {
                url = error.Context?.Url,
                headers = new
                {
                    userAgent = error.Context?.UserAgent
                }
            },
            user = !string.IsNullOrEmpty(error.Context?.UserId) ? new
            {
                id = error.Context.UserId
            } : null,
            environment = "production",
            platform = "javascript",
            sdk = new
            {
                name = "sentry.javascript.browser",
                version = "8.46.0"
            },
            contexts = new
            {
                browser = new
                {
                    name = GetBrowserName(error.Context?.UserAgent)
                }
            }
        };

        // Create envelope format (newline-delimited JSON)
        // Envelope must have three lines: envelope header, item header, and payload
        var envelopeHeader = $"{{\"sent_at\":\"{DateTime.UtcNow:o}\",\"sdk\":{{\"name\":\"sentry.javascript.browser\",\"version\":\"8.46.0\"}}}}";
        // The item header gives no length, so the payload must fit on one line. SerializeObject
        // without formatting writes no newlines and escapes the newlines inside the stack string.
        var itemHeader = "{\"type\":\"event\"}";
        var envelope = new List<string>
        {
            envelopeHeader,
            itemHeader,
            Newtonsoft.Json.JsonConvert.SerializeObject(eventData)
        };
        // The result is the envelope header, the item header and the event JSON, separated by
        // single '\n' characters. Sentry reads them line by line.
        var envelopeData = string.Join("\n", envelope);

        var request = new HttpRequestMessage(HttpMethod.Post, sentryUrl);
        request.Content = new StringContent(
            envelopeData, 
            Encoding.UTF8, 
            "application/x-sentry-envelope");

        var response = await _httpClient.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            // Only a thrown exception reaches the caller. A 4xx or 5xx reply from Sentry ends up
            // only in this warning.
            _logger.LogWarning("Failed to send to Sentry: {StatusCode}", response.StatusCode);
        }
    }

    private async Task SendMessageToClientSentryAsync(ClientMessageReport message)
    {
        // Parse DSN
        var dsnParts = ClientSentryDsn.Split('@');
        var publicKey = dsnParts[0].Split("https://")[1];
        var hostAndProject = dsnParts[1];
        var host = hostAndProject.Split('/')[0];
        var projectId = hostAndProject.Split('/')[1];

        // Construct Sentry envelope endpoint
        var sentryUrl = $"https://{host}/api/{projectId}/envelope/?sentry_key={publicKey}&sentry_version=7&sentry_client=sentry.javascript.browser";

        // Create envelope
        var eventId = Guid.NewGuid().ToString();
        
        // Map level to valid Sentry level enum
        var level = !string.IsNullOrEmpty(message.Level) ? message.Level.ToLower() : "info";
        // The level is lower-cased first, so "WARNING" maps to "warning". Unknown values such as
        // "warn", and an empty level, fall back to "info".
        var sentryLevel = level switch
        {
            "debug" => "debug",
            "info" => "info",
            "warning" => "warning",
            "error" => "error",
            "fatal" => "fatal",
            _ => "info"
        };

        var eventData = new
        {
            event_id = eventId,
            timestamp = DateTime.UtcNow.ToString("o"),
            message = CreateMessageObject(message.Message),
            level = sentryLevel,
            environment = "production",
            platform = "javascript",
            sdk = new
            {
                name = "sentry.javascript.browser",
                version = "8.46.0"
            }
        };

        // Create envelope format (newline-delimited JSON)
        var envelopeHeader = $"{{\"sent_at\":\"{DateTime.UtcNow:o}\",\"sdk\":{{\"name\":\"sentry.javascript.browser\",\"version\":\"8.46.0\"}}}}";
        var itemHeader = "{\"type\":\"event\"}";
        var envelope = new List<string>
        {
            envelopeHeader,
            itemHeader,
            Newtonsoft.Json.JsonConvert.SerializeObject(eventData)
        };
        var envelopeData = string.Join("\n", envelope);

        var request = new HttpRequestMessage(HttpMethod.Post, sentryUrl);
        request.Content = new StringContent(
            envelopeData, 
            Encoding.UTF8, 
            "application/x-sentry-envelope");

        // Here the response status is not read. Only a thrown exception, such as a network
        // failure, reaches the caller's catch.
        await _httpClient.SendAsync(request);
    }

    private object CreateMessageObject(string msg)
    {
        return new
        {
            formatted = msg
        };
    }

    /// <summary>
    /// Returns an empty list for empty input. Otherwise it returns one frame per line whose text
    /// matches a pattern and yields a URL. Lines that match nothing, such as a leading "TypeError:
    /// msg" line, are dropped.
    /// </summary>
    private List<object> ParseStackTrace(string stackTrace)
    {
        var frames = new List<object>();
        if (string.IsNullOrEmpty(stackTrace)) return frames;

        // Parse JavaScript stack trace - handles various formats:
        // - Firefox/Safari: "functionName@https://file.js:line:column"
        // - Chrome: "at functionName (https://file.js:line:column)"
        // - Anonymous: "@https://file.js:line:column"
        var lines = stackTrace.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (string.IsNullOrEmpty(trimmed)) continue;
            
            // Try multiple patterns to match different stack trace formats
            // Pattern 1: Chrome-style "at functionName (url:line:col)"
            // Pattern 2: Firefox/Safari-style "functionName@url:line:col"
            // Pattern 3: Simple "url:line:col"
            // Pattern 4: Anonymous "@url:line:col"
            
            var match = System.Text.RegularExpressions.Regex.Match(trimmed, 
                @"at\s+([^\s]+)\s*\((.+):(\d+):(\d+)\)|" +                        // Chrome format with parentheses
                @"at\s+(https?://[^\s]+):(\d+):(\d+)|" +                          // Chrome format without parentheses
                @"at\s+([^:]+):(\d+):(\d+)|" +                                    // Chrome simple format
                @"([^\s]+)@(.+):(\d+):(\d+)|" +                                   // Firefox/Safari format with function name
                @"<anonymous>\s+(https?://[^:]+):(\d+):(\d+)|" +                  // Anonymous with URL
                @"(https?://[^:]+):(\d+):(\d+)");                                  // Simple URL format (no function name)
            
            // The six alternatives are tried left to right at each position, and their capture
            // groups are numbered across the whole pattern: 1 to 4, 5 to 7, 8 to 10, 11 to 14, 15
            // to 17 and 18 to 20. So exactly one group set is filled, and the branches below find
            // it by testing the first group of each set.
            if (match.Success)
            {
                string? functionName = null;
                string? url = null;
                string? lineNumStr = null;
                string? colNumStr = null;
                
                // Extract based on which pattern matched
                if (!string.IsNullOrEmpty(match.Groups[1].Value))
                {
                    // Chrome format with parentheses
                    functionName = match.Groups[1].Value;
                    url = match.Groups[2].Value;
                    lineNumStr = match.Groups[3].Value;
                    colNumStr = match.Groups[4].Value;
                }
                else if (!string.IsNullOrEmpty(match.Groups[5].Value))
                {
                    // Chrome format without parentheses
                    url = match.Groups[5].Value;
                    lineNumStr = match.Groups[6].Value;
                    colNumStr = match.Groups[7].Value;
                    functionName = "<anonymous>";
                }
                else if (!string.IsNullOrEmpty(match.Groups[8].Value))
                {
                    // Chrome simple format
                    url = match.Groups[8].Value;
                    lineNumStr = match.Groups[9].Value;
                    colNumStr = match.Groups[10].Value;
                    functionName = "<anonymous>";
                }
                else if (!string.IsNullOrEmpty(match.Groups[11].Value))
                {
                    // Firefox/Safari format with function name
                    functionName = match.Groups[11].Value;
                    url = match.Groups[12].Value;
                    lineNumStr = match.Groups[13].Value;
                    colNumStr = match.Groups[14].Value;
                }
                else if (!string.IsNullOrEmpty(match.Groups[15].Value))
                {
                    // Anonymous with URL
                    url = match.Groups[15].Value;
                    lineNumStr = match.Groups[16].Value;
                    colNumStr = match.Groups[17].Value;
                    functionName = "<anonymous>";
                }
                else if (!string.IsNullOrEmpty(match.Groups[18].Value))
                {
                    // Simple URL format
                    url = match.Groups[18].Value;
                    lineNumStr = match.Groups[19].Value;
                    colNumStr = match.Groups[20].Value;
                    functionName = "<anonymous>";
                }
                
                if (!string.IsNullOrEmpty(url))
                {
                    // TryParse leaves 0 when the digits overflow an int, for example a line number
                    // of 99999999999. The frame is still kept in that case.
                    var lineNum = int.TryParse(lineNumStr, out var ln) ? ln : 0;
                    var colNum = int.TryParse(colNumStr, out var cn) ? cn : 0;
                    
                    // These property names are the frame fields Sentry reads, so renaming them
                    // changes what Sentry receives.
                    frames.Add(new
                    {
                        filename = url,
                        lineno = lineNum,
                        colno = colNum,
                        function = functionName
                    });
                }
            }
        }

        // Reverse to match Sentry convention (newest last)
        frames.Reverse();

        // JavaScript stacks list the throwing call first, so [thrower, caller] has been reversed
        // to [caller, thrower].
        return frames;
    }

    /// <summary>
    /// Order matters. A Chrome user agent also contains "Safari", so Chrome must be tested before
    /// Safari, and any string containing "Edge" is reported as Edge even if it also names Chrome.
    /// </summary>
    private string GetBrowserName(string? userAgent)
    {
        if (string.IsNullOrEmpty(userAgent)) return "Unknown";

        if (userAgent.Contains("Edge")) return "Edge";
        if (userAgent.Contains("Firefox")) return "Firefox";
        if (userAgent.Contains("Chrome")) return "Chrome";
        if (userAgent.Contains("Safari")) return "Safari";
        
        return "Unknown";
    }
}

/// <summary>
/// Bound from the client-error request body. Fields left out of the JSON stay as empty strings,
/// which the sender's IsNullOrEmpty checks treat as absent.
/// </summary>
public class ClientErrorReport
{
    public string Type { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string StackTrace { get; set; } = string.Empty;
    public ErrorContext? Context { get; set; }
    public string EventId { get; set; } = string.Empty;
}

/// <summary>
/// Optional on the report. When it is null, url and userAgent go out as null, user is omitted as
/// null, and the browser name becomes "Unknown".
/// </summary>
public class ErrorContext
{
    public string Url { get; set; } = string.Empty;
    public string UserAgent { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
}

/// <summary>
/// Bound from the client-message request body. An empty Level is sent to Sentry as "info".
/// </summary>
public class ClientMessageReport
{
    public string Message { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
}
