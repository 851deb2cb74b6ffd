/*
 * Response that an IHttpHandler fills in. Status starts as 200 OK, and every other property starts
 * as null or false.
 */
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace IXRIRIX.Common.Extensibility.WebServer
{
    public class PreparedHttpResponse
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public string ContentType { get; set; }
        public Encoding ContentEncoding { get; set; }
        /// <summary>
        /// When true, the tests expect Access-Control-Allow-Origin, -Methods and -Headers on the
        /// reply.
        /// </summary>
        public bool CorsHeaders { get; set; }
        public NameValueCollection ExtraHeaders { get; set; }
        public byte[] Body { get; set; }
    }
}
