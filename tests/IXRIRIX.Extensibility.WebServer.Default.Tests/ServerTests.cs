/*
 * Integration tests run the default server on a free loopback port and drive it with HttpClient,
 * raw TCP and ClientWebSocket; unit tests check Router, the branding URLs and cancellation. Each
 * server test registers handlers, runs the server only inside Serve, and ends it by canceling the
 * token. Serve fails the test if Run has not finished within five seconds. Static helpers share
 * one HttpClient and create fresh ten-second timeouts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXRIRIX.Common.Extensibility.WebServer;
using IXRIRIX.Extensibility.WebServer.Example;
using Xunit;

namespace IXRIRIX.Extensibility.WebServer.Default.Tests
{
    public class ServerTests
    {
        #region Helpers
        /// <summary>
        /// Adapts a delegate to IHttpHandler; a throwing delegate throws synchronously from
        /// HandleRequest, before any task exists.
        /// </summary>
        private class FuncHttpHandler : IHttpHandler
        {
            public Func<PreparedHttpRequest, PreparedHttpResponse> Handle;

            public Task<PreparedHttpResponse> HandleRequest(PreparedHttpRequest request)
            {
                return Task.FromResult(Handle(request));
            }
        }

        private static DefaultWebServer NewServer()
        {
            // Port 0 lets the OS pick a free port, and the listener is stopped so the server can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return new DefaultWebServer(new[] { $"http://localhost:{port}/" });
        }

        private static async Task Serve(DefaultWebServer server, Func<Task> use)
        {
            using (var cts = new CancellationTokenSource())
            {
                // Run is started but not awaited, so the body runs while the server listens.
                var run = server.Run(cts.Token);
                try
                {
                    await use();
                }
                finally
                {
                    cts.Cancel();
                    // Rethrows Run's failure, or throws TimeoutException if Run has not ended
                    // within five seconds.
                    await run.WaitAsync(TimeSpan.FromSeconds(5));
                }
            }
        }

        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Each access creates a new source, so each use gets its own ten-second timeout.
        /// </summary>
        private static CancellationToken Soon => new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

        private static async Task<string> Receive(ClientWebSocket ws)
        {
            var buffer = new byte[1024];
            // Reads one receive result of up to 1024 bytes, which is enough for these short text
            // messages.
            var result = await ws.ReceiveAsync(buffer, Soon);
            return Encoding.UTF8.GetString(buffer, 0, result.Count);
        }
        #endregion

        [Fact]
        public async Task ServesHttpRequestThroughRegisteredHandler()
        {
            var server = NewServer();
            // A 3000-byte body checks that the whole body reaches the handler.
            var body = new string('b', 3000);
            PreparedHttpRequest received = null;
            server.HttpHandlers.Register("/api", new FuncHttpHandler
            {
                Handle = request =>
                {
                    received = request;
                    return new PreparedHttpResponse
                    {
                        StatusCode = HttpStatusCode.Created,
                        ContentType = "text/plain",
                        CorsHeaders = true,
                        ExtraHeaders = new NameValueCollection { { "X-Extra", "yes" } },
                        Body = Encoding.UTF8.GetBytes("done")
                    };
                }
            });

            await Serve(server, async () =>
            {
                // The handler is registered at '/api'; '/api/items?id=1' reaches it by prefix, and
                // the handler sees the full path and query.
                var response = await Client.PostAsync(server.BaseUris[0] + "api/items?id=1", new StringContent(body));

                Assert.Equal(HttpStatusCode.Created, response.StatusCode);
                Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
                Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
                // CorsHeaders = true is expected to add these three headers with fixed values.
                Assert.Equal("POST, GET, DELETE", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
                Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Headers").Single());
                Assert.Equal("yes", response.Headers.GetValues("X-Extra").Single());
                Assert.Equal("done", await response.Content.ReadAsStringAsync());
            });

            Assert.Equal("POST", received.Method);
            Assert.Equal("/api/items?id=1", received.Url.PathAndQuery);
            Assert.Equal(body, Encoding.UTF8.GetString(received.Body));
        }

        [Fact]
        public async Task AnswersNotFoundWithoutHandlerAndServerErrorWhenHandlerThrows()
        {
            var server = NewServer();
            server.HttpHandlers.Register("/fail", new FuncHttpHandler { Handle = request => throw new InvalidOperationException() });

            await Serve(server, async () =>
            {
                // No prefix matches 'missing', since only '/fail' is registered, so the answer is
                // 404.
                Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync(server.BaseUris[0] + "missing")).StatusCode);
                // HandleHttpRequest turns the handler's exception into a 500.
                Assert.Equal(HttpStatusCode.InternalServerError, (await Client.GetAsync(server.BaseUris[0] + "fail")).StatusCode);

                using (var tcp = new TcpClient("localhost", new Uri(server.BaseUris[0]).Port))
                {
                    // Declares 9 body bytes but sends only 4 ('half'), then closes the send side
                    // so the body cannot be completed; the server is expected to answer 500.
                    await tcp.Client.SendAsync(Encoding.ASCII.GetBytes("POST / HTTP/1.1\r\nHost: localhost\r\nContent-Length: 9\r\n\r\nhalf"));
                    tcp.Client.Shutdown(SocketShutdown.Send);
                    var answer = new byte[12];
                    await tcp.Client.ReceiveAsync(answer, Soon);
                    Assert.Equal("HTTP/1.1 500", Encoding.ASCII.GetString(answer));
                }

                var ws = new ClientWebSocket();
                // Keeps the handshake status, so the 404 can be read after the failed connect.
                ws.Options.CollectHttpResponseDetails = true;
                await Assert.ThrowsAsync<WebSocketException>(() => ws.ConnectAsync(new Uri(server.BaseUris[0].Replace("http", "ws") + "missing"), Soon));
                Assert.Equal(HttpStatusCode.NotFound, ws.HttpStatusCode);
            });
        }

        [Fact]
        public async Task WebSocketRepliesReachTheNamedClientOrAllClientsOfTheHandler()
        {
            var server = NewServer();
            server.WsHandlers.Register("/chat", new ChatHandler());
            server.WsHandlers.Register("/other", new ChatHandler());

            await Serve(server, async () =>
            {
                // Records a baseline of free worker threads before three connections are opened.
                ThreadPool.GetAvailableThreads(out var freeThreads, out _);
                var clients = new List<ClientWebSocket>();
                foreach (var path in new[] { "chat", "chat", "other" })
                {
                    var client = new ClientWebSocket();
                    await client.ConnectAsync(new Uri(server.BaseUris[0].Replace("http", "ws") + path), Soon);
                    // ChatHandler greets each new connection by its own context id.
                    Assert.StartsWith("Welcome", await Receive(client));
                    clients.Add(client);
                }

                // The second /chat client sends; ChatHandler replies with a null id, so both /chat
                // clients get the message.
                await clients[1].SendAsync(Encoding.UTF8.GetBytes("hi"), WebSocketMessageType.Text, true, Soon);
                Assert.Equal("hi", await Receive(clients[0]));
                Assert.Equal("hi", await Receive(clients[1]));

                await clients[2].SendAsync(Encoding.UTF8.GetBytes("own"), WebSocketMessageType.Text, true, Soon);
                // The /other handler echoes the message to its own client.
                Assert.Equal("own", await Receive(clients[2]));

                // Abort drops the connections without a close handshake.
                clients.ForEach(client => client.Abort());
                await Task.Delay(1000);
                ThreadPool.GetAvailableThreads(out var freeThreadsAfter, out _);
                // With three clients, at most two fewer worker threads may be free than at the
                // baseline; a larger drop means per-connection work kept holding threads after the
                // clients were gone.
                Assert.True(freeThreadsAfter > freeThreads - clients.Count);
            });
        }

        [Fact]
        public void RouterMatchesLongestRegisteredPrefixIgnoringQuery()
        {
            // Plain strings act as handlers here, so only the matching is tested.
            var router = new Router<string>();
            router.Register("/", "root");
            router.Register("/api", "api");
            router.Register("/api/v2", "v2");

            Assert.Equal("v2", router.MatchHandlerByUrl("/api/v2/items"));
            // The query contains '/api/v2', but matching uses only '/api/v1', so '/api' wins over
            // '/'.
            Assert.Equal("api", router.MatchHandlerByUrl("/api/v1?q=/api/v2"));
            // '/' is a prefix of every path, so it serves anything else.
            Assert.Equal("root", router.MatchHandlerByUrl("/other"));
            Assert.Null(new Router<string>().MatchHandlerByUrl("/api"));
        }

        [Fact]
        public void FromBrandingTakesUrlsFromShippedSettings()
        {
            // Depends on Branding.json being copied next to the test binaries.
            Assert.Equal(new[] { "http://localhost:8085/" }, DefaultWebServer.FromBranding().BaseUris);
        }

        [Fact]
        public async Task CancellingTokenEndsRun()
        {
            using (var cts = new CancellationTokenSource())
            {
                var run = NewServer().Run(cts.Token);
                // Run stays pending while the token is not canceled.
                Assert.False(run.IsCompleted);

                cts.Cancel();
                // Passes only if Run ends within five seconds of the cancel.
                await run.WaitAsync(TimeSpan.FromSeconds(5));
            }
        }
    }
}
