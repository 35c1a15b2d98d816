/*
 * Ties each postback to a per-browser token kept in a cookie and checked against view state, fills
 * the footer with the support phone and a build stamp, and writes a role-dependent submenu as
 * HTML. Content pages record the current tab, menu label and link prefix through SetCurrentTab.
 * Those three fields drive CreateSubMenu and also the key lookups behind the tour and help JSON
 * properties. Help keys are chosen by page file name first, then by tab plus menu label, then by
 * tab alone. CreateSubMenu may rewrite the tab for auditors, so keys read after it follow the
 * rewritten tab.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Web;
using System.Reflection;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using VelraVio.utilities.pages;
using VelraVio.utilities.images;
using VelraVio.utilities.help;
using VelraVio.utilities.tours;

namespace VelraVio
{
    /// <summary>
    /// code behind the master page Site2.master
    /// </summary>
    public class Site2 : System.Web.UI.MasterPage
    {
        /// <summary>
        /// The same name is the cookie name in Page_Init and the view state key in
        /// master_Page_PreLoad, so renaming it changes both; browsers still holding the old cookie
        /// are then simply issued a new token.
        /// </summary>
        private const string AntiXsrfTokenKey = "__AntiXsrfToken";
        /// <summary>
        /// Stores the signed-in user name in view state, so a postback is rejected if the identity
        /// changed between rendering the page and posting it back.
        /// </summary>
        private const string AntiXsrfUserNameKey = "__AntiXsrfUserName";
        /// <summary>
        /// Token for this request. Page_Init reads it from the cookie or writes it to the cookie,
        /// and master_Page_PreLoad compares it with the view state copy. It lives only as long as
        /// this master instance.
        /// </summary>
        private string _antiXsrfTokenValue;

        protected HtmlLink PageTitleIcon;
        protected HtmlButton MasterLogout;
        protected HtmlButton MasterSettings;
        protected HtmlButton MasterMySettings;
        protected PlaceHolder ErrorMsgBox;
        protected ContentPlaceHolder ContentPlaceHolder1;
        protected Label lblSupportContactPhone;
        protected Label lblBuild;
        protected Label lblCopy;

        #region Public Page Variables
        /// <summary>
        /// Defaults to Unknown, which fails every equality check against Auditor or Administrator
        /// in CreateSubMenu, so those entries stay hidden; the two Tokens import cases that test
        /// for "not Auditor" still show their import marker for Unknown.
        /// </summary>
        public AdminRoleEnum UserRole = AdminRoleEnum.Unknown;

        /// <summary>
        /// The tour that should auto-start when a page loads this master.
        /// Empty string = no tour for this page.
        /// </summary>
        public string TourName { get; set; } = "";

        /// <summary>
        /// These start as empty strings rather than null, so the string comparisons and the Trim
        /// calls in CreateSubMenu work even before SetCurrentTab runs.
        /// </summary>
        private string _menuName = "";
        private string _tabName = "";
        /// <summary>
        /// Prepended to every link href that AddMenuItem builds. SetCurrentTab clears it whenever
        /// the menu label is empty.
        /// </summary>
        private string _urlPrefix = "";
        #endregion

        #region Public Properties
        /// <summary>
        /// Read-only view of the label passed to SetCurrentTab; a null label is stored as an empty
        /// string.
        /// </summary>
        public string MenuName
        {
            get { return _menuName; }
        }

        /// <summary>
        /// Returns the tab as last set by SetCurrentTab, or the client tab if CreateSubMenu has
        /// since reassigned it for an auditor viewing client pages on the Home tab.
        /// </summary>
        public string TabName
        {
            get { return _tabName; }
        }

        /// <summary>
        /// Empty whenever SetCurrentTab received no menu label or no prefix.
        /// </summary>
        public string UrlPrefix
        {
            get { return _urlPrefix; }
        }

        /// <summary>
        /// Resolves the current role and partner settings into the tour steps JSON.
        /// </summary>
        public string TourStepsJson
        {
            get
            {
                // When the page is not a spCommonPage, the null-conditional operator yields null
                // settings, and BuildTours then receives null settings together with a false
                // hosted flag.
                TablePartnerSettings ps = (this.Page as spCommonPage)?.PartnerSettings;
                // Comparing the bool? to true turns a missing page, session or flag into false
                // instead of null.
                bool host = (this.Page as spCommonPage)?.m_ospSession?.HostedInstall == true;
                var model = TourContentProvider.ToJsonModel(TourContentProvider.BuildTours(UserRole, ps, host));
                // Nothing is cached: the tours are rebuilt and serialised on every read, so markup
                // that reads this property twice does the work twice.
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(model);
            }
        }

        /// <summary>
        /// Top-bar help button lookup key. Tries the page-specific key first
        /// (e.g. "page.about", "clients.detail"); falls back to the submenu
        /// tour key (e.g. "tokens.import") or tab tour key (e.g. "tokens").
        /// Returns empty when none of the three resolve.
        /// </summary>
        public string HelpPageKey
        {
            get
            {
                // Specifity order: page-specific help wins over tab/submenu.
                string pageKey = ResolvePageFileKey();
                // Example: on DeviceDetail.aspx the page key "tokens.detail" is returned here
                // whatever tab is set. An unmapped page on the tab matching m_DeviceTab, with menu
                // m_DeviceTabImport, gives "tokens.import". With an unmapped menu on that tab it
                // gives "tokens".
                if (!string.IsNullOrEmpty(pageKey)) return pageKey;
                // Reached only when the page file has no entry in ResolvePageFileKey.
                string submenuKey = ResolveSubmenuTourKey();
                if (!string.IsNullOrEmpty(submenuKey)) return submenuKey;
                // Empty when the tab matches none of the six tabs mapped in ResolveTabTourKey.
                return ResolveTabTourKey();
            }
        }

        /// <summary>
        /// JSON-serialized HelpContent for the current page. Empty "{}" if no
        /// key maps. The same three-tier fallback as HelpPageKey.
        /// </summary>
        public string HelpJson
        {
            get
            {
                // Same page and session lookups as TourStepsJson, so a non-spCommonPage again
                // gives null settings and a false hosted flag.
                TablePartnerSettings ps = (this.Page as spCommonPage)?.PartnerSettings;
                bool host = (this.Page as spCommonPage)?.m_ospSession?.HostedInstall == true;
                // All three keys are passed even when some are empty, so the choice among them is
                // made inside the provider rather than here.
                var help = HelpContentProvider.Resolve(
                    ResolvePageFileKey(), ResolveSubmenuTourKey(), ResolveTabTourKey(),
                    UserRole, ps, host);
                // When nothing resolves, the empty dictionary serialises to "{}", so the page
                // script gets an object rather than null.
                var map = help != null ? help.ToJsonMap() : new System.Collections.Generic.Dictionary<string, object>();
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(map);
            }
        }

        /// <summary>
        /// Per-user 'tour completed' flag of the current user.
        /// </summary>
        public bool TourAlreadyCompleted
        {
            get
            {
                // Null when the page is not a spCommonPage or has no session or no current user;
                // any of these reads as not completed.
                TablePartnerUser user = (this.Page as spCommonPage)?.m_ospSession?.CurrentUser;
                // Only the value 1 counts as completed; 0 or any other number reads as not
                // completed.
                return user != null && user.OnboardingTourCompleted == 1;
            }
        }

        /// <summary>
        /// URL for the user-state endpoint that backs the per-user Completed flag.
        /// </summary>
        public string TourStatusUrl
        {
            // ResolveUrl expands the "~" path to one rooted at the application's virtual
            // directory, e.g. /app/TourStatus.ashx when the site runs under /app, so the URL works
            // from pages in any folder.
            get { return this.ResolveUrl("~/TourStatus.ashx"); }
        }

        /// <summary>
        /// Tab key of the current page.
        /// </summary>
        public string ResolvedTourTab { get { return ResolveTabTourKey(); } }

        /// <summary>
        /// Submenu tour key of the current page. Empty when nothing maps.
        /// </summary>
        public string ResolvedTourSubmenu { get { return ResolveSubmenuTourKey(); } }
        #endregion

        #region Tour page key resolution
        /// <summary>
        /// Maps the current top-level tab label to the top-level tour key.
        /// Unmapped tabs return empty.
        /// </summary>
        private string ResolveTabTourKey()
        {
            // Exact, case-sensitive comparisons against NavigationTabs labels. The first match
            // wins, so order matters only if two labels hold the same text.
            if (_tabName == NavigationTabs.m_HomeTab)         return "home";
            if (_tabName == NavigationTabs.m_PartnerUserTab)  return "users";
            if (_tabName == NavigationTabs.m_DeviceTab)       return "tokens";
            if (_tabName == NavigationTabs.m_AuditTab)        return "audit";
            if (_tabName == NavigationTabs.m_SSOTab)          return "sso";
            if (_tabName == NavigationTabs.m_ClientTab)       return "clients";
            // Any other tab yields empty, which also makes ResolveSubmenuTourKey return empty,
            // leaving only the page file key as a source of help.
            return "";
        }

        /// <summary>
        /// Page-level tour key (e.g. "page.about"). Derived from the
        /// .aspx filename (AppRelativeVirtualPath) — not from the submenu
        /// label — so a single page reachable from multiple submenu entries
        /// resolves to the same key.
        /// Empty if the page has no entry.
        ///
        /// Maintained as an explicit mapping rather than a generic
        /// transform of the file name.
        /// </summary>
        private string ResolvePageFileKey()
        {
            // Null when the master has no page or the page has no virtual path; both cases give an
            // empty key.
            string path = this.Page?.AppRelativeVirtualPath;
            if (string.IsNullOrEmpty(path)) return "";
            // Example: "~/Admin/DeviceDetail.aspx" becomes "devicedetail". The folder is dropped
            // and case is folded, so keys depend only on the file name, and the same file name in
            // two folders maps to one key.
            string file = System.IO.Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
            // Shared pages
            if (file == "clientdetail")        return "clients.detail";
            if (file == "devicedetail")        return "tokens.detail";
            if (file == "devicecheckotp")      return "tokens.checkotp";
            if (file == "devicetempotp")       return "tokens.tempotp";

            // Import family
            if (file == "deviceimport")        return "page.deviceimport";
            if (file == "deviceimport2")       return "page.deviceimport2";
            if (file == "deviceimport3")       return "page.deviceimport3";
            if (file == "deviceimport4")       return "page.deviceimport4";
            if (file == "batches")             return "tokens.batches";

            // Shares "sso.appsettings" with the key ResolveSubmenuTourKey builds for the SSO tab's
            // app-settings menu, so the detail page and that submenu resolve to the same help
            // entry.
            if (file == "ssoappdetail")        return "sso.appsettings";

            // Every case label must be lower case, because file was folded with ToLowerInvariant;
            // a label with any capital letter could never match.
            switch (file)
            {
                case "partneruserdetailreadonly": return "page.partneruserdetailreadonly";
                case "groupdetail": return "page.groupdetail";
                case "batchdetail": return "page.batchdetail";
                case "deviceassign": return "page.deviceassign";
                case "trueupreport": return "page.trueupreport";
                case "devicemove": return "page.devicemove";
                case "deviceduplicate": return "page.deviceduplicate";
                case "clientcustomize": return "page.clientcustomize";
                case "managedashboard": return "page.managedashboard";
                case "clientssopolicydetail": return "page.clientssopolicydetail";
                case "clientssoroledetail": return "page.clientssoroledetail";
                case "clientcustomizessopartnerappdetail": return "page.clientcustomizessopartnerappdetail";
                case "jobprintdetail": return "page.jobprintdetail";
                case "contactsupport": return "page.contactsupport";
                case "clientdetailkeys": return "page.clientdetailkeys";
                case "termsofuseeditor": return "page.termsofuseeditor";
                case "clientsetupwizard": return "page.clientsetupwizard";
                case "fileconfiguration": return "page.fileconfiguration";
                case "partneruserimport": return "page.partneruserimport";
                case "clientcustomizesms": return "page.clientcustomizesms";
                case "clientcustomizesso": return "page.clientcustomizesso";
                case "clientcustomizeu2f": return "page.clientcustomizeu2f";
                case "clientcustomizeuaf": return "page.clientcustomizeuaf";
                case "partneruserimport2": return "page.partneruserimport2";
                case "partneruserimport3": return "page.partneruserimport3";
                case "partneruserimport4": return "page.partneruserimport4";
                case "clienteditnotificationtemplate": return "page.clienteditnotificationtemplate";
                case "downloads": return "page.downloads";
                case "partneruserlicenseacknowledgment": return "page.partneruserlicenseacknowledgment";
                case "about": return "page.about";
                case "partneruserdetailgroups": return "page.partneruserdetailgroups";
                default: return ""; // Fall back to tab tour
            }
        }

        /// <summary>
        /// Combines the resolved tab key and current submenu label into a
        /// fully-qualified tour key, e.g. "tokens" + "New" → "tokens.new".
        /// Returns empty when the combination doesn't have a canned tour;
        /// callers fall back to ResolveTabTourKey() in that case.
        /// </summary>
        private string ResolveSubmenuTourKey()
        {
            // Without a tab key there is no prefix, so a mapped menu label on its own never
            // produces a key.
            string tab = ResolveTabTourKey();
            if (string.IsNullOrEmpty(tab)) return "";
            // The suffix is looked up from the menu label alone, without checking which tab is
            // current; the tab part of the key comes only from ResolveTabTourKey.
            string suffix = ResolveMenuSuffix();
            if (string.IsNullOrEmpty(suffix)) return "";
            // Example: tab key "clients" with menu m_ClientTabUpdate gives "clients.detail", and
            // with m_ClientTabUpdateSettings gives "clients.settings".
            return tab + "." + suffix;
        }

        /// <summary>
        /// Maps the current _menuName label (set by SetCurrentTab) to a
        /// stable, lower-case tour-key suffix. Returns empty for labels
        /// without a corresponding tour step.
        /// </summary>
        private string ResolveMenuSuffix()
        {
            // Users
            if (_menuName == NavigationTabs.m_PartnerUserTabNew) return "new";
            // Comparisons here are exact and do not trim, unlike CreateSubMenu, which trims the
            // label first; a label with stray spaces can pick a submenu there yet get no suffix
            // here.
            if (_menuName == NavigationTabs.m_PartnerUserTabImport) return "import";
            if (_menuName == NavigationTabs.m_PartnerUserTabUpdate) return "update";
            if (_menuName == NavigationTabs.m_PartnerUserGroups) return "groups";
            if (_menuName == NavigationTabs.m_PartnerUserReport) return "report";

            // Tokens
            if (_menuName == NavigationTabs.m_DeviceTabNew) return "new";
            if (_menuName == NavigationTabs.m_DeviceTabImport) return "import";
            if (_menuName == NavigationTabs.m_DeviceTabExport) return "export";
            if (_menuName == NavigationTabs.m_DeviceTabBatches) return "batches";
            if (_menuName == NavigationTabs.m_DeviceTabExportReport) return "report";

            // Audit Trail
            if (_menuName == NavigationTabs.m_AuditTabExport) return "export";

            // SSO Policies
            if (_menuName == NavigationTabs.m_SSOTabPolicies) return "policies";
            if (_menuName == NavigationTabs.m_SSOTabRoles) return "roles";
            if (_menuName == NavigationTabs.m_SSOTabAppSettings) return "appsettings";

            // Clients
            if (_menuName == NavigationTabs.m_ClientTabNew) return "detail";
            if (_menuName == NavigationTabs.m_ClientTabUpdate) return "detail";
            if (_menuName == NavigationTabs.m_ClientTabSettings) return "settings";
            if (_menuName == NavigationTabs.m_ClientTabUpdateSettings) return "settings";

            // Labels not listed, such as m_DeviceTabDelete, m_PartnerUserTabMemberOf or
            // m_SSOTabNewPolicy, return empty, so those pages fall back to the tab key.
            return "";
        }
        #endregion

        #region Events
        /// <summary>
        /// Runs during Init, before the page loads view state on a postback. ViewStateUserKey has
        /// to be in place by then for view state validation to include it.
        /// </summary>
        protected void Page_Init(Object sender, EventArgs e)
        {
            // The code below helps to protect against XSRF attacks
            HttpCookie requestCookie = Request.Cookies[AntiXsrfTokenKey];
            Guid requestCookieGuidValue;
            // A cookie is reused only if its value parses as a GUID; a missing, empty or malformed
            // value falls through to the else branch and is replaced.
            if (requestCookie != null && Guid.TryParse(requestCookie.Value, out requestCookieGuidValue))
            {
                // Use the Anti-XSRF token from the cookie
                _antiXsrfTokenValue = requestCookie.Value;
                // ViewStateUserKey is mixed into the view state MAC, so view state rendered for a
                // different token fails validation when it is loaded.
                Page.ViewStateUserKey = _antiXsrfTokenValue;
            }
            else
            {
                // Generate a new Anti-XSRF token and save to the cookie
                _antiXsrfTokenValue = Guid.NewGuid().ToString("N");
                // The new token is the GUID in "N" format, which is 32 hex digits without hyphens;
                // Guid.TryParse accepts that form on the next request.
                Page.ViewStateUserKey = _antiXsrfTokenValue;

                // HttpOnly keeps the token out of page script. With no Expires set, it is a
                // session cookie that the browser drops when it closes.
                var responseCookie = new HttpCookie(AntiXsrfTokenKey)
                {
                    HttpOnly = true,
                    Value = _antiXsrfTokenValue
                };
                // Secure is set only when forms authentication requires SSL and this request came
                // over HTTPS; otherwise the cookie is also sent over plain HTTP.
                if (FormsAuthentication.RequireSSL && Request.IsSecureConnection)
                {
                    responseCookie.Secure = true;
                }
                // Set replaces any cookie of the same name already queued on the response instead
                // of adding a second one.
                Response.Cookies.Set(responseCookie);
            }

            // A master page has no PreLoad event of its own, so it subscribes to the page's.
            // PreLoad fires after view state is restored on a postback, which is what lets the
            // handler read the posted values.
            Page.PreLoad += master_Page_PreLoad;
        }

        /// <summary>
        /// Runs on every request, postbacks included, so the footer labels are recomputed each time
        /// rather than kept from view state.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            string supportPhone = SyleLioConfiguration.SupportContactPhoneNumber;
            // When no phone number is configured, the label keeps the text from its markup.
            if (!supportPhone.IsNullOrEmpty())
            {
                lblSupportContactPhone.Text = supportPhone;
            }

            // Example: assembly version 1.2.7000.300 renders as
            // "&nbsp;Build:&nbsp;1.2.7000.300&nbsp;[...]", with the brackets holding the date that
            // GetBuildDate derives from the 7000.
            Version ver = Assembly.GetExecutingAssembly().GetName().Version;
            lblBuild.Text = "&nbsp;Build:&nbsp;" + Assembly.GetExecutingAssembly().GetName().Version;
            // If GetBuildDate cannot derive a date, the label ends with empty brackets.
            lblBuild.Text += "&nbsp;[" + GetBuildDate(ver.ToString()) + "]";

            // append the file version to the stylesheet and script urls of this page
            WebUtil.SetLinkAndScriptFileVersion(this.Page.Controls);
        }

        /// <summary>
        /// set the anti XSRF token value
        /// </summary>
        protected void master_Page_PreLoad(object sender, EventArgs e)
        {
            // On the first request for a page, the token and user name go into view state. They
            // travel to the browser with the page and return on the postback, where the else
            // branch checks them.
            if (!IsPostBack)
            {
                // Set Anti-XSRF token
                ViewState[AntiXsrfTokenKey] = Page.ViewStateUserKey;
                // The "?? String.Empty" makes a null name compare equal to the empty string stored
                // here when an anonymous user posts back.
                ViewState[AntiXsrfUserNameKey] = Context.User.Identity.Name ?? String.Empty;
            }
            else
            {
                // Validate the Anti-XSRF token
                if ((string)ViewState[AntiXsrfTokenKey] != _antiXsrfTokenValue
                    || (string)ViewState[AntiXsrfUserNameKey] != (Context.User.Identity.Name ?? String.Empty))
                {
                    // A token mismatch (view state carried under another cookie) or a user change
                    // (signed in or out since the page rendered) ends the request with this
                    // exception before Load runs.
                    throw new InvalidOperationException("Validation of Anti-XSRF token failed.");
                }
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// build the Sub menu using the current session info and other information (role, page, ...)
        /// </summary>
        protected void CreateSubMenu()
        {
            // Auditors on the Home tab viewing client pages have the tab switched to the client
            // tab. This changes the submenu chosen below and every tour and help key read after
            // this call.
            if (UserRole == AdminRoleEnum.Auditor && _tabName == NavigationTabs.m_HomeTab)
            {
                if (_menuName == NavigationTabs.m_ClientTabNew || _menuName == NavigationTabs.m_ClientTabUpdate ||
                    _menuName == NavigationTabs.m_ClientTabSettings || _menuName == NavigationTabs.m_ClientTabUpdateSettings ||
                    _menuName == NavigationTabs.m_ClientTabUpdateSettingsEmail || _menuName == NavigationTabs.m_ClientTabUpdateSettingsSMS ||
                    _menuName == NavigationTabs.m_ClientTabUpdateSettingsUAF || _menuName == NavigationTabs.m_ClientTabUpdateSettingsU2F)
                {
                    _tabName = NavigationTabs.m_ClientTab;
                }
            }
            // Tabs with no case below leave this empty, and the empty string is what gets written.
            string strSubMenu = string.Empty;
            // The tab is matched against literal labels, and each inner switch trims the menu
            // label first, so stray spaces around the menu label do not matter here.
            switch (_tabName)
            {
                case "Home":
                {
                    switch (_menuName.Trim())
                    {
                        case "About":
                            strSubMenu = AddHomeMenuItems(SyleLioPageNameUtility.About);
                            break;
                        case "Account Settings":
                            strSubMenu = AddHomeMenuItems(SyleLioPageNameUtility.ClientDetail);
                            break;
                        case "Contact Support":
                            strSubMenu = AddHomeMenuItems(SyleLioPageNameUtility.ContactSupport);
                            break;
                        case "Get Started":
                            strSubMenu = AddHomeMenuItems(SyleLioPageNameUtility.Downloads);
                            break;
                        case "Manage Dashboard":
                            strSubMenu = AddHomeMenuItems(SyleLioPageNameUtility.ManageDashboard);
                            break;
                        default:
                            strSubMenu = AddHomeMenuItems();
                            break;
                    }
                    break;
                }
                case "Tokens":
                {
                    switch (_menuName.Trim())
                    {
                        // Shared pattern: an entry with no link page renders as plain icon and
                        // text marking the current page, entries with a page become links, and " |
                        // " separates entries.
                        case "Delete":
                            strSubMenu = AddMenuItem(NavigationTabs.m_DeviceTabDelete, SyleLioImageIconNameUtility.Trash);
                            break;
                        case "Export Devices":
                            // On the export page only administrators also get the import link and
                            // the plain export marker; other roles see only the new-token link.
                            strSubMenu = AddMenuItem(NavigationTabs.m_DeviceTabNew, SyleLioImageIconNameUtility.New, SyleLioPageNameUtility.DeviceDetail, "Id=-1");
                            if (UserRole == AdminRoleEnum.Administrator)
                            {
                                strSubMenu += " | ";
                                strSubMenu += AddMenuItem(NavigationTabs.m_DeviceTabImport, SyleLioImageIconNameUtility.Upload, SyleLioPageNameUtility.DeviceImport);
                                strSubMenu += " | ";
                                strSubMenu += AddMenuItem(NavigationTabs.m_DeviceTabExport, SyleLioImageIconNameUtility.Download);
                            }
                            break;
                        case "Import Devices":
                            strSubMenu = AddMenuItem(NavigationTabs.m_DeviceTabNew, SyleLioImageIconNameUtility.New, SyleLioPageNameUtility.DeviceDetail, "Id=-1");
                            // On both import pages the import marker shows for every role except
                            // Auditor, including Unknown.
                            if (UserRole != AdminRoleEnum.Auditor)
                            {
                                strSubMenu += " | ";
                                strSubMenu += AddMenuItem(NavigationTabs.m_DeviceTabImport, SyleLioImageIconNameUtility.Upload);
                            }
                            break;
                        case "Import Hard Tokens":
                            strSubMenu = AddMenuItem(NavigationTabs.m_DeviceTabNew, SyleLioImageIconNameUtility.New, SyleLioPageNameUtility.DeviceDetail, "Id=-1");
                            if (UserRole != AdminRoleEnum.Auditor)
                            {
                                strSubMenu += " | ";
                                strSubMenu += AddMenuItem(NavigationTabs.m_DeviceTabImport, SyleLioImageIconNameUtility.Upload);
                            }
                            break;
                        case "New":
                            // Only auditors and administrators get anything here; for other roles
                            // the submenu on this page is empty.
                            if (UserRole == AdminRoleEnum.Auditor || UserRole == AdminRoleEnum.Administrator)
                            {
                                strSubMenu += AddMenuItem(NavigationTabs.m_DeviceTabImport, SyleLioImageIconNameUtility.Upload, SyleLioPageNameUtility.DeviceImport);
                            }
                            break;
                        case "Update":
                            strSubMenu = AddMenuItem(NavigationTabs.m_BatchTabUpdate, SyleLioImageIconNameUtility.Report);
                            break;
                        case "Token Detail":
                            // Token Detail and the default case share the same three links; the
                            // default case also appends a script-driven export link.
                            strSubMenu = AddMenuItem(NavigationTabs.m_DeviceTabNew, SyleLioImageIconNameUtility.New, SyleLioPageNameUtility.DeviceDetail, "Id=-1");
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem(NavigationTabs.m_DeviceTabImport, SyleLioImageIconNameUtility.Upload, SyleLioPageNameUtility.DeviceImport);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem(NavigationTabs.m_DeviceTabBatches, SyleLioImageIconNameUtility.Tag, SyleLioPageNameUtility.Batches);
                            break;
                        default:
                            strSubMenu = AddMenuItem(NavigationTabs.m_DeviceTabNew, SyleLioImageIconNameUtility.New, SyleLioPageNameUtility.DeviceDetail, "Id=-1");
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem(NavigationTabs.m_DeviceTabImport, SyleLioImageIconNameUtility.Upload, SyleLioPageNameUtility.DeviceImport);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem(NavigationTabs.m_DeviceTabBatches, SyleLioImageIconNameUtility.Tag, SyleLioPageNameUtility.Batches);
                            strSubMenu += " | ";
                            // This link does not navigate: href '#' keeps the browser on the page,
                            // and onclick calls the script function ExportTokens.
                            string strExcelIconLink = "<img src=\"images/icons-mini/" + SyleLioImageIconNameUtility.Download + "\" align=\"middle\" style=\"border-width:0px;\">&nbsp;&nbsp;<a href='#' onclick='javascript:ExportTokens();' title='" + NavigationTabs.m_DeviceTabExportReport + "'>" + NavigationTabs.m_DeviceTabExportReport + "</a>";
                            strSubMenu += strExcelIconLink;
                            break;
                    }
                    break;
                }
                case "Users":
                {
                    switch (_menuName.Trim())
                    {
                        case "Delete":
                            strSubMenu = AddMenuItem(NavigationTabs.m_PartnerUserTabDelete, SyleLioImageIconNameUtility.Trash);
                            break;
                        case "Import Users":
                            strSubMenu = AddMenuItem(NavigationTabs.m_PartnerUserTabNew, SyleLioImageIconNameUtility.Person, SyleLioPageNameUtility.PartnerUserDetail);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem(NavigationTabs.m_PartnerUserTabImport, SyleLioImageIconNameUtility.Upload);
                            break;
                        case "Member Of":
                            strSubMenu = AddMenuItem(NavigationTabs.m_PartnerUserTabMemberOf, SyleLioImageIconNameUtility.Trash);
                            break;
                        case "New":
                            strSubMenu = AddMenuItem(NavigationTabs.m_PartnerUserTabNew, SyleLioImageIconNameUtility.Person);
                            strSubMenu += " | ";
                            if (UserRole == AdminRoleEnum.Auditor || UserRole == AdminRoleEnum.Administrator)
                            {
                                strSubMenu += AddMenuItem(NavigationTabs.m_PartnerUserTabImport, SyleLioImageIconNameUtility.Import, SyleLioPageNameUtility.PartnerUserImport);
                            }
                            break;
                        case "New Group":
                            strSubMenu = AddMenuItem(NavigationTabs.m_ClientTabNew, SyleLioImageIconNameUtility.New);
                            break;
                        case "Update":
                            strSubMenu = AddMenuItem(NavigationTabs.m_PartnerUserTabUpdate, SyleLioImageIconNameUtility.Person);
                            if (UserRole == AdminRoleEnum.Auditor || UserRole == AdminRoleEnum.Administrator)
                            {
                                strSubMenu += " | ";
                                strSubMenu += AddMenuItem(NavigationTabs.m_PartnerUserTabMemberOf, SyleLioImageIconNameUtility.Group, SyleLioPageNameUtility.PartnerUserDetailGroups);
                                strSubMenu += " | ";
                                strSubMenu += AddMenuItem(NavigationTabs.m_PartnerUserTabImport, SyleLioImageIconNameUtility.Import, SyleLioPageNameUtility.PartnerUserImport);
                            }
                            break;
                        case "Update Group":
                            strSubMenu = AddMenuItem(NavigationTabs.m_PartnerUserTabUpdate, SyleLioImageIconNameUtility.Group);
                            break;
                        default:
                            // The default Users submenu stays empty unless the role is Auditor or
                            // Administrator.
                            if (UserRole == AdminRoleEnum.Auditor || UserRole == AdminRoleEnum.Administrator)
                            {
                                strSubMenu = AddMenuItem(NavigationTabs.m_PartnerUserTabNew, SyleLioImageIconNameUtility.Person, SyleLioPageNameUtility.PartnerUserDetail, "Id=-1");
                                strSubMenu += " | ";
                                strSubMenu += AddMenuItem(NavigationTabs.m_PartnerUserTabImport, SyleLioImageIconNameUtility.Import, SyleLioPageNameUtility.PartnerUserImport);
                                strSubMenu += " | ";
                                strSubMenu += AddMenuItem(NavigationTabs.m_PartnerUserGroups, SyleLioImageIconNameUtility.UserGroup, SyleLioPageNameUtility.Groups);
                                strSubMenu += " | ";
                                // Same pattern as the token export link, but calling ExportUsers.
                                string strExcelIconLink = "<img src=\"images/icons-mini/" + SyleLioImageIconNameUtility.Download + "\" align=\"middle\" style=\"border-width:0px;\">&nbsp;&nbsp;<a href='#' onclick='javascript:ExportUsers();' title='" + NavigationTabs.m_PartnerUserReport + "'>" + NavigationTabs.m_PartnerUserReport + "</a>";
                                strSubMenu += strExcelIconLink;
                            }
                            break;
                    }
                    break;
                }
                case "Batches":
                {
                    switch (_menuName.Trim())
                    {
                        case "Delete":
                            strSubMenu = AddMenuItem(NavigationTabs.m_BatchTabDelete, SyleLioImageIconNameUtility.Trash);
                            break;
                        case "New":
                            strSubMenu = AddMenuItem(NavigationTabs.m_BatchTabNew, SyleLioImageIconNameUtility.New);
                            break;
                        case "Update":
                            strSubMenu = AddMenuItem(NavigationTabs.m_BatchTabUpdate, SyleLioImageIconNameUtility.Report);
                            break;
                        default:
                            // For Batches, Groups and Jobs, an unmatched menu label gets one link
                            // to the matching detail page; each named label shows a single plain
                            // marker.
                            strSubMenu = AddMenuItem(NavigationTabs.m_BatchTabNew, SyleLioImageIconNameUtility.New, SyleLioPageNameUtility.BatchDetail);
                            break;
                    }
                    break;
                }
                case "Groups":
                {
                    switch (_menuName.Trim())
                    {
                        case "Delete":
                            strSubMenu = AddMenuItem(NavigationTabs.m_GroupTabDelete, SyleLioImageIconNameUtility.Trash);
                            break;
                        case "New":
                            strSubMenu = AddMenuItem(NavigationTabs.m_GroupTabNew, SyleLioImageIconNameUtility.New);
                            break;
                        case "Update Group":
                            strSubMenu = AddMenuItem(NavigationTabs.m_GroupTabUpdate, SyleLioImageIconNameUtility.Group);
                            break;
                        default:
                            strSubMenu = AddMenuItem(NavigationTabs.m_GroupTabNew, SyleLioImageIconNameUtility.New, SyleLioPageNameUtility.GroupDetail);
                            break;
                    }
                    break;
                }
                case "Jobs":
                {
                    switch (_menuName.Trim())
                    {
                        case "Delete":
                            strSubMenu = AddMenuItem(NavigationTabs.m_JobTabDelete, SyleLioImageIconNameUtility.Trash);
                            break;
                        case "New":
                            strSubMenu = AddMenuItem(NavigationTabs.m_JobTabNew, SyleLioImageIconNameUtility.New);
                            break;
                        case "Print":
                            strSubMenu = AddMenuItem(NavigationTabs.m_JobTabPrint, SyleLioImageIconNameUtility.Print);
                            break;
                        case "Update":
                            strSubMenu = AddMenuItem(NavigationTabs.m_JobTabUpdate, SyleLioImageIconNameUtility.Delivery);
                            break;
                        default:
                            strSubMenu = AddMenuItem(NavigationTabs.m_JobTabNew, SyleLioImageIconNameUtility.New, SyleLioPageNameUtility.JobPrintDetail);
                            break;
                    }
                    break;
                }
                case "SSO":
                {
                    switch (_menuName.Trim())
                    {
                        // Both labels share this branch, so they show the new-policy marker plus
                        // links to the policy and role lists.
                        case "New Policy":
                        case "New":
                            strSubMenu = AddMenuItem(NavigationTabs.m_SSOTabNewPolicy, SyleLioImageIconNameUtility.New);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem(NavigationTabs.m_SSOTabPolicies, SyleLioImageIconNameUtility.Report, SyleLioPageNameUtility.ClientSSOPolicies);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem(NavigationTabs.m_SSOTabRoles, SyleLioImageIconNameUtility.Script, SyleLioPageNameUtility.ClientSSORoles);
                            break;
                        case "New Role":
                            strSubMenu = AddMenuItem(NavigationTabs.m_SSOTabNewRole, SyleLioImageIconNameUtility.New);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem(NavigationTabs.m_SSOTabRoles, SyleLioImageIconNameUtility.Script, SyleLioPageNameUtility.ClientSSORoles);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem(NavigationTabs.m_SSOTabPolicies, SyleLioImageIconNameUtility.Report, SyleLioPageNameUtility.ClientSSOPolicies);
                            break;
                        case "Policies":
                            strSubMenu = AddMenuItem(NavigationTabs.m_SSOTabPolicies, SyleLioImageIconNameUtility.Report);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem(NavigationTabs.m_SSOTabRoles, SyleLioImageIconNameUtility.Script, SyleLioPageNameUtility.ClientSSORoles);
                            break;
                        case "Roles":
                            strSubMenu = AddMenuItem(NavigationTabs.m_SSOTabRoles, SyleLioImageIconNameUtility.Script);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem(NavigationTabs.m_SSOTabPolicies, SyleLioImageIconNameUtility.Report, SyleLioPageNameUtility.ClientSSOPolicies);
                            break;
                        case "Update":
                            strSubMenu = AddMenuItem(NavigationTabs.m_SSOTabUpdatePolicy, SyleLioImageIconNameUtility.Report);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem(NavigationTabs.m_SSOTabPolicies, SyleLioImageIconNameUtility.Report, SyleLioPageNameUtility.ClientSSOPolicies);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem(NavigationTabs.m_SSOTabRoles, SyleLioImageIconNameUtility.Script, SyleLioPageNameUtility.ClientSSORoles);
                            break;
                        // The app-settings link appears only for administrators, both here and in
                        // the default case.
                        case "SSO Settings":
                            strSubMenu += AddMenuItem(NavigationTabs.m_SSOTabPolicies, SyleLioImageIconNameUtility.Report, SyleLioPageNameUtility.ClientSSOPolicies);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem(NavigationTabs.m_SSOTabRoles, SyleLioImageIconNameUtility.Script, SyleLioPageNameUtility.ClientSSORoles);
                            if (UserRole == AdminRoleEnum.Administrator)
                            {
                                strSubMenu += " | ";
                                strSubMenu += AddMenuItem(NavigationTabs.m_SSOTabAppSettings, SyleLioImageIconNameUtility.Wrench, SyleLioPageNameUtility.SSOApps);
                            }
                            break;
                        default:
                            strSubMenu += AddMenuItem(NavigationTabs.m_SSOTabPolicies, SyleLioImageIconNameUtility.Report, SyleLioPageNameUtility.ClientSSOPolicies);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem(NavigationTabs.m_SSOTabRoles, SyleLioImageIconNameUtility.Script, SyleLioPageNameUtility.ClientSSORoles);
                            if (UserRole == AdminRoleEnum.Administrator)
                            {
                                strSubMenu += " | ";
                                strSubMenu += AddMenuItem(NavigationTabs.m_SSOTabAppSettings, SyleLioImageIconNameUtility.Wrench, SyleLioPageNameUtility.SSOApps);
                            }
                            break;
                    }
                    break;
                }
                case "Audit Trail":
                {
                    switch (_menuName.Trim())
                    {
                        case "Delete":
                            strSubMenu = AddMenuItem(NavigationTabs.m_AuditTabDelete, SyleLioImageIconNameUtility.Trash);
                            break;
                        case "Export Audit Log":
                            strSubMenu = AddMenuItem(NavigationTabs.m_AuditTabExport, SyleLioImageIconNameUtility.Download);
                            break;
                        default:
                            // The export and refresh entries are built by hand because they run
                            // script (ExportLog and CellPostBack) instead of linking to a page.
                            strSubMenu = "<img src=\"images/icons-mini/" + SyleLioImageIconNameUtility.Download + "\" align=\"middle\" style=\"border-width:0px;\">&nbsp;&nbsp;<a href='#' onclick='javascript:ExportLog();' title='" + NavigationTabs.m_AuditTabExport + "'>" + NavigationTabs.m_AuditTabExport + "</a>";
                            strSubMenu += " | ";
                            string strRefreshIconLink = "<img src=\"images/icons-mini/" + SyleLioImageIconNameUtility.Refresh + "\" align=\"middle\" style=\"border-width:0px;\">&nbsp;&nbsp;<a href='#' onclick='javascript:CellPostBack();' title='" + NavigationTabs.m_AuditTabRefresh + "'>" + NavigationTabs.m_AuditTabRefresh + "</a>";
                            strSubMenu += strRefreshIconLink;
                            break;
                    }
                    break;
                }
                case "Accounts":
                {
                    switch (_menuName.Trim())
                    {
                        // The three account entries take turns being plain text: whichever matches
                        // the current label is added without a link page.
                        case "Partner User License Acknowledgment":
                            strSubMenu += AddMenuItem("License Acknowledgments", SyleLioImageIconNameUtility.UserGroup);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem("Edit Terms of Use", SyleLioImageIconNameUtility.Wrench, SyleLioPageNameUtility.TermsOfUseEditor);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem("True Up Report Generator", SyleLioImageIconNameUtility.File, SyleLioPageNameUtility.TrueUpReport);
                            break;
                        case "Terms of Use Editor":
                            strSubMenu += AddMenuItem("License Acknowledgments", SyleLioImageIconNameUtility.UserGroup, SyleLioPageNameUtility.PartnerUserLicenseAcknowledgment);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem("Edit Terms of Use", SyleLioImageIconNameUtility.Wrench);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem("True Up Report Generator", SyleLioImageIconNameUtility.File, SyleLioPageNameUtility.TrueUpReport);
                            break;
                        case "True Up Report Generator":
                            strSubMenu += AddMenuItem("License Acknowledgments", SyleLioImageIconNameUtility.UserGroup, SyleLioPageNameUtility.PartnerUserLicenseAcknowledgment);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem("Edit Terms of Use", SyleLioImageIconNameUtility.Wrench, SyleLioPageNameUtility.TermsOfUseEditor);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem("True Up Report Generator", SyleLioImageIconNameUtility.File);
                            break;
                        // Three file-configuration labels share one branch, so each marks the same
                        // entry in AddClientMenuItems.
                        case "File Configuration":
                        case "ADFS File Configuration":
                        case "PAM File Configuration":
                            strSubMenu = AddClientMenuItems(SyleLioPageNameUtility.FileConfiguration);
                            break;
                        case "Customize Email Messages":
                            strSubMenu = AddClientMenuItems(SyleLioPageNameUtility.ClientCustomize);
                            break;
                        case "General Settings":
                            strSubMenu = AddClientMenuItems(SyleLioPageNameUtility.ClientSettings);
                            break;
                        case "Customize Mobile Messages":
                            strSubMenu = AddClientMenuItems(SyleLioPageNameUtility.ClientCustomizeSMS);
                            break;
                        case "Single Sign On":
                            // The menu label itself becomes the entry title, so the text shown is
                            // whatever SetCurrentTab received.
                            strSubMenu = AddMenuItem(_menuName, SyleLioImageIconNameUtility.Table);
                            break;
                        case "Fido U2F":
                            strSubMenu = AddClientMenuItems(SyleLioPageNameUtility.ClientCustomizeU2F);
                            break;
                        case "Fido UAF":
                            strSubMenu = AddClientMenuItems(SyleLioPageNameUtility.ClientCustomizeUAF);
                            break;
                        case "New":
                            strSubMenu = AddMenuItem(_menuName, SyleLioImageIconNameUtility.New, null, "Id=-1");
                            break;
                        case "Update":
                            strSubMenu = AddClientMenuItems(SyleLioPageNameUtility.ClientDetail);
                            break;
                        case "Delete":
                            strSubMenu = AddMenuItem(_menuName, SyleLioImageIconNameUtility.Trash);
                            break;
                        default:
                            // For any other Accounts label all three entries are links, and none
                            // is marked as current.
                            strSubMenu += AddMenuItem("License Acknowledgments", SyleLioImageIconNameUtility.UserGroup, SyleLioPageNameUtility.PartnerUserLicenseAcknowledgment);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem("Edit Terms of Use", SyleLioImageIconNameUtility.Wrench, SyleLioPageNameUtility.TermsOfUseEditor);
                            strSubMenu += " | ";
                            strSubMenu += AddMenuItem("True Up Report Generator", SyleLioImageIconNameUtility.File, SyleLioPageNameUtility.TrueUpReport);
                            break;
                    }
                    break;
                }
            }
            // Writes straight to the response at the moment of the call rather than into a
            // control, so the submenu appears wherever in the rendering the call is made.
            Response.Write(strSubMenu);
        }

        /// <summary>
        /// set the current table tab and menu link
        /// </summary>
        /// <param name="tabName">current tab</param>
        /// <param name="menuName">current menu</param>
        /// <param name="urlPrefix">the file url</param>
        public void SetCurrentTab(string tabName, string menuName, string urlPrefix = null)
        {
            // No validation: a null tabName is stored as is, and CreateSubMenu's switch then
            // matches no tab and writes nothing.
            _tabName = tabName;
            _menuName = menuName ?? string.Empty;
            // The prefix is kept only when both the menu label and the prefix are non-empty.
            // Example: ("Tokens", "", "../") stores an empty prefix, so the links resolve relative
            // to the current page's folder.
            _urlPrefix = menuName.IsNullOrEmpty() ? string.Empty : urlPrefix.IsNullOrEmpty() ? string.Empty : urlPrefix;
        }

        /// <summary>
        /// set asp.net page icon and version
        /// </summary>
        /// <param name="copyright">copyright text</param>
        /// <param name="iconUrl">icon url</param>
        public void SetPageCopyrightIconUrl(string copyright, string iconUrl)
        {
            // Page_Load does not touch these two controls, so a content page can call this at any
            // point before rendering.
            lblCopy.Text = copyright;
            PageTitleIcon.Href = iconUrl;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// account tab menu items
        /// </summary>
        /// <param name="selectedPage">current page</param>
        /// <returns>html formatted text</returns>
        private string AddClientMenuItems(string selectedPage)
        {
            // Each of the five account entries is a link unless it is selectedPage, which becomes
            // plain text. Example: passing ClientSettings leaves the settings entry as text and
            // the other four as links. A page outside these five, such as the U2F or UAF page,
            // leaves all five linked.
            string strMenu = AddMenuItem(NavigationTabs.m_HomeTabSettings, SyleLioImageIconNameUtility.Options, selectedPage != SyleLioPageNameUtility.ClientDetail ? SyleLioPageNameUtility.ClientDetail : string.Empty) + " | ";            
            strMenu += AddMenuItem(NavigationTabs.m_ClientTabSettings, SyleLioImageIconNameUtility.Wrench, selectedPage != SyleLioPageNameUtility.ClientSettings ? SyleLioPageNameUtility.ClientSettings : string.Empty) + " | ";
            strMenu += AddMenuItem(NavigationTabs.m_ClientTabAppConfigFile, SyleLioImageIconNameUtility.File, selectedPage != SyleLioPageNameUtility.FileConfiguration ? SyleLioPageNameUtility.FileConfiguration : string.Empty) + " | ";
            strMenu += AddMenuItem(NavigationTabs.m_ClientTabUpdateSettingsEmail, SyleLioImageIconNameUtility.Message, selectedPage != SyleLioPageNameUtility.ClientCustomize ? SyleLioPageNameUtility.ClientCustomize : string.Empty) + " | ";
            strMenu += AddMenuItem(NavigationTabs.m_ClientTabUpdateSettingsSMS, SyleLioImageIconNameUtility.Mobile, selectedPage != SyleLioPageNameUtility.ClientCustomizeSMS ? SyleLioPageNameUtility.ClientCustomizeSMS : string.Empty);
            return strMenu;
        }

        /// <summary>
        /// Home tab menu items
        /// </summary>
        /// <param name="selectedPage">current page</param>
        /// <returns>html formatted text</returns>
        private string AddHomeMenuItems(string selectedPage = null)
        {
            string strMenu = string.Empty;
            // Auditors get an extra leading Account entry that links to the client detail page.
            if (UserRole == AdminRoleEnum.Auditor)
            {
                strMenu = AddMenuItem("Account", SyleLioImageIconNameUtility.Options, selectedPage != SyleLioPageNameUtility.ClientDetail ? SyleLioPageNameUtility.ClientDetail : string.Empty) + " | ";
            }
            // selectedPage defaults to null, so calling this without an argument compares every
            // entry against null and marks none of them as current.
            strMenu += AddMenuItem(NavigationTabs.m_HomeTabAbout, SyleLioImageIconNameUtility.SyleLioIDLogo, selectedPage != SyleLioPageNameUtility.About ? SyleLioPageNameUtility.About : string.Empty);
            strMenu += " | ";
            strMenu += AddMenuItem(NavigationTabs.m_HomeTabSupport, SyleLioImageIconNameUtility.PhoneNumber, selectedPage != SyleLioPageNameUtility.ContactSupport ? SyleLioPageNameUtility.ContactSupport : string.Empty);
            // The Downloads and dashboard entries are added only for auditors and administrators,
            // each preceded by its separator.
            if (UserRole == AdminRoleEnum.Auditor || UserRole == AdminRoleEnum.Administrator)
            {
                strMenu += " | ";
                strMenu += AddMenuItem(NavigationTabs.m_HomeTabDownloads, SyleLioImageIconNameUtility.Download, selectedPage != SyleLioPageNameUtility.Downloads ? SyleLioPageNameUtility.Downloads : string.Empty);
                strMenu += " | ";
                strMenu += AddMenuItem(NavigationTabs.m_HomeTabManageDashboard, SyleLioImageIconNameUtility.Wrench, selectedPage != SyleLioPageNameUtility.ManageDashboard ? SyleLioPageNameUtility.ManageDashboard : string.Empty);
            }

            return strMenu;
        }

        /// <summary>
        /// build a menu item
        /// </summary>
        /// <param name="title">title</param>
        /// <param name="icon">icon url</param>
        /// <param name="linkPage">page url</param>
        /// <param name="parameter">page parameter</param>
        /// <returns>html formatted text</returns>
        private string AddMenuItem(string title, string icon, string linkPage = null, string parameter = null)
        {
            // The icon path is relative and gets no _urlPrefix, unlike the hrefs, so it resolves
            // against the current page's folder.
            string strImageTag = "<img src=\"images/icons-mini/" + icon + "\" align=\"middle\" style=\"border-width:0px;\">&nbsp;&nbsp;";
            // With no link page, only the icon and title are returned, and parameter plays no
            // part.
            if (linkPage.IsNullOrEmpty()) return strImageTag + title;
            // Example: prefix "../", link page "Report" and parameter "Id=-1" give href
            // '../Report.aspx?Id=-1', with the same title used as both tooltip and link text.
            return strImageTag + "<a href='" + _urlPrefix + linkPage + ".aspx" +
            (!parameter.IsNullOrEmpty() ? "?" + parameter : string.Empty) + "' title='" + title + "'>" + title + "</a>";
        }

        /// <summary>
        /// get the build date
        /// </summary>
        /// <param name="build">current build</param>
        /// <returns>build date (MM-DD-YY)</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private string GetBuildDate(string build)
        {
            // Starts empty, so any version string the code below does not handle returns "".
            string strBuildDate = string.Empty;
            try
            {
                // Version.ToString() includes only the components that were set, so a two- or
                // three-part version splits into fewer than four parts and yields no date.
                string[] strDigits = build.Split(new[] { '.' });

                if (strDigits.Length == 4)
                {
                    // The third version component is counted in days from this base. Example: a
                    // third part of 31 gives the date 31 days past the base.
                    DateTime date = new DateTime(2000, 1, 1, 0, 0, 0);
                    date = date.AddDays(Convert.ToDouble(strDigits[2]));
                    // The hyphens in the format are literal, so the month-day-two-digit-year
                    // output does not depend on the culture's date separator.
                    strBuildDate = date.ToString("MM-dd-yy");
                }
            }
            catch (Exception)
            {
            }

            return strBuildDate;
        }


        #endregion


    }
}
