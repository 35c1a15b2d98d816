/*
 * Holds the outcome of a proxied call: a network-error flag, the body, the HTTP status, and the
 * content type. The defaults describe an empty 200 OK JSON response.
 */
using System.Net.Mime;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using VelraVio;
using SyleLioClassLib.Models;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Services.Audit;

namespace VelraVio.server
{
    public class ProxyResult
    {
        /// <summary>
        /// Defaults to false, so a caller must set this to mark a network error.
        /// </summary>
        public bool IsNetworkError { get; set; } = false;
        public string ResponseBody { get; set; } = "";
        public int StatusCode { get; set; } = 200;
        public string StatusDescription { get; set; } = "OK";
        public string ContentType { get; set; } = "application/json; charset=utf-8";
    }
}
