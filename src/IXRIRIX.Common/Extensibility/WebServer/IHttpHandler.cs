/*
 * Contract for code that turns one routed HTTP request into a response.
 */
using System.Threading.Tasks;

namespace IXRIRIX.Common.Extensibility.WebServer
{
    public interface IHttpHandler
    {
        Task<PreparedHttpResponse> HandleRequest(PreparedHttpRequest request);
    }
}
