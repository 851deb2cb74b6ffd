/*
 * Carries one incoming HTTP request to an IHttpHandler in get-only properties: the full URL, the
 * method, the complete body bytes and the headers.
 */
using System;
using System.Collections.Specialized;

namespace IXRIRIX.Common.Extensibility.WebServer
{
    public class PreparedHttpRequest
    {
        public PreparedHttpRequest(Uri url, string method, byte[] body, NameValueCollection headers)
        {
            Url = url;
            Method = method;
            Body = body;
            Headers = headers;
        }

        public Uri Url { get; }
        public string Method { get; }
        public byte[] Body { get; }
        public NameValueCollection Headers { get; }
    }
}
