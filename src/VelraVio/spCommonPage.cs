/*
 * A base page that the site's pages derive from, to check the user's session before they work and
 * to share page helpers. Each Check method reads the spSession from ASP.NET session state into
 * m_ospSession. It then sets the thread culture from the browser's first language and compares the
 * session's stored IP with the current request. CheckSession also redirects on a required password
 * change or a role the page doesn't allow. Most other members read m_ospSession, so a page calls a
 * Check method before them. The rest write audit records, add message lines to the master page's
 * box, register toasts and icon scripts, wire header buttons and create secure session tokens.
 */
using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using SyleLioClassLib.Services.Audit;
using SyleLioClassLib.Utility;
using SoltaVex.Logger;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Drawing;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace VelraVio
{
	public class spCommonPage : Page
	{
        /// <summary>
        /// Static, so one logger serves every page in the process. Each message it reports becomes
        /// an audit record with fixed values: Trace action, SystemTrace result, Attention severity
        /// and SuperAdmin type, with no user.
        /// </summary>
        protected static readonly SPLog Log = new SPLog((string errorMessage) =>
        {
            AuditService.WriteAuditRecord(AuditAction.Trace,
                                          AuditResultCode.SystemTrace,
                                          AuditSeverity.Attention,
                                          AuditType.SuperAdmin,
                                          errorMessage);
        });

        /// <summary>
        /// Set by CheckSession, CheckSessionChangePassword, CheckSessionjQuery and SetOtpValidated.
        /// GetLoggedInAs, GetMySettingsUrl, CheckRole and WriteRoleViolationAudit dereference it
        /// without a null check, so they need one of these calls first.
        /// </summary>
        public spSession m_ospSession;
        public bool IsSuperAdmin { get; set; }
        /// <summary>
        /// Cache shared by the PartnerSettings property and GetPartnerSettings(conn). Whichever of
        /// the two runs first loads it for the rest of the page's life.
        /// </summary>
        private TablePartnerSettings _partnerSettings;
        /// <summary>
        /// Separate from the value because null is a valid cached result. With only a null check, a
        /// page with no user would repeat the lookup each time.
        /// </summary>
        private bool _partnerSettingsLoaded;
        public TablePartnerSettings PartnerSettings
        {
            get
            {
                // After the first read, later reads return the cached value, even if the session's
                // user changed since.
                if (_partnerSettingsLoaded)
                    return _partnerSettings;

                // Set before the user check, so a read with no user caches null. Later reads keep
                // returning null until ClearPartnerSettingsCache runs.
                _partnerSettingsLoaded = true;

                if (m_ospSession?.CurrentUser == null)
                    return null;

                _partnerSettings = SyleLioConfiguration.GetPartnerSettings(m_ospSession.CurrentUser.PartnerId);
                return _partnerSettings;
            }
        }
        /// <summary>
        /// Same caching as the PartnerSettings property, but the lookup uses the caller's
        /// connection. The property and this method fill the same fields, so a value from either
        /// one is returned by both.
        /// </summary>
        public TablePartnerSettings GetPartnerSettings(Connection conn)
        {
            if (_partnerSettingsLoaded)
                return _partnerSettings;

            _partnerSettingsLoaded = true;

            if (m_ospSession?.CurrentUser == null)
                return null;

            _partnerSettings = SyleLioConfiguration.GetPartnerSettings(conn, m_ospSession.CurrentUser.PartnerId);
            return _partnerSettings;
        }
        /// <summary>
        /// Reads the settings of any partner through the given connection and bypasses the cache.
        /// It neither reads nor changes the current user's cached settings.
        /// </summary>
        public TablePartnerSettings GetPartnerSettings(Connection conn, int partnerId)
        {
            return SyleLioConfiguration.GetPartnerSettings(conn, partnerId);
        }
        /// <summary>
        /// Resets both fields, so the next read of PartnerSettings or GetPartnerSettings(conn)
        /// repeats the lookup. Call this after changing the partner's settings within the same
        /// request.
        /// </summary>
        public void ClearPartnerSettingsCache()
        {
            _partnerSettings = null;
            _partnerSettingsLoaded = false;
        }

		/// <summary>
		/// Gate for an ordinary admin page. Returns true only when a session exists and the user's
		/// role passes CheckRole. It sends the browser to default.aspx with no session and to
		/// changepassword.aspx when a password change is pending. It writes a role violation audit
		/// and sends the browser to home.aspx when the role is not allowed. A null allowableRoles
		/// admits any role except None.
		/// </summary>
		internal bool CheckSession(string systemComponent, AdminRoleEnum[] allowableRoles = null)
		{
			// The whole spSession object sits in ASP.NET session state under one key. A missing
			// entry means no login, or an expired one.
			if (Session[ spSession.SESSION_CONST ] != null)
			{
				m_ospSession = (spSession) Session[ spSession.SESSION_CONST ];

				if (Request.UserLanguages != null && Request.UserLanguages.Length > 0)
				{
					// Only the first Accept-Language entry is used. CreateSpecificCulture maps a
					// neutral tag such as "fr" to a specific culture for formatting, while the UI
					// culture keeps the tag as sent.
					try
					{
						// the first tag without its quality suffix (";q=0.8")
						string language = Request.UserLanguages[0].Split(';')[0];
						System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(language);
						System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(language);
					}
					catch (System.Globalization.CultureNotFoundException)
					{
						// a wildcard or unknown tag leaves the culture as it is
					}
				}

				// An empty stored IP skips the check. On a mismatch this method writes only an
				// Attention audit and lets the page go on. CheckSessionChangePassword and
				// CheckSessionjQuery treat the same mismatch as Severe and stop.
				if (m_ospSession.IpAddress.IsNotNullOrEmpty())
                {
                    var ip_address = GetIpAddressData();

					// Compares the stored text with the ToString of the current address data. A
					// null result from GetIpAddressData compares as null, so it always counts as a
					// mismatch.
					if (m_ospSession.IpAddress != ip_address?.ToString())
					{
                        string msg = $"IP Mismatch. Potential vulnerability. Please validate these IP address are correct. {FormatIpMismatchMessage(Context, m_ospSession.IpAddress)}";
                        WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.SystemTrace, AuditSeverity.Attention, msg, m_ospSession.CurrentUser);
                    }
                }

                // Comes before the role check and the master page setup, so a user with a pending
                // password change reaches only the change page, whatever their role.
                if (m_ospSession.PasswordChangeRequired)
                {
                    Response.Redirect("changepassword.aspx", true);
                    return false;
                }

                var master = Master as Site2;
                if (master != null)
                {
                    master.UserRole = SyleLioUserRoleUtility.GetAdminRole(m_ospSession.CurrentUser);
                }

                NavigationTabs.UpdateTabLiterals(this);

                var masterPage2 = Master as Site2;
                masterPage2?.SetPageCopyrightIconUrl(GetSystemMessage("frmCopyright"), GetSystemMessage("frmPageTitleIcon"));

                if ( CheckRole( allowableRoles ) == true )
                    return (true);
                else
                {
                    WriteRoleViolationAudit( systemComponent );
                    Response.Redirect("home.aspx", true);
                    return( false );
                }
            }
			else
			{
				// With endResponse true, Redirect ends the response, so the false mainly tells
				// callers to stop.
				Response.Redirect("default.aspx", true);
				return (false);
			}
		}

		/// <summary>
		/// Session check for the password change page. It skips the password-change redirect and
		/// the role check that CheckSession makes, and it sets up no master page. An IP mismatch
		/// here is Severe and ends the request at badfood.aspx.
		/// </summary>
		protected bool CheckSessionChangePassword()
		{
			if (Session[ spSession.SESSION_CONST ] != null)
			{
				m_ospSession = (spSession)Session[ spSession.SESSION_CONST ];

				if (Request.UserLanguages != null && Request.UserLanguages.Length > 0)
				{
					try
					{
						// the first tag without its quality suffix (";q=0.8")
						string language = Request.UserLanguages[0].Split(';')[0];
						System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(language);
						System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(language);
					}
					catch (System.Globalization.CultureNotFoundException)
					{
						// a wildcard or unknown tag leaves the culture as it is
					}
				}

				if (m_ospSession.IpAddress.IsNotNullOrEmpty())
                {
                    var ip_address = GetIpAddressData();

					if (m_ospSession.IpAddress != ip_address?.ToString())
					{
						string message = "CP IP Mismatch. Potential vulnerability. Please validate these IP address are correct. " + FormatIpMismatchMessage(this.Context, m_ospSession.IpAddress);
						WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.SystemTrace, AuditSeverity.Severe, message, m_ospSession.CurrentUser);
						// The query string carries the stored IP and both request addresses, as
						// FormatIpMismatchQueryString builds it.
						Response.Redirect("badfood.aspx" + FormatIpMismatchQueryString(this.Context, m_ospSession.IpAddress), true);
						return (false);
					}
				}

				return (true);
			}
			else
			{
				Response.Redirect("default.aspx", true);
                return (false);
			}
		}
        
        /// <summary>
        /// Same session and IP checks as CheckSessionChangePassword, but it never redirects. A
        /// script endpoint answers with JSON, so the caller turns the returned status into its
        /// reply.
        /// </summary>
        protected CheckSessionJQueryResponse CheckSessionjQuery()
        {// Common routine for JQuery script checks which return via a JSON structure
            if (Session[ spSession.SESSION_CONST ] != null)
            {
                m_ospSession = (spSession)Session[ spSession.SESSION_CONST ];

                if (Request.UserLanguages != null && Request.UserLanguages.Length > 0)
                {
                    try
                    {
                        // the first tag without its quality suffix (";q=0.8")
                        string language = Request.UserLanguages[0].Split(';')[0];
                        System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(language);
                        System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(language);
                    }
                    catch (System.Globalization.CultureNotFoundException)
                    {
                        // a wildcard or unknown tag leaves the culture as it is
                    }
                }

                if (m_ospSession.IpAddress.IsNotNullOrEmpty())
                {
                    var ip_address = GetIpAddressData();

                    // On a mismatch this method writes a Severe audit and returns IPMismatch.
                    // m_ospSession is already set at that point.
                    if (m_ospSession.IpAddress != ip_address?.ToString())
                    {
                        string message = GetSystemMessage( "jQuery IP Mismatch. Potential vulnerability. Please validate these IP address are correct. ") + FormatIpMismatchMessage(this.Context, m_ospSession.IpAddress);
                        WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.SystemTrace, AuditSeverity.Severe, message, m_ospSession.CurrentUser);
                        return (CheckSessionJQueryResponse.IPMismatch);
                    }
                }

                return (CheckSessionJQueryResponse.OK);
            }
            else
            {
                // Unlike the other checks, this path leaves m_ospSession as it was.
                return (CheckSessionJQueryResponse.SessionError);
            }
        }

        /// <summary>
        /// Registers a client function that maps an audit severity value in a grid cell to an icon
        /// img tag. The title of each icon comes from a system message. It is virtual, so a derived
        /// page can register its own function under the same key.
        /// </summary>
        protected virtual void RegisterIconScriptBlock()
        {
            var scriptblock = new StringBuilder();
            scriptblock.Append("<script type=\"text/javascript\">");

            scriptblock.Append("function on_column_gettext_status(column, item, cellValue)\n");
            scriptblock.Append("{\n");

            scriptblock.Append("  var htmlout='';\n");

            // Each branch compares the cell with the numeric Id of one severity, written into the
            // script as a literal. A value matching none of the five branches gives an empty
            // string, which leaves the cell blank.
            scriptblock.Append("  if (cellValue == ").Append(AuditSeverity.Severe.Id()).Append(")\n");
            scriptblock.Append("  {\n");
            scriptblock.Append("    htmlout = \"<img title='").Append(GetSystemMessage("GEN_LABEL_ICON_SEVERE")).Append("' src='images/icons-mini/exclam-red16x16.png' />\"\n");
            scriptblock.Append("  }\n");

            scriptblock.Append("  else if (cellValue == ").Append(AuditSeverity.Attention.Id()).Append(")\n");
            scriptblock.Append("  {\n");
            scriptblock.Append("    htmlout = \"<img title='").Append(GetSystemMessage("GEN_LABEL_ICON_ATTENTION")).Append("' src='images/icons-mini/attention.png' />\"\n");
            scriptblock.Append("  }\n");

            scriptblock.Append("  else if (cellValue == ").Append(AuditSeverity.Info.Id()).Append(")\n");
            scriptblock.Append("  {\n");
            scriptblock.Append("    htmlout = \"<img title='").Append(GetSystemMessage("GEN_LABEL_ICON_INFO")).Append("' src='images/icons-mini/exclam-blue16x16.png' />\"\n");
            scriptblock.Append("  }\n");

            scriptblock.Append("  else if (cellValue == ").Append(AuditSeverity.Warning.Id()).Append(")\n");
            scriptblock.Append("  {\n");
            scriptblock.Append("    htmlout = \"<img title='").Append(GetSystemMessage("GEN_LABEL_ICON_WARNING")).Append("' src='images/icons-mini/exclam-green16x16.png' />\"\n");
            scriptblock.Append("  }\n");

            scriptblock.Append("  else if (cellValue == ").Append(AuditSeverity.Success.Id()).Append(")\n");
            scriptblock.Append("  {\n");
            scriptblock.Append("    htmlout = \"<img title='").Append(GetSystemMessage("GEN_LABEL_ICON_SUCCESS")).Append("' src='images/icons-mini/ok.png' />\"\n");
            scriptblock.Append("  }\n");

            scriptblock.Append("  return htmlout\n");
            scriptblock.Append("}\n");

            scriptblock.Append("</script>");
            // Registered under this page type and the key "GetIconText". ClientScriptManager
            // ignores a second registration with the same type and key, so repeated calls emit the
            // function once.
            ClientScript.RegisterClientScriptBlock(GetType(), "GetIconText", scriptblock.ToString());
        }

        /// <summary>
        /// Records a Severe RoleViolation audit for the current user. The message joins the extra
        /// text, the user's ToString and the IP details from FormatIpMismatchMessage. It needs
        /// m_ospSession to be set.
        /// </summary>
        protected void WriteRoleViolationAudit(string systemComponent, string extraInfo = "")
        {
            var msg = $"Role violation: User trying to access functionality they are prohibited from. {extraInfo} [{m_ospSession.CurrentUser}]" + FormatIpMismatchMessage(Context, m_ospSession.IpAddress);
            WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.RoleViolation, AuditSeverity.Severe, msg, m_ospSession.CurrentUser);
        }

        /// <summary>
        /// Each toast kind uses a fixed script key. A second toast of the same kind with the same
        /// page and type is dropped by the registration, so only the first one shows. The message
        /// goes straight into a single-quoted JavaScript string.
        /// </summary>
        public void AddToastErrorMessage(Page page, Type type, string message)
        {
            RegisterToastScript(page, type, "ToastError", "toastError('" + message + "');");
        }

        public void AddToastWarningMessage(Page page, Type type, string message)
        {
            RegisterToastScript(page, type, "ToastWarning", "toastWarning('" + message + "');");
        }

        public void AddToastInfoMessage(Page page, Type type, string message)
        {
            RegisterToastScript(page, type, "ToastInfo", "toastInfo('" + message + "');");
        }

        public void AddToastSuccessMessage(Page page, Type type, string message)
        {
            RegisterToastScript(page, type, "ToastSuccess", "toastSuccess('" + message + "');");
        }

        /// <summary>
        /// Registers a toast's script. Mono's ScriptManager registers nothing on a page without a
        /// ScriptManager, so such a page registers it with its ClientScript.
        /// </summary>
        private static void RegisterToastScript(Page page, Type type, string key, string script)
        {
            if (ScriptManager.GetCurrent(page) == null)
            {
                page.ClientScript.RegisterClientScriptBlock(type, key, script, true);
                return;
            }
            ScriptManager.RegisterClientScriptBlock(page, type, key, script, true);
        }

        /// <summary>
        /// Label IDs number the lines already in the box. The first free index is where the next
        /// lines start, so lines from later calls append instead of reusing IDs. It returns -1 once
        /// labels 0 to 19 all exist.
        /// </summary>
        private static int DisplayFormFindNextMessageLineIndex(PlaceHolder placeHolder)
        {
            // finds first label that doesn't exist and updates iCnt
            for (var iCnt = 0; iCnt < 20; iCnt++)
            {
                // Searches by ID for a label that an earlier call added, whether in this request
                // or restored from a previous one.
                var t = (Label)placeHolder.FindControl($"lblErrorMsgBoxLabel{iCnt}");
                if (t == null)
                {
                    return (iCnt);
                }
            }

            return (-1);
        }

        /// <summary>
        /// Adds one message line per item, each a DIV with a Label and an optional icon, to the
        /// given placeholder. With no placeholder it uses the master page's "ErrorMsgBox" and does
        /// nothing if either is missing. Items go into Label.Text as given, not HTML-encoded, so
        /// callers of this overload must encode user text themselves. The string overload does the
        /// encoding.
        /// </summary>
        public void DisplayFormErrorMsg(ArrayList items, ArrayList colors, PlaceHolder phErrorMsgBox = null, bool showImage = false, bool? overwriteExistingMessage = null)
        {
            var i = 0;

            // Only the master page's box is looked up here. A page without a master and without an
            // explicit placeholder shows nothing, and no error is raised.
            if ( phErrorMsgBox == null )
            {
                if (Master == null)
                    return;

                phErrorMsgBox = (PlaceHolder)Master.FindControl("ErrorMsgBox");
                if (phErrorMsgBox == null)
                    return;
            }

            // Example: if labels 0 and 1 are already in the box, i is 2, and two new items get the
            // IDs lblErrorMsgBoxLabel2 and lblErrorMsgBoxLabel3.
            i = DisplayFormFindNextMessageLineIndex(phErrorMsgBox);
            if (i == -1)
            {
                return;
            }

            if (i != -1
                && overwriteExistingMessage != null
                && overwriteExistingMessage == false)
            {
                return;
            }

            // Walks the items by index. colors[n] styles item n, so the two lists are paired by
            // position.
            for (var colorIndex = 0; colorIndex < items.Count; colorIndex++)
            {
                var lineControl = new HtmlGenericControl("DIV") { EnableTheming = false };

                var lineClass = "UImessagebar";
                var imageUrl = "~/images/icons-mini/";

                // Red, green, yellow and white each add a modifier class and an icon. Any other
                // color adds neither, so its line keeps only the "UImessagebar" class.
                if (colorIndex < colors.Count)
                {
                    if ((Color)colors[colorIndex] == Color.Red)
                    { 
                        lineClass += " UImessagebar-error";
                        imageUrl += "stop.png";
                    }
                    else if ((Color)colors[colorIndex] == Color.Green)
                    {
                        lineClass += " UImessagebar-success";
                        imageUrl += "ok.png";
                    }
                    else if ((Color)colors[colorIndex] == Color.Yellow)
                    {
                        lineClass += " UImessagebar-warning";
                        imageUrl += "attention.png";
                    }
                    else if ((Color)colors[colorIndex] == Color.White)
                    {
                        lineClass += " UImessagebar-info";
                        imageUrl += "exclam-blue16x16.png";
                    }
                }
                else
                {
                    // When the colors list is shorter than the items, the extra lines fall back to
                    // the default class and the blue icon.
                    lineClass += " UIerrormsgtext-default";
                    imageUrl += "exclam-blue16x16.png";
                }

                lineControl.Attributes["class"] = lineClass;

                if (showImage)
                {
                    var image = new System.Web.UI.WebControls.Image
                    {
                        ID = $"lblErrorMsgBoxImage{i}",
                        ImageUrl = imageUrl
                    };

                    lineControl.Controls.Add(image);
                }

                // The label takes index i while the loop index picks the item. i counts on from
                // the first free index, so IDs don't collide with lines already in the box.
                var line = new Label
                {
                    ID = $"lblErrorMsgBoxLabel{i}",
                    Text = (string)items[colorIndex],
                    EnableTheming = false
                };
                // Only the label index grows here, so the 20-label limit is checked once before
                // the loop. One call can add lines past index 19.
                i ++;

                lineControl.Controls.Add(line);
                phErrorMsgBox.Controls.Add(lineControl);
            }
        }

        /// <summary>
        /// Gives every item the same color and passes the work to the two-list overload. An empty
        /// list adds no lines.
        /// </summary>
        public void DisplayFormErrorMsg(ArrayList items, Color color, PlaceHolder placeHolder = null, bool showImage = false, bool? overwriteExistingMessage = null)
        {
            var colors = new ArrayList();

            for (var i = 0; i < items.Count; i++)
            {
                colors.Add(color);
            }

            DisplayFormErrorMsg(items, colors, placeHolder, showImage, overwriteExistingMessage);
        }

        /// <summary>
        /// Single-line form. It HTML-encodes the text first, so plain text and user input are safe
        /// to show as given.
        /// </summary>
        public void DisplayFormErrorMsg(string item, Color color, PlaceHolder placeHolder = null, bool showImage = false, bool? overwriteExistingMessage = null)
        {
            var msgs = new ArrayList();
            var colors = new ArrayList();

            msgs.Add(HttpUtility.HtmlEncode(item));
            colors.Add(color);

            DisplayFormErrorMsg(msgs, colors, placeHolder, showImage, overwriteExistingMessage);
        }

        /// <summary>An error line (red) in the master page's message box.</summary>
        public void DisplayFormErrorMsg(string item)
        {
            DisplayFormErrorMsg(item, Color.Red);
        }

        /// <summary>Error lines (red) in the master page's message box.</summary>
        public void DisplayFormErrorMsg(ArrayList items)
        {
            DisplayFormErrorMsg(items, Color.Red);
        }

        /// <summary>
        /// Current request's address data from SyleLioIpAddressUtility. The IP checks compare its
        /// ToString with the stored session IP, and the audit writers copy its IPv4 and IPv6 parts.
        /// </summary>
        public IpAddressData GetIpAddressData()
        {
            return SyleLioIpAddressUtility.GetIPAddress(Context);
        }

        /// <summary>
        /// The text comes back HTML-encoded. That fits HTML and attributes, such as the icon titles
        /// in RegisterIconScriptBlock.
        /// </summary>
        public string GetSystemMessage(string messageName)
        {
            return SyleLioMessageUtility.GetHtmlEncodedSystemMessage(messageName);
        }

        /// <summary>
        /// Marks the current tab on a Site2 master and wires the three header buttons: My Settings,
        /// Account Settings and Logoff. Each onclick navigates and returns false, so the button
        /// posts nothing back. The My Settings button needs a session user, because its URL and
        /// caption read m_ospSession.
        /// </summary>
        public void SetCurrentTab(string tabName, string menuName, string urlPrefix = null)
        {
            var master = Master as Site2;
            if (master == null)
                return;

            master.SetCurrentTab(tabName, menuName, urlPrefix);

            // Common button at top of the page
            var orgname = master.FindControl("MasterMySettings") as HtmlButton;
            if (orgname != null)
            {
                // The target depends on the user's role. For example, a HelpdeskPlus user with Id
                // 42 goes to partneruserdetailreadonly.aspx?Id=42.
                orgname.Attributes.Add("onclick", "window.location.href='" + GetMySettingsUrl() + "'; return false;");
                orgname.Attributes.Add("title", "My Settings");

                // The display name is HTML-encoded before it goes into InnerHtml, so names with
                // markup characters show as text.
                orgname.InnerHtml = "<img src=\"images/icons-mini/Person.png\" class=\"master-headeritem-image\" alt=\"User\" />" + "<span>&nbsp;" + HttpUtility.HtmlEncode(GetLoggedInAs()) + "</span>";
            }

            var usboxname = master.FindControl("MasterSettings") as HtmlButton;
            if (usboxname != null)
            {
                usboxname.Attributes.Add("onclick", "window.location.href='clientdetail.aspx'; return false;");
                usboxname.Attributes.Add("title", "Account Settings");
            }

            var usbox = master.FindControl("MasterLogout") as HtmlButton;
            if (usbox != null)
            {
                usbox.Attributes.Add("onclick", "window.location.href='logoff.aspx'; return false;");
                usbox.Attributes.Add("title", "Logoff");
            }
        }
        /// <summary>The tab of the master page, with no menu.</summary>
        public void SetCurrentTab(string tabName)
        {
            SetCurrentTab(tabName, null);
        }

        public string GetLoggedInDomain()
        {
            return (m_ospSession.DomainName);
        }

        /// <summary>
        /// Full name joined with a space, plus a role tag. For example, a PartnerAdmin shows as
        /// "First Last (Admin)". The None role, or a role not listed, adds no tag.
        /// </summary>
        public string GetLoggedInAs()
        {
            string loggedInAs = Util.CreateFullUserName(m_ospSession.CurrentUser.FirstName, m_ospSession.CurrentUser.LastName, " ");

            switch (SyleLioUserRoleUtility.GetAdminRole(m_ospSession.CurrentUser))
            {
                case AdminRoleEnum.SuperAdmin:
                    loggedInAs += " (Super)";
                    break;
                case AdminRoleEnum.PartnerAdmin:
                    loggedInAs += " (Admin)";
                    break;
                case AdminRoleEnum.UserManager:
                    loggedInAs += " (User Mgr)";
                    break;
                case AdminRoleEnum.HelpdeskAdmin:
                    loggedInAs += " (Helpdesk)";
                    break;
                case AdminRoleEnum.HelpdeskPlus:
                    loggedInAs += " (Helpdesk+)";
                    break;
                case AdminRoleEnum.None:
                default:
                    break;
            }

            return (loggedInAs);
        }

        /// <summary>
        /// Helpdesk roles get the read-only detail page, and the three admin roles get the editable
        /// one. For None, or an unlisted role, the page name is empty, which gives "?Id=42" for
        /// user 42.
        /// </summary>
        public string GetMySettingsUrl()
        {
            string url = string.Empty;
            switch (SyleLioUserRoleUtility.GetAdminRole(m_ospSession.CurrentUser))
            {
                case AdminRoleEnum.HelpdeskAdmin:
                case AdminRoleEnum.HelpdeskPlus:
                    url = "partneruserdetailreadonly.aspx";
                    break;
                case AdminRoleEnum.SuperAdmin:
                case AdminRoleEnum.PartnerAdmin:
                case AdminRoleEnum.UserManager:
                    url = "partneruserdetail.aspx";
                    break;
                case AdminRoleEnum.None:
                default:
                    break;
            }

            return (string.Format("{0}?Id={1}", url, (object)m_ospSession.CurrentUser.Id));
        }

        /// <summary>
        /// Sets the OTP flag on the session object. That object is shared through session state, so
        /// the change lasts into later requests. For either state it writes a successful admin
        /// login audit record. It returns false, with no change and no audit, when there is no
        /// session.
        /// </summary>
        public bool SetOtpValidated(bool state)
        {
            if ( Session[ spSession.SESSION_CONST ] == null )
                return( false );

            m_ospSession = (spSession)Session[ spSession.SESSION_CONST ];
            m_ospSession.OtpValidated = state;

            // Update Audit Table
            string LoginOpsMessage = GetSystemMessage( "frmTitleDefault_aspxMsgLoginOK" );
            WriteAuditRecord( AuditAction.AdminLogin, AuditResultCode.Success, AuditSeverity.Success, LoginOpsMessage, m_ospSession.CurrentUser );

            return (true);
        }

        public void WriteAuditRecord(AuditAction auditAction, AuditResultCode errorCode, AuditSeverity severity, string msg)
        {// global partner user id & tenant user id = -1
            AuditService.WriteAuditRecord(auditAction, errorCode, severity, AuditType.System, msg, -1, -1, GetIpAddressData());
        }

        public void WriteAuditRecordNoTenant(AuditAction auditAction, AuditResultCode errorCode, AuditSeverity severity, string msg)
        {// no tenant, but user is present
            AuditService.WriteAuditRecord(auditAction, errorCode, severity, AuditType.System, msg, null, -1, GetIpAddressData());
        }

        /// <summary>
        /// Audit record for a known user. A null user leaves the partner and user IDs at -1 and the
        /// type at System. A user whose SuperAdminPrivilege is "Y", in any case, is recorded with
        /// the SuperAdmin type. The IPv4 and IPv6 fields stay null when the request address can't
        /// be read.
        /// </summary>
        public void WriteAuditRecord(AuditAction auditAction, AuditResultCode errorCode, AuditSeverity severity, string msg, TablePartnerUser partnerUser)
        {
            int partnerId = -1;
            int partnerUserId = -1;

            var auditType = AuditType.System;

            var ipData = GetIpAddressData();

            if (partnerUser != null)
            {
                partnerId = partnerUser.PartnerId;
                partnerUserId = partnerUser.Id;

                // The type is decided only by this flag, not by the admin role that GetAdminRole
                // returns.
                if (partnerUser.SuperAdminPrivilege.IsNotNullOrEmpty()
                    && partnerUser.SuperAdminPrivilege.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    auditType = AuditType.SuperAdmin;
                }
            }

            var audit = new
            TablePartnerUserAudit
            {
                PartnerId = partnerId,
                PartnerUserId = partnerUserId,
                Action = auditAction.Id,
                Result = msg,
                ResultCode = errorCode.Code,
                Severity = (short)(severity.Id()),
                Type = (short)(auditType.Id()),
                IPv4 = ipData?.IPv4,
                IPv6 = ipData?.IPv6
            };

            AuditService.WriteAuditRecord(audit);
        }

        /// <summary>
        /// Audit record for user IDs without a loaded user. The user built here has only PartnerId
        /// and Id, so its SuperAdminPrivilege is unset and the record's type is always System.
        /// </summary>
        public void WriteAuditRecord(int partnerId,
                                int partnerUserId,
                                AuditResultCode errorCode,
                                AuditSeverity severity,
                                AuditAction auditAction,
                                string msg)
        {
            var partnerUser = new TablePartnerUser
            {
                PartnerId = partnerId,
                Id = partnerUserId
            };

            WriteAuditRecord(auditAction, errorCode, severity, msg, partnerUser);
        }

        /// <summary>
        /// Formats one change line. Example: ("Email", "") with a pipe gives "   |  Email:
        /// removed", and without a pipe "   Email: removed". A colon is added only if the trimmed
        /// name doesn't end with one. A trailing space in the name stays in the output.
        /// </summary>
        public string FormatAuditModificationChangeItem(string name, string value, bool usePipe = true)
        {
            string sep = usePipe ? " | " : string.Empty;

            if (value.IsNullOrEmpty())
                value = "removed";

            if (!name.Trim().EndsWith(":"))
                name += ":";

            return ("  " + sep + " " + name + " " + value);
        }

        /// <summary>
        /// One item of a record's audit summary (a text, or a flag shown on/off); the items of a
        /// summary (isRecordSummary) are separated by pipes.
        /// </summary>
        public string FormatAuditModificationChangeItem(string name, object value, bool isRecordSummary)
        {
            // a trackable item of any type, with a pipe when it is a summary item
            return FormatAuditModificationChangeItem(name, value, true, isRecordSummary);
        }

        /// <summary>
        /// A flag as "on" or "off". For example, ("Enabled", true) gives "   |  Enabled: on".
        /// </summary>
        public string FormatAuditModificationChangeItem(string name, bool inUse, bool usePipe = true)
        {
            string value = "off";

            if (inUse)
                value = "on";

            return (FormatAuditModificationChangeItem(name, value, usePipe));
        }

        /// <summary>
        /// A change item of a value of any type (a check box as on / off); one that is not
        /// trackable is written as "changed", so the audit keeps no copy of it.
        /// </summary>
        public string FormatAuditModificationChangeItem(string name, object value, bool isTrackable, bool usePipe = true)
        {
            // The value's text, a check box's state as the other items write it.
            string text = value is bool ? ((bool)value ? "on" : "off") : Convert.ToString(value);
            return FormatAuditModificationChangeItem(name, isTrackable ? text : "changed", usePipe);
        }

        /// <summary>
        /// Audit record for an add, update, delete or view of a named object. The current session
        /// user is the actor, and targetPartnerId is the account the object belongs to. With no
        /// session the actor IDs stay -1 and the type is System. A given action overrides the one
        /// mapped from auditObjectAction.
        /// </summary>
        public void WriteModifiedObjectAuditRecord(Connection conn,
                                                    int targetPartnerId,
                                                    AuditResultCode errorCode,
                                                    AuditSeverity severity,
                                                    AuditObjectType auditObjectType,
                                                    AuditObjectAction auditObjectAction,
                                                    string objectName,
                                                    string msg,
                                                    AuditAction action = null)
        {
            int partnerUserId = -1;
            var partnerId = -1;

            var auditType = AuditType.System;

            string username = string.Empty;

            if (m_ospSession != null)
            {
                partnerId = m_ospSession.CurrentUser.PartnerId;
                partnerUserId = m_ospSession.CurrentUser.Id;
                username = m_ospSession.CurrentUser.LoginName;

                // The type comes from AdminPrivilege "S" here, while WriteAuditRecord uses
                // SuperAdminPrivilege "Y". The two methods can give the same user different types.
                if (m_ospSession.CurrentUser.AdminPrivilege.Equals("S", StringComparison.OrdinalIgnoreCase))
                {
                    auditType = AuditType.SuperAdmin;
                }
            }

            // Add, Delete and Update map to their object actions. Any other object action is
            // recorded as a view.
            var auditAction = AuditAction.ViewObject;

            if (auditObjectAction == AuditObjectAction.Add)
            {
                auditAction = AuditAction.AddObject;
            }
            else if (auditObjectAction == AuditObjectAction.Delete)
            {
                auditAction = AuditAction.DeleteObject;
            }
            else if (auditObjectAction == AuditObjectAction.Update)
            {
                auditAction = AuditAction.UpdateObject;
            }

            // Acting on another account writes two records. Example: an actor in partner 5 changes
            // an object of partner 9. Partner 5 gets a record under the actor's user ID, marked
            // "[For Account:<name of 9>]". Partner 9 gets one with no user ID, marked with the
            // actor's account and login. With no session, partnerId -1 differs from any target, so
            // both records are written.
            if (partnerId != targetPartnerId)
            {
                var adds = "[For Account:" + WebUtil.GetPartnerName(conn, targetPartnerId) + "]";


                AuditService.WriteModifiedObjectAuditRecord(errorCode,
                                                auditObjectType: auditObjectType,
                                                auditObjectAction: auditObjectAction,
                                                action ?? auditAction,
                                                severity,
                                                auditType,
                                                objectName,
                                                msg, GetIpAddressData(),
                                                partnerId: partnerId,
                                                partnerUserId: partnerUserId,
                                                additional: adds);

                // Both partner names are looked up through conn, so the caller passes a connection
                // that can read them.
                adds = "[From Account:" + WebUtil.GetPartnerName(conn, partnerId) + " User:" + username + "]";

                AuditService.WriteModifiedObjectAuditRecord(errorCode,
                                                auditObjectType: auditObjectType,
                                                auditObjectAction: auditObjectAction,
                                                action ?? auditAction,
                                                severity,
                                                auditType,
                                                objectName,
                                                msg, GetIpAddressData(),
                                                partnerId: targetPartnerId,
                                                additional: adds);
            }
            else
            {
                AuditService.WriteModifiedObjectAuditRecord(errorCode,
                                                auditObjectType: auditObjectType,
                                                auditObjectAction: auditObjectAction,
                                                action ?? auditAction,
                                                severity,
                                                auditType,
                                                objectName,
                                                msg, GetIpAddressData(),
                                                partnerId: partnerId,
                                                partnerUserId: partnerUserId);
            }
        }

        /// <summary>
        /// Finds the user's role with GetAdminRole. None is always refused, even when
        /// allowableRoles is null. A null list admits any other role. An empty array admits none.
        /// Otherwise the role must appear in the list.
        /// </summary>
        protected bool CheckRole(AdminRoleEnum[] allowableRoles)
        {
            AdminRoleEnum role = SyleLioUserRoleUtility.GetAdminRole(m_ospSession.CurrentUser);

            if (role == AdminRoleEnum.None)
            {
                return false;
            }
            else if (allowableRoles == null)
            {
                return true;
            }

            foreach (AdminRoleEnum allowableRole in allowableRoles)
            {
                if (role == allowableRole)
                {
                    return (true);
                }
            }

            return (false);
        }

        /// <summary>
        /// Builds the audit text for IP checks from three labelled values in a fixed order: the
        /// stored IP, the X-Forwarded-For header and the REMOTE_ADDR server variable. A missing or
        /// empty value is written as "[null]", so the text always has all three labels.
        /// </summary>
        private string FormatIpMismatchMessage(HttpContext context, string currentIp)
        {
            var message = string.Empty;

            if (currentIp.IsNotNullOrEmpty())
                message += "PersistedIP [" + currentIp + "]";
            else
                message += "PersistedIP [null]";

            if (context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"].IsNotNullOrEmpty())
                message += " HTTP_X_FORWARDED_FOR [" + context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"] + "]";
            else
                message += " HTTP_X_FORWARDED_FOR [null]";

            if (context.Request.ServerVariables["REMOTE_ADDR"].IsNotNullOrEmpty())
                message += " REMOTE_ADDR [" + context.Request.ServerVariables["REMOTE_ADDR"] + "]";
            else
                message += " REMOTE_ADDR [null]";

            return (message);
        }

        /// <summary>
        /// Same three values as query parameters c, h and r, each URL-encoded. A missing one is the
        /// literal text "null". The result starts with "?", so it goes straight after a page name.
        /// </summary>
        private string FormatIpMismatchQueryString(HttpContext context, string currentIp)
        {
            var querystring = "?";

            if (currentIp.IsNotNullOrEmpty())
                querystring += "c=" + currentIp.UrlEncode();
            else
                querystring += "c=null";

            if (context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"].IsNotNullOrEmpty())
                querystring += "&h=" + context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"].UrlEncode();
            else
                querystring += "&h=null";

            if (context.Request.ServerVariables["REMOTE_ADDR"].IsNotNullOrEmpty())
                querystring += "&r=" + context.Request.ServerVariables["REMOTE_ADDR"].UrlEncode();
            else
                querystring += "&r=null";

            return (querystring);
        }

        /// <summary>
        /// Maps a token type name, in any letter case, to the enum and then calls the enum
        /// overload. Example: "MOBILE" gives Mobile. Null, empty and unknown names all give SSO.
        /// </summary>
        protected static string CreateSessionToken(spSession session, string type, short durationMinutes)
        {
            var tokenType = SecureSSOSessionTokenTypeEnum.SSO;

            if (!string.IsNullOrEmpty(type))
            {
                if (type.Equals("sso", StringComparison.OrdinalIgnoreCase))
                    tokenType = SecureSSOSessionTokenTypeEnum.SSO;
                else if (type.Equals("mobile", StringComparison.OrdinalIgnoreCase))
                    tokenType = SecureSSOSessionTokenTypeEnum.Mobile;
                else if (type.Equals("mobilePrivilege", StringComparison.OrdinalIgnoreCase))
                    tokenType = SecureSSOSessionTokenTypeEnum.MobilePrivilege;
                else if (type.Equals("fidoServer", StringComparison.OrdinalIgnoreCase))
                    tokenType = SecureSSOSessionTokenTypeEnum.FidoServer;
            }

            return (CreateSessionToken(session, tokenType, durationMinutes));
        }

        /// <summary>
        /// Creates a secure session for the session's user, with the given lifetime in minutes and
        /// the session's stored IP, and returns its SSOMobileSessionToken. It is static and takes
        /// the session as an argument, so it doesn't read m_ospSession.
        /// </summary>
        protected static string CreateSessionToken(spSession session, SecureSSOSessionTokenTypeEnum tokenType, short durationMinutes)
        {
            // Without a user there is no partner or user ID to create a session for, so the result
            // is empty.
            if (session == null
                || session.CurrentUser == null)
            {
                return (string.Empty);
            }

            string token = string.Empty;

            var conn = new Connection();
            try
            {
                // If Connect returns false, no session is made and the token stays empty. The
                // empty catch below has the same effect when creation throws, so the caller sees
                // an empty string in place of an exception.
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    var actSso = new InterfacePartnerUserSsoActivation();

                    token = actSso.CreateSecureSsoSession(conn,
                                                          session.CurrentUser.PartnerId,
                                                          session.CurrentUser.Id,
                                                          durationMinutes,
                                                          tokenType,
                                                          session.IpAddress)
                                                          .SSOMobileSessionToken;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on every path, including a failed connect or an exception, so the
                // connection is closed each time the method returns.
                conn.CloseConnection();
            }

            return (token);
        }
    }
}
