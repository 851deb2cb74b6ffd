// Example host: stands in for the IXRIRIX application, which is not here.
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXRIRIX.Common.Extensibility.WebServer;
using IXRIRIX.Extensibility.WebServer.Default;

namespace IXRIRIX.Extensibility.WebServer.Example
{
    public static class Program
    {
        public static async Task Main()
        {
            // The tests expect the base URLs to come from the shipped branding settings.
            var server = DefaultWebServer.FromBranding();
            // Matching is by prefix, so this handler also serves '/echo/x' and '/echoes'.
            server.HttpHandlers.Register("/echo", new EchoHandler());
            server.WsHandlers.Register("/chat", new ChatHandler());

            using (var cts = new CancellationTokenSource())
            {
                // Cancel = true keeps the process alive on Ctrl+C, so Run ends through the token.
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; cts.Cancel(); };
                Console.WriteLine("Listening on " + string.Join(", ", server.BaseUris));
                await server.Run(cts.Token);
            }
        }
    }

    public class EchoHandler : IHttpHandler
    {
        public Task<PreparedHttpResponse> HandleRequest(PreparedHttpRequest request)
        {
            return Task.FromResult(new PreparedHttpResponse
            {
                ContentType = "text/plain",
                ContentEncoding = Encoding.UTF8,
                CorsHeaders = true,
                Body = Encoding.UTF8.GetBytes($"{request.Method} {request.Url.AbsolutePath}\n{Encoding.UTF8.GetString(request.Body)}\n")
            });
        }
    }

    public class ChatHandler : IWebSocketHandler
    {
        public event EventHandler<PreparedWsResponse> Response;

        public Task HandleClientConnected(PreparedWsRequest request)
        {
            // The greeting goes only to the new connection, addressed by its context id.
            Response?.Invoke(this, new PreparedWsResponse(request.ContextId, Encoding.UTF8.GetBytes("Welcome, " + request.ContextId)));
            return Task.CompletedTask;
        }

        public void HandleMessage(PreparedWsRequest request)
        {
            // With a null context id, the tests expect every client of this handler to get the
            // message, the sender included.
            Response?.Invoke(this, new PreparedWsResponse(null, request.Payload));
        }
    }
}
