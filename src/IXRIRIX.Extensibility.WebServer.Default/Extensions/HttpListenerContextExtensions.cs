/*
 * Extension methods that copy a prepared response's status, content type, encoding, headers and
 * body onto an HttpListener response, or abort it with a status code.
 */
using System.Net;
using System.Threading.Tasks;
using IXRIRIX.Common.Extensibility.WebServer;

namespace IXRIRIX.Extensibility.WebServer.Default.Extensions
{
    public static class HttpListenerContextExtensions
    {
        #region WritePreparedResponse
        public async static Task WritePreparedResponse(this HttpListenerContext ctx, PreparedHttpResponse rp)
        {
            // The status is set before any body bytes are written, because the first write sends
            // the headers.
            ctx.Response.StatusCode = (int)rp.StatusCode;

            if (!string.IsNullOrEmpty(rp.ContentType))
                ctx.Response.ContentType = rp.ContentType;

            if (rp.ContentEncoding != null)
                ctx.Response.ContentEncoding = rp.ContentEncoding;

            if (rp.CorsHeaders)
            {
                ctx.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                ctx.Response.Headers.Add("Access-Control-Allow-Methods", "POST, GET, DELETE");
                ctx.Response.Headers.Add("Access-Control-Allow-Headers", "*");
            }
            if (rp.ExtraHeaders != null)
            {
                foreach (string key in rp.ExtraHeaders)
                {
                    // The indexer replaces existing values, so extra headers override the CORS
                    // headers set above.
                    ctx.Response.Headers[key] = rp.ExtraHeaders[key];
                }
            }

            if (rp.Body != null)
                await ctx.Response.OutputStream.WriteAsync(rp.Body, 0, rp.Body.Length);
        }
        #endregion
        #region Abort
        /// <summary>
        /// With no code given, this aborts with 500, and the response is closed at once.
        /// </summary>
        public static void AbortResponse(this HttpListenerContext ctx, HttpStatusCode code = HttpStatusCode.InternalServerError)
        {
            ctx.Response.StatusCode = (int)code;
            ctx.Response.Close();
        }
        #endregion
    }
}
