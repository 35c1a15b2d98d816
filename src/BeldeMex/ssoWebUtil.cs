using System;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using SyleLioClassLib;
using SyleLioClassLib.Models;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;

namespace BeldeMex
{
    public class ssoWebUtil
    {
        /// <summary>
        /// Validate the returnUrl is a relative URL to prevent
        /// phishing attacks
        /// </summary>
        /// <param name="returnUrl">querystring: the URL where the user is being taken back to</param>
        /// <param name="fallback">default location on site where the user should be redirected to</param>
        public static string GetSafeLocalReturnUrl(string returnUrl, string fallback = "~/default.aspx") 
        {
            if (string.IsNullOrWhiteSpace(returnUrl))
            {
                return fallback;
            }
            // blocked relative followed by relative to prevent redirect to external location: /// is protocol relative: //amazon.com/index.asp
            if (returnUrl.StartsWith("//") || returnUrl.StartsWith(@"/\") || returnUrl.StartsWith("~//") || returnUrl.StartsWith(@"~/\"))
            {
                return fallback;
            }
            if (returnUrl.StartsWith("~/") || returnUrl.StartsWith("/"))
                return returnUrl;
            else
                return fallback;
        }


        /// <summary>
        /// Format a style error message
        /// </summary>
        /// <param name="msg">string message to be displayed in the color passed</param>
        /// <returns>An html string</returns>
        public static string FormatIdpErrorMsg(string msg)
        {
            string style = "UIErrorBar UIErrorBar-default";
            StringBuilder sb = new StringBuilder();
            sb.Append(" <div class=\"" + style + "\"><span>" + msg + "</span></div>");
            return sb.ToString();
        }

        /// <summary>
        /// Return the current web site's root url. Example http://idp.example:8080
        /// </summary>
        /// <returns>A strign decribing the root url of the Idp</returns>
        public static string GetSiteRootUrl()
        {
            StringBuilder sb = new StringBuilder((HttpContext.Current.Request.IsSecureConnection ? "https" : "http") + "://");
            String host = HttpContext.Current.Request.Url.Host;
            sb.Append(host);
            int port = HttpContext.Current.Request.Url.Port;
            if (port == 80 || port == 443)
            {
                return sb.ToString();
            }
            sb.Append(":");
            sb.Append(port.ToString());
            return sb.ToString();
        }


        /// <summary>
        /// Return the location for logging out of the session
        /// </summary>
        /// <param name="siteRootUrl">The base url of the site</param>
        /// <returns>The SAML 2.0 single logout destination</returns>
        public static String GetSingleLogoutUrl(string siteRootUrl)
        {
            return siteRootUrl + "/SAML/SLOService.aspx";
        }

        /// <summary>
        /// Check whether the current browser is in session with the server.
        /// </summary>
        /// <param name="sp">The web page in a back to back postback - this gives us access to the session</param>
        /// <returns>True succcess otherwise false</returns>
        public static bool CheckSessionState(spCommonPage sp)
        {
            // Check if user has a session
            return (sp.Session[spSession.SESSION_CONST] != null);
        }

        public static spSession CreateSessionObject(TablePartnerUser partnerUser, string domainName, string ip)
        {
            if (partnerUser == null)
            {
                return null;
            }
            return new spSession() { PartnerId = partnerUser.PartnerId, DomainName = domainName, OtpValidated = false, IpAddress = ip, CurrentUser = partnerUser };
        }

        public static string GetConfigParameter(string parameter)
        {
            return ConfigurationManager.AppSettings[parameter];
        }

        /// <summary>
        /// Find the current partner id in the session
        /// </summary>
        /// <param name="sp">spCommonPage of the current postback</param>
        /// <returns>partnerid or -1</returns>
        public static int GetSessionPartnerId(spCommonPage sp)
        {
            if (sp.Session[spSession.SESSION_CONST] == null)
            {
                return -1;
            }
            return ((spSession)(sp.Session[spSession.SESSION_CONST])).CurrentUser.PartnerId;
        }

        /// <summary>
        /// Display a message box with a single message string
        /// </summary>
        /// <param name="placeHolder">html placeholder where message is to be displayed</param>
        /// <param name="errorMsg">Message to be dispalyed</param>
        /// <param name="clr">Color of the background</param>
        public static void DisplayLocalFormErrorMsg(PlaceHolder placeHolder, string errorMsg, System.Drawing.Color clr)
        {
            DisplayLocalFormErrorMsg(placeHolder, errorMsg, clr, false);
        }

        /// <summary>
        /// Display a styled message box with embedded controls(label and/or image)
        /// </summary>
        /// <param name="placeHolder">The page html placeholder</param>
        /// <param name="items">An array list of controls to be diaplayed</param>
        /// <param name="clr">An array list of colors to be used for each message box</param>
        /// <param name="showImage">Show or hide the message box image</param>
        public static void DisplayLocalFormErrorMsg(PlaceHolder placeHolder, ArrayList items, ArrayList clr, bool showImage = false)
        {
            PlaceHolder ph = placeHolder;
            if (ph.FindControl("lblErrorMsgBoxLabel0") != null)
            {
                return;
            }
            for (int i = 0; i < items.Count; i++)
            {
                HtmlGenericControl div1 = new HtmlGenericControl("DIV");
                div1.EnableTheming = false;
                div1.ClientIDMode = ClientIDMode.Static;
                div1.ID = "mbar";
                string style = "UImessagebar";
                string imageIcons = "~/images/icons-mini/";
                if (i < clr.Count)
                {
                    if ((Color)clr[i] == System.Drawing.Color.Red)
                    {
                        style += " UImessagebar-error";
                        imageIcons += "stop.png";
                    }
                    else if ((Color)clr[i] == System.Drawing.Color.Green)
                    {
                        style += " UImessagebar-success";
                        imageIcons += "ok.png";
                    }
                    else if ((Color)clr[i] == System.Drawing.Color.Yellow)
                    {
                        style += " UImessagebar-warning";
                        imageIcons += "attention.png";
                    }
                    else if ((Color)clr[i] == System.Drawing.Color.White)
                    {
                        style += " UImessagebar-info";
                        imageIcons += "exclam-blue16x16.png";
                    }
                }
                else
                {
                    style += " UIerrormsgtext-default";
                    imageIcons += "exclam-blue16x16.png";
                }
                div1.Attributes["class"] = style;
                if (showImage == true)
                {
                    System.Web.UI.WebControls.Image img = new System.Web.UI.WebControls.Image();
                    img.ID = "lblErrorMsgBoxImage" + i.ToString();
                    img.ImageUrl = imageIcons;
                    div1.Controls.Add(img);
                }
                Label lbl = new Label();
                lbl.ID = "lblErrorMsgBoxLabel" + i.ToString();
                lbl.Text = (string)items[i];
                lbl.EnableTheming = false;
                div1.Controls.Add(lbl);
                ph.Controls.Add(div1);
            }
        }

        /// <summary>
        /// Display a single message as a result of an error on a form.
        /// </summary>
        /// <param name="placeHolder"></param>
        /// <param name="item">The message to be displayed</param>
        /// <param name="color">the message back ground color</param>
        /// <param name="showImage">should the image be displayed</param>
        public static void DisplayLocalFormErrorMsg(PlaceHolder placeHolder, string item, System.Drawing.Color color, bool showImage = false)
        {
            ArrayList items = new ArrayList();
            ArrayList clr = new ArrayList();
            items.Add(item);
            clr.Add(color);
            DisplayLocalFormErrorMsg(placeHolder, items, clr, showImage);
        }

        public static TablePartnerUser GetSessionPartnerUser(spCommonPage sp)
        {
            if (sp.Session[spSession.SESSION_CONST] != null)
            {
                return ((spSession)(sp.Session[spSession.SESSION_CONST])).CurrentUser;
            }
            return null;
        }

        public static bool IsTracingOn()
        {
            string result = System.Configuration.ConfigurationManager.AppSettings["Server.Trace"];
            if (result.IsNullOrEmpty())
            {
                return false;
            }
            return (result.Equals("YES", StringComparison.OrdinalIgnoreCase) || result.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || result.Equals("1"));
        }

        public static string SetBuildDate()
        {
            System.Version version = Assembly.GetExecutingAssembly().GetName().Version;
            return String.Format("&nbsp;Build:&nbsp;{0} &nbsp;[{1}]",
                                 version,
                                 GetBuildDate(version.ToString()));
        }

        private static string GetBuildDate(string build)
        {
            var result = String.Empty;
            try
            {
                string[] v = build.Split('.');
                if (v.Length == 4)
                {
                    var dt = new DateTime(2000, 1, 1, 0, 0, 0);
                    dt = dt.AddDays(Convert.ToDouble(v[2]));
                    result = dt.ToString("MM-dd-yy");
                }
            }
            catch (Exception)
            { // do nothing
            }
            return result;
        }

        public static bool GetVpnResetPinAllowAlpha()
        {
            return (SyleLioConfiguration.AllowVpnPinAllowAlpha() ? true : false);
        }

        public static int GetVpnResetPinLength()
        {
            int pinLength = SyleLioConfiguration.AllowVpnPinResetPinLength();
            if (pinLength >= 4)
            {
                return pinLength;
            }
            return 6;
        }

        public static bool IsPasswordPinOk(string pin)
        {
            if (IsVpnResetPinAllowed() == false)
            {
                return StringExtensions.IsPasswordStrong(pin);
            }
            return ssoWebUtil.IsPinOk(pin);
        }

        public static bool IsPinOk(string inPin)
        {
            return (ssoWebUtil.IsVpnResetPinAllowed() && inPin.Length >= ssoWebUtil.GetVpnResetPinLength() && ssoWebUtil.IsVpnResetCheckPinNumeric(inPin));
        }

        private static bool IsVpnResetCheckPinNumeric(string pin)
        {
            return (GetVpnResetPinAllowAlpha() || pin.IsStringAnInt());
        }

        public static bool IsVpnResetPinAllowed()
        {
            return (SyleLioConfiguration.AllowVpnPinReset() ? true : false); ;
        }
    }
}
