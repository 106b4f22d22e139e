using Microsoft.AspNetCore.Http;

namespace Code.Middleware;

/// <summary>
/// Middleware to handle debug user agent for development environment.
/// </summary>
public class DebugUserAgentMiddleware
{
    private readonly RequestDelegate _next;
    private readonly string _debugUserAgent;

    public DebugUserAgentMiddleware(RequestDelegate next, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _next = next;
        // Read from the environment, not the injected configuration; an unset variable becomes
        // empty, which disables matching.
        _debugUserAgent = Environment.GetEnvironmentVariable("DEV_DEBUG_USERAGENT") ?? "";
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Only process if debug user agent is configured
        if (!string.IsNullOrEmpty(_debugUserAgent))
        {
            // Get the current user agent from the request
            var userAgent = context.Request.Headers["User-Agent"].FirstOrDefault();
            
            // Check if the current user agent matches the debug user agent
            if (string.Equals(userAgent, _debugUserAgent, StringComparison.OrdinalIgnoreCase))
            {
                // Only flags the request for later components; the next delegate always runs
                // either way.
                context.Items["DebugUserAgent"] = true;
            }
        }

        await _next(context);
    }
}
