/*
 * Contract for a routed WebSocket endpoint, which sends replies by raising Response instead of
 * returning them.
 */
using System;
using System.Threading.Tasks;

namespace IXRIRIX.Common.Extensibility.WebServer
{
    public interface IWebSocketHandler
    {
        event EventHandler<PreparedWsResponse> Response;

        Task HandleClientConnected(PreparedWsRequest request);
        void HandleMessage(PreparedWsRequest request);
    }
}
