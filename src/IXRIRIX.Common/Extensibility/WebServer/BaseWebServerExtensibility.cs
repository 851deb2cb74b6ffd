/*
 * Base for a web server host. Subclasses supply the base URLs, run the listener and deliver
 * WebSocket replies, while this class holds the HTTP and WebSocket routers and turns an HTTP
 * request into a response. Registering a WebSocket handler subscribes the subclass's reply sender
 * to that handler's Response event.
 */
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace IXRIRIX.Common.Extensibility.WebServer
{
    public abstract class BaseWebServerExtensibility
    {
        #region Instance
        protected BaseWebServerExtensibility(string[] urls)
        {
            BaseUris = urls;
            WsHandlers = new Router<IWebSocketHandler>(handler => handler.Response += SendWebsocketResponse);
        }
        #endregion

        #region Properties
        public string[] BaseUris { get; }
        public Router<IHttpHandler> HttpHandlers { get; } = new Router<IHttpHandler>();
        public Router<IWebSocketHandler> WsHandlers { get; }
        #endregion

        #region Methods
        public abstract Task Run(CancellationToken token);

        protected async Task<PreparedHttpResponse> HandleHttpRequest(PreparedHttpRequest request)
        {
            // The router ignores the query, so only the path chooses the handler.
            var handler = HttpHandlers.MatchHandlerByUrl(request.Url.PathAndQuery);
            if (handler == null)
                return new PreparedHttpResponse { StatusCode = HttpStatusCode.NotFound };

            try
            {
                // A handler that throws, either directly or from its task, yields a 500 with no
                // body.
                return await handler.HandleRequest(request);
            }
            catch
            {
                return new PreparedHttpResponse { StatusCode = HttpStatusCode.InternalServerError };
            }
        }

        protected abstract void SendWebsocketResponse(object sender, PreparedWsResponse e);
        #endregion
    }
}
