/*
 * Reply bytes for a WebSocket connection named by its context id; the tests expect a null id to
 * reach all of the handler's clients.
 */
namespace IXRIRIX.Common.Extensibility.WebServer
{
    public class PreparedWsResponse
    {
        public PreparedWsResponse(string contextId, byte[] body)
        {
            ContextId = contextId;
            Body = body;
        }

        public string ContextId { get; }
        public byte[] Body { get; }
    }
}
