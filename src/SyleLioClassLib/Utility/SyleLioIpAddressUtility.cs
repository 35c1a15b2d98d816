using System.Web;
using SyleLioClassLib.Models;

namespace SyleLioClassLib.Utility
{
    /// <summary>The address a request came from.</summary>
    public static class SyleLioIpAddressUtility
    {
        /// <summary>The client's address (also as HttpContext.GetIPAddress()): the first X-Forwarded-For entry when a proxy sent one, else the peer.</summary>
        public static IpAddressData GetIPAddress(this HttpContext context)
        {
            HttpRequest request = context?.Request;
            if (request == null)
            {
                return new IpAddressData();
            }

            // behind a proxy: the first address it forwards
            string forwarded = request.ServerVariables["HTTP_X_FORWARDED_FOR"];
            if (!string.IsNullOrEmpty(forwarded))
            {
                return new IpAddressData(forwarded.Split(',')[0]);
            }

            return new IpAddressData(request.UserHostAddress);
        }
    }
}
