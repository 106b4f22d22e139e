/*
 * Exposes the proxy's optional port number and whether it is active.
 */
using GitignoreParserNet;

namespace Code.Services.Proxy;

public interface IProxyPortProvider
{
    int? Port { get; }
    bool IsActive { get; }
}
