using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using QRCoder;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;

namespace VelraVio
{
    /// <summary>
    /// Request and page helpers shared by the AuthServer doors and the portal pages.
    /// </summary>
    public static partial class WebUtil
    {
        /// <summary>
        /// Reads the partner's login name (PLN) and key (PLP) from the query string of an HTML
        /// door. A missing one writes the door's "8000" error lines and returns false.
        /// </summary>
        public static bool GetHttpGetRequestCreds(Page page, HttpContext context, out string loginName, out string loginPassword, StringBuilder sb)
        {
            loginName = context.Request.QueryString["PLN"];
            loginPassword = context.Request.QueryString["PLP"];
            if (loginName.IsNullOrEmpty())
            {
                sb.Append("8000"); sb.Append('\n');
                sb.Append("PLN parameter missing or empty"); sb.Append('\n');
                return false;
            }

            if (loginPassword.IsNullOrEmpty())
            {
                sb.Append("8000"); sb.Append('\n');
                sb.Append("PLP parameter missing or empty"); sb.Append('\n');
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the partner's login name and key from an HTTP Basic Authorization header; both stay
        /// null when the header is missing or not Basic, and the JSON body is used instead.
        /// </summary>
        public static void GetHttpHeaderCreds(HttpContext context, out string loginName, out string loginPassword)
        {
            loginName = null;
            loginPassword = null;
            string header = context.Request.Headers["Authorization"];
            if (header.IsNullOrEmpty() || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return;

            string pair;
            try
            {
                pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                return;
            }

            int colon = pair.IndexOf(':');
            if (colon < 0)
                return;

            loginName = pair.Substring(0, colon);
            loginPassword = pair.Substring(colon + 1);
        }

        /// <summary>
        /// The site's licence file: the configured folder and name, else site.lic in bin. It is read
        /// here, so LastError tells whether a valid licence was found.
        /// </summary>
        public static MfaServerLicense GetLicenseFile()
        {
            string folder = SyleLioConfiguration.MfaServerLicenseFilePath.IsNullOrEmpty() ? HttpRuntime.BinDirectory : SyleLioConfiguration.MfaServerLicenseFilePath;
            string name = SyleLioConfiguration.MfaServerLicenseFileName.IsNullOrEmpty() ? "site.lic" : SyleLioConfiguration.MfaServerLicenseFileName;
            var license = new MfaServerLicense(Path.Combine(folder, name));
            license.ReadLicenseFile();
            return license;
        }

        /// <summary>
        /// The partner's name for audit texts; empty when the partner is not found.
        /// </summary>
        public static string GetPartnerName(Connection conn, int partnerId)
        {
            TablePartner partner = new InterfacePartner().GetPartner(conn, partnerId);
            return partner == null ? string.Empty : partner.PartnerName;
        }

        /// <summary>
        /// Draws the QR code of the text (a provisioning link) into the image as inline PNG data.
        /// </summary>
        public static void RenderQrCode(Image image, string qrCodeText)
        {
            using (var qrGen = new QRCodeGenerator())
            using (var qrCodeData = qrGen.CreateQrCode(qrCodeText, QRCodeGenerator.ECCLevel.Q))
            {
                image.ImageUrl = "data:image/png;base64," + Convert.ToBase64String(new PngByteQRCode(qrCodeData).GetGraphic(5));
            }
        }

        /// <summary>
        /// Appends the site's version (?v=...) to the stylesheet and script URLs among the controls,
        /// so browsers fetch them again after an update.
        /// </summary>
        public static void SetLinkAndScriptFileVersion(ControlCollection controls)
        {
            string version = typeof(WebUtil).Assembly.GetName().Version.ToString();
            foreach (Control control in controls)
            {
                if (control is HtmlLink link && !link.Href.IsNullOrEmpty() && !link.Href.Contains("?v="))
                    link.Href += (link.Href.Contains("?") ? "&v=" : "?v=") + version;
                else if (control is HtmlGenericControl script && script.TagName.Equals("script", StringComparison.OrdinalIgnoreCase))
                {
                    string src = script.Attributes["src"];
                    if (!src.IsNullOrEmpty() && !src.Contains("?v="))
                        script.Attributes["src"] = src + (src.Contains("?") ? "&v=" : "?v=") + version;
                }

                if (control.HasControls())
                    SetLinkAndScriptFileVersion(control.Controls);
            }
        }
    
        /// <summary>
        /// Deletes the items a page's delete dialog confirmed (the ids, of the tenant partnerId for
        /// a super admin) through ServerJsonHelper, as the grid scripts' delete does, and audits
        /// the deletion with the items' names. False with the error when nothing could be deleted.
        /// </summary>
        public static bool DeleteItems(DeleteDialogItemEnum deleteType, int partnerId, ArrayList ids, ArrayList auditNames, bool keepCheckDevices, out string errorMessage, spCommonPage page)
        {
            errorMessage = string.Empty;
            if (ids == null || ids.Count == 0)
            {
                errorMessage = "nothing to delete";
                return false;
            }

            Connection conn = new Connection();
            try
            {
                if (!conn.Connect(false))
                {
                    errorMessage = conn.GetLastError();
                    return false;
                }
                conn.OpenConnection();

                // The same deleters the portal's JSON delete calls.
                ServerResponse response = ServerJsonHelper.DeleteItems(conn, deleteType, ids, partnerId, keepCheckDevices, page);
                if (response.errorCode != 0)
                {
                    errorMessage = response.errorMessage;
                    return false;
                }

                // One audit row names what went.
                string names = auditNames == null ? string.Join(", ", ids.ToArray()) : string.Join(", ", auditNames.ToArray());
                page.WriteAuditRecord(AuditAction.DeleteObject, AuditResultCode.Success, AuditSeverity.Info,
                    "Deleted " + deleteType + ": " + names, page.m_ospSession.CurrentUser);
                return true;
            }
            catch (Exception exception)
            {
                errorMessage = exception.Message;
                return false;
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>The rows a grid shows a page, and (when given) the height of a row in pixels.</summary>
        public static void SetPagerSize(EO.Web.Grid grid, int pageSize, int itemHeight = 0)
        {
            grid.PageSize = pageSize;
            if (itemHeight > 0)
            {
                grid.ItemHeight = itemHeight;
            }
        }

        /// <summary>A page index saved before the rows changed is moved to the last page when it lies past it.</summary>
        public static void AdjustSavedPageSize(EO.Web.Grid grid)
        {
            if (grid.CurrentPage >= grid.PageCount)
            {
                grid.CurrentPage = grid.PageCount - 1;
            }
            if (grid.CurrentPage < 0)
            {
                grid.CurrentPage = 0;
            }
        }

        /// <summary>The most rows a list or report loads (appSetting Server.MaxRecordCount, default 5000).</summary>
        public static int GetMaxRecordCount()
        {
            return SyleLioConfiguration.GetConfigParameterInt("Server.MaxRecordCount", 5000);
        }
    }
}
