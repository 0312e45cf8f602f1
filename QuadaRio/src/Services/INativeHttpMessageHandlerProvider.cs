using System.Net;
using System.Net.Http;

namespace QuadaRio.Services
{
    /// <summary>
    /// Platform service (DependencyService) giving the HTTP handler for cloud requests; the handler
    /// must keep the session cookies in the given container.
    /// </summary>
    public interface INativeHttpMessageHandlerProvider
    {
        HttpMessageHandler Get(CookieContainer cookies);
    }
}
