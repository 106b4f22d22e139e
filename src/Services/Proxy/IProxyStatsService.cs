/*
 * Declares a single asynchronous call that records statistics from a proxy request log.
 */
using Code.Services.Proxy.Models;
using GitignoreParserNet;

namespace Code.Services.Proxy;

public interface IProxyStatsService
{
    Task RecordRequestStatsAsync(ProxyRequestLog log);
}
