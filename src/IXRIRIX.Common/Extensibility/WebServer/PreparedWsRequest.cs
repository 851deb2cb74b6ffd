/*
 * Carries one WebSocket event to a handler: the connection's context id, the message bytes, the
 * raw URL and the headers.
 */
using System.Collections.Specialized;

namespace IXRIRIX.Common.Extensibility.WebServer
{
    public class PreparedWsRequest
    {
        public PreparedWsRequest(string contextId, byte[] payload, string rawUrl, NameValueCollection headers)
        {
            ContextId = contextId;
            Payload = payload;
            RawUrl = rawUrl;
            Headers = headers;
        }

        /// <summary>
        /// A handler puts this id into a PreparedWsResponse to address this same connection.
        /// </summary>
        public string ContextId { get; }
        public byte[] Payload { get; }
        public string RawUrl { get; }
        public NameValueCollection Headers { get; }
    }
}
