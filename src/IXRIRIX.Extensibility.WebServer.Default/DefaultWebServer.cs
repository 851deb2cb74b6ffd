/*
 * Hosts an HttpListener on the configured prefixes and accepts requests until the token is
 * cancelled, handing each one to a background task. Plain HTTP requests are buffered, passed to
 * HandleHttpRequest and written back. WebSocket upgrades are matched to a handler by raw URL and
 * wrapped in a WsClient, which runs a send loop that drains a queue and a receive loop that
 * assembles text messages for the handler. WsCollection keys connected clients by handler and
 * Sec-WebSocket-Key, so SendWebsocketResponse can route a handler's output to one client or to all
 * of its clients.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using IXRIRIX.Common.Branding;
using IXRIRIX.Common.Extensibility.WebServer;
using IXRIRIX.Common.Extensions;
using IXRIRIX.Extensibility.WebServer.Default.Extensions;

namespace IXRIRIX.Extensibility.WebServer.Default
{
    public class DefaultWebServer : BaseWebServerExtensibility
    {
        #region Instance
        public DefaultWebServer(string[] urls)
            : base(urls)
        {
        }

        public static DefaultWebServer FromBranding()
        {
            // The listener prefixes come from the current branding's string array setting.
            return new DefaultWebServer(Branding.Current.GetStringArray("ExtensibilityWebServerUrlsStringArray"));
        }
        #endregion

        #region Properties - Fields
        /// <summary>
        /// This is shared by all request tasks, so its concurrent dictionaries let connects,
        /// disconnects and sends overlap.
        /// </summary>
        private readonly WsCollection _wsCollection = new WsCollection();
        #endregion


        #region Methods
        public async override Task Run(CancellationToken token)
        {
            // This task completes on cancellation and is raced against GetContextAsync, so a
            // pending accept does not hold the loop open.
            var ctTask = token.WhenCanceled();

            using (var listener = new HttpListener())
            {
                foreach (string url in BaseUris)
                    listener.Prefixes.Add(url);

                listener.Start();
                
                while (!token.IsCancellationRequested)
                {
                    var contextTask = listener.GetContextAsync();

                    // When cancellation wins, the loop exits and disposing the listener stops it;
                    // the pending context task is left unawaited.
                    if (await Task.WhenAny(new Task[] { ctTask, contextTask }) == ctTask)
                        break;

                    // contextTask has already completed here, so Result does not block.
                    var ctx = contextTask.Result;
                    if (ctx.Request.IsWebSocketRequest)
                    {
                        // The request runs fire-and-forget so the accept loop can continue at
                        // once.
                        _ = Task.Run(() => ProcessWebSocketRequest(ctx, token), token);
                    }
                    else
                    {
                        _ = Task.Run(() => ProcessHttpRequest(ctx, token), token);
                    }
                }
            }
        }
        #endregion

        #region Http Processing
        private async Task ProcessHttpRequest(HttpListenerContext ctx, CancellationToken ct = new CancellationToken())
        {
            try
            {
                // The whole request body is buffered before the request is prepared.
                var body = await ctx.Request.InputStream.ReadFullyAsync(1024);

                var pReq = new PreparedHttpRequest(ctx.Request.Url, ctx.Request.HttpMethod, body, ctx.Request.Headers);
                var pRep = await HandleHttpRequest(pReq);

                await ctx.WritePreparedResponse(pRep);
            }
            catch
            {
                // A failure in reading, handling or writing sets status 500 and closes the
                // response.
                ctx.AbortResponse();
            }
            finally
            {
                // This also closes the response after a successful write; on the failure path
                // AbortResponse has already closed it.
                ctx.Response.Close();
            }
        }
        #endregion
        #region Websockets
        private async Task ProcessWebSocketRequest(HttpListenerContext ctx, CancellationToken ct = new CancellationToken())
        {
            // The raw URL (path plus query) selects the handler, and with no match the request
            // gets a 404 without an upgrade.
            var handler = WsHandlers.MatchHandlerByUrl(ctx.Request.RawUrl);
            if (handler == null)
            {
                ctx.AbortResponse(HttpStatusCode.NotFound);
                return;
            }

            WebSocketContext wsCtx = null;
            try
            {
                wsCtx = await ctx.AcceptWebSocketAsync(null);
            }
            catch
            {
                ctx.AbortResponse(HttpStatusCode.InternalServerError);
                return;
            }
            var ws = wsCtx.WebSocket;
            
            // Incoming messages carry only the connection key and payload; URL and headers are
            // passed just once, on the connect notification.
            var wsClient = new WsClient(wsCtx)
            {
                OnMessage = (WsClient.Message message) => { handler.HandleMessage(new PreparedWsRequest(wsCtx.SecWebSocketKey, message.Payload, null, null)); }
            };

            // The client is registered before HandleClientConnected, so responses sent during the
            // connect call can already find it.
            _wsCollection.RegisterClient(handler, wsClient);

            try
            {
                await handler.HandleClientConnected(new PreparedWsRequest(wsCtx.SecWebSocketKey, null, ctx.Request.RawUrl, ctx.Request.Headers));
                // This returns once either the send loop or the receive loop ends.
                await wsClient.Run(ct);

            }
            finally
            {
                // Cleanup runs even if the connect handler or the loops throw.
                _wsCollection.UnregisterClient(handler, wsClient);
                ws.Dispose();
            }
        }
        #endregion
        #region Send
        protected override void SendWebsocketResponse(object sender, PreparedWsResponse e)
        {
            // The sender must be an IWebSocketHandler, otherwise the cast throws
            // InvalidCastException.
            var handler = (IWebSocketHandler)sender;

            // A null ContextId reaches every client of the handler, a known id reaches that one
            // connection, and an unknown id reaches none.
            foreach (var receiver in _wsCollection.GetClients(handler, e.ContextId))
            {
                // This only enqueues the message; the client's send loop does the network write.
                receiver.Send(new WsClient.Message(e.Body));
            }
        }
        #endregion
    }

    /// <summary>
    /// Wraps one accepted WebSocket with an outgoing message queue and a callback for incoming text
    /// messages.
    /// </summary>
    public class WsClient
    {
        #region Instance
        public WsClient(WebSocketContext ctx)
        {
            Context = ctx;
        }
        #endregion

        #region Properties
        public WebSocketContext Context { get; }
        /// <summary>
        /// This is the handshake's Sec-WebSocket-Key, which WsCollection uses as the per-handler
        /// key.
        /// </summary>
        public string Id { get { return Context.SecWebSocketKey; } }
        #endregion
        #region Properties - Fields
        /// <summary>
        /// Send can be called from any thread while the send loop blocks waiting on this queue.
        /// </summary>
        private readonly BlockingCollection<Message> _messages = new BlockingCollection<Message>(new ConcurrentQueue<Message>());
        public Action<Message> OnMessage;
        #endregion

        #region Methods
        public void Send(Message message)
        {
            _messages.Add(message);
        }
        public Task Run(CancellationToken ct = new CancellationToken())
        {
            var done = new CancellationTokenSource();
            var taskSend = Task.Run(async () =>
            {
                // This waits for messages until done is cancelled, which then throws
                // OperationCanceledException out of the loop.
                foreach (var msg in _messages.GetConsumingEnumerable(done.Token))
                {
                    // Each queued payload goes out as a single, final text frame.
                    await Context.WebSocket.SendAsync(new ArraySegment<byte>(msg.Payload), WebSocketMessageType.Text, true, ct);
                }
            }, ct);
            var taskReceive = Task.Run(async () =>
            {
                // The one buffer is reused for every read; since each read returns at most 8192
                // bytes, a 20000-byte message needs at least three reads gathered into the
                // MemoryStream.
                var buffer = new ArraySegment<byte>(new byte[8192]);
                WebSocketReceiveResult result = null;
                do
                {
                    using (var ms = new MemoryStream())
                    {
                        do
                        {
                            result = await Context.WebSocket.ReceiveAsync(buffer, ct);

                            ms.Write(buffer.Array, buffer.Offset, result.Count);
                        } while (!result.EndOfMessage);

                        ms.Seek(0, SeekOrigin.Begin);

                        // A binary message ends the receive loop with an exception, while close
                        // frames match neither branch.
                        if (result.MessageType == WebSocketMessageType.Binary)
                            throw new NotSupportedException("Binary!");
                        else if (result.MessageType == WebSocketMessageType.Text)
                            OnMessage?.Invoke(new Message(ms.ToArray()));
                    }
                }
                while (result.CloseStatus.HasValue == false);
            }, ct);

            // Once either loop finishes, done is cancelled to end the send loop's wait; the
            // returned continuation completes without rethrowing the loops' exceptions.
            return Task.WhenAny(taskReceive, taskSend).ContinueWith(t => done.Cancel());
        }
        #endregion

        #region Sub
        public class Message
        {
            public Message(byte[] payload)
            {
                Payload = payload;
            }

            public byte[] Payload { get; }
        }
        #endregion
    }
    internal class WsCollection
    {
        /// <summary>
        /// The outer key is the handler and the inner key is the client Id.
        /// </summary>
        private readonly ConcurrentDictionary<IWebSocketHandler, ConcurrentDictionary<string, WsClient>> _webSockets = new ConcurrentDictionary<IWebSocketHandler, ConcurrentDictionary<string, WsClient>>();

        public WsClient[] GetClients(IWebSocketHandler webSocketHandler, string id = null)
        {
            if (_webSockets.TryGetValue(webSocketHandler, out var clients))
            {
                if (id == null)
                    return clients.Values.ToArray();
                else if (clients.TryGetValue(id, out var client))
                    return new[] { client };
            }

            // A missing handler or an unknown id yields an empty array, never null.
            return Enumerable.Empty<WsClient>().ToArray();
        }

        public void RegisterClient(IWebSocketHandler webSocketHandler, WsClient client)
        {
            // TryAdd ignores a second client with an Id that is already present, leaving the first
            // one registered.
            _webSockets.GetOrAdd(webSocketHandler, (x) => new ConcurrentDictionary<string, WsClient>())
                .TryAdd(client.Id, client);
        }

        public void UnregisterClient(IWebSocketHandler handler, WsClient wsClient)
        {
            if (_webSockets.TryGetValue(handler, out var sockets))
            {
                // The handler's inner dictionary remains even after its last client is removed.
                sockets.TryRemove(wsClient.Id, out _);
            }
        }
    }
}
