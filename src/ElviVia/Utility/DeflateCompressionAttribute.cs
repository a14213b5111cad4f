/*
 * Compresses an MVC action's response with deflate when the request's Accept-Encoding header
 * contains "deflate" in any letter case. It does this by marking the response and wrapping its
 * output filter before the action runs, so later output goes through the compressor.
 */
using System.IO.Compression;
using System.Web.Mvc;

namespace ElviVia.Utility
{
    /// <summary>Deflates the action's answer when the request accepts deflate.</summary>
    public class DeflateCompressionAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            var request = filterContext.HttpContext.Request;
            var response = filterContext.HttpContext.Response;
            string acceptEncoding = request.Headers["Accept-Encoding"];
            if (string.IsNullOrEmpty(acceptEncoding) || !acceptEncoding.ToLowerInvariant().Contains("deflate")) return;
            response.AppendHeader("Content-Encoding", "deflate");
            // The new stream wraps the current filter, so any filter already set still receives
            // the compressed bytes.
            response.Filter = new DeflateStream(response.Filter, CompressionMode.Compress);
        }
    }
}
