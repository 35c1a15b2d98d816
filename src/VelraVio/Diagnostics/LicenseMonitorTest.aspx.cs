/*
 * Runs a diagnostics page that lets a super admin, on a local request or with a debugger attached,
 * inspect and simulate the license-expiration notification check. Page_Load gates access.
 * RefreshStatus then fills the status labels, the admin and tenant grids and the dedup grid from
 * the license file and the database. The run button parses the override inputs, reads the license
 * and dispatches to a hosted or non-hosted path, each of which writes a step-by-step trace into a
 * StringBuilder that ends up in litResult. ParseOverrides, ResolveGlobalDays and
 * ResolveHostedInstall are shared by the status view and the run, so both apply the same
 * precedence. "Sent today" dedup is done through today's PartnerUserAudit rows whose Result
 * contains "License expiring in N days"; the seed, clear and grid handlers insert, delete and list
 * exactly those rows.
 */
using System.Web.UI;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Services;
using LicenseMonitor = SyleLioClassLib.Services.LicenseMonitor;
using SyleLioClassLib.Utility;
using System;
using System.Data;
using SqlCommand = MySqlConnector.MySqlCommand;
using SqlDataAdapter = MySqlConnector.MySqlDataAdapter;
using System.Diagnostics;
using System.Globalization;
using System.Text;
namespace VelraVio.Diagnostics
{
	/// <summary>
	/// Relies on the inherited m_ospSession, which Page_Load fills from session state before any
	/// access check.
	/// </summary>
	public class LicenseMonitorTest : spCommonPage
	{
		/// <summary>
		/// Page_Load makes exactly one of these two panels visible, depending on IsAccessAllowed.
		/// </summary>
		protected System.Web.UI.WebControls.Panel pnlDenied;
		protected System.Web.UI.WebControls.Panel pnlContent;
		protected System.Web.UI.WebControls.Label lblLicenseRead;
		protected System.Web.UI.WebControls.Label lblHasExpiration;
		protected System.Web.UI.WebControls.Label lblExpirationDate;
		protected System.Web.UI.WebControls.Label lblDaysUntil;
		protected System.Web.UI.WebControls.Label lblShouldNotify;
		protected System.Web.UI.WebControls.Label lblSentToday;
		protected System.Web.UI.WebControls.Label lblHosted;
		protected System.Web.UI.WebControls.Label lblMaxUsers;
		protected System.Web.UI.WebControls.Label lblLicenseError;
		protected System.Web.UI.WebControls.Label lblAdminGridHeader;
		protected System.Web.UI.WebControls.GridView gvAdmins;
		protected System.Web.UI.WebControls.Panel pnlTenantLicenses;
		protected System.Web.UI.WebControls.GridView gvTenants;
		/// <summary>
		/// These override inputs are re-read by ParseOverrides on every status refresh and every
		/// run; they are not cached.
		/// </summary>
		protected System.Web.UI.WebControls.TextBox txtDaysOverride;
		protected System.Web.UI.WebControls.DropDownList ddlInstallTypeOverride;
		protected System.Web.UI.WebControls.TextBox txtExpirationDateOverride;
		protected System.Web.UI.WebControls.CheckBox chkSkipSentToday;
		protected System.Web.UI.WebControls.CheckBox chkDryRun;
		protected System.Web.UI.WebControls.Button btnRunCheck;
		protected System.Web.UI.WebControls.Button btnRunAsync;
		protected System.Web.UI.WebControls.Button btnRefresh;
		protected System.Web.UI.WebControls.GridView gvDedupRecords;
		protected System.Web.UI.WebControls.DropDownList ddlSeedDays;
		protected System.Web.UI.WebControls.DropDownList ddlSeedPartnerId;
		protected System.Web.UI.WebControls.Button btnSeedDedup;
		protected System.Web.UI.WebControls.Button btnClearDedup;
		/// <summary>
		/// Receives both Styled markup and, after a run, the HTML-encoded plain-text trace.
		/// </summary>
		protected System.Web.UI.WebControls.Literal litResult;
		/// <summary>
		/// HasEmail holds either plain "YES" or a Styled span saying the user will be skipped, so
		/// the column carries markup.
		/// </summary>
		public class AdminDisplayRow
		{
			public string LoginName { get; set; }
			public string Email { get; set; }
			public int PartnerId { get; set; }
			public string Role { get; set; }
			public string HasEmail { get; set; }
		}
		/// <summary>
		/// DaysUntilExpiration keeps the raw number that RunHostedPath Part B uses, while
		/// DaysDisplay holds the FormatDays markup for the grid.
		/// </summary>
		public class TenantDisplayRow
		{
			public int  PartnerId { get; set; }
			public string ExpirationDate { get; set; }
			public int  DaysUntilExpiration { get; set; }
			public string DaysDisplay { get; set; }
			public string MaxUsers { get; set; }
			public string WillNotify { get; set; }
			public string SentToday { get; set; }
		}
		/// <summary>
		/// DaysValue is the number pulled out of the audit Result text, or "?" when the pattern
		/// does not match.
		/// </summary>
		public class DedupDisplayRow
		{
			public int AuditId { get; set; }
			public string PartnerIdDisplay { get; set; }
			public string DaysValue { get; set; }
			public string RecordedAt { get; set; }
			public string ResultSnippet { get; set; }
		}
		/// <summary>
		/// On a postback only the panel visibility is set here; the click handlers call
		/// RefreshStatus themselves when they need fresh data.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
			// When no session object exists, m_ospSession is left as it was, and IsAccessAllowed
			// then denies a null user.
			if (Session[SyleLioClassLib.Models.spSession.SESSION_CONST] != null)
				m_ospSession = (SyleLioClassLib.Models.spSession)Session[SyleLioClassLib.Models.spSession.SESSION_CONST];
			if (!this.IsAccessAllowed())
			{
				this.pnlDenied.Visible  = true;
				this.pnlContent.Visible = false;
				return;
			}
			this.pnlDenied.Visible  = false;
			this.pnlContent.Visible = true;
			// PopulateSeedPartnerDropdown appends items rather than replacing them, so it runs
			// only on the first load.
			if (!this.IsPostBack)
			{
				this.RefreshStatus();
				this.PopulateSeedPartnerDropdown();
			}
		}
		/// <summary>
		/// All three conditions must hold: a logged-in user, super-admin rights, and either an
		/// attached debugger or a local request. A super admin browsing from another machine with
		/// no debugger attached is denied.
		/// </summary>
		private bool IsAccessAllowed()
		{
			if (this.m_ospSession?.CurrentUser == null) return false;
			if (!SyleLioUserRoleUtility.IsUserSuperAdmin(this.m_ospSession.CurrentUser)) return false;
			return System.Diagnostics.Debugger.IsAttached || this.Request.IsLocal;
		}
		/// <summary>
		/// Reads the license file fresh on every call. When the read fails, the license is passed
		/// on as null so that days and hosted state fall back to the service and to non-hosted.
		/// lblHosted is written twice, and the later, override-aware value is the one that shows.
		/// </summary>
		private void RefreshStatus()
		{
			MfaServerLicense license = new MfaServerLicense();
			bool readOk = license.ReadLicenseFile();
			this.lblLicenseRead.Text  = readOk ? this.Styled("YES", "ok") : this.Styled("NO",   "err");
			// LastError is shown whenever it is non-empty, even if the read itself reported
			// success.
			this.lblLicenseError.Text = StringExtensions.IsNullOrEmpty(license.LastError) ? this.Styled("none", "ok") : this.Styled(license.LastError, "err");
			this.lblHasExpiration.Text = readOk && license.HasExpirationDate ? this.Styled("YES", "ok") : this.Styled("NO", "warn");
			this.lblExpirationDate.Text = readOk && license.HasExpirationDate ? license.ExpirationDate.ToString("yyyy-MM-dd") : this.Styled("N/A", "warn");
			this.lblHosted.Text = readOk ? this.Styled(license.HostedInstall.ToString(), license.HostedInstall ? "warn" : "ok") : this.Styled("N/A", "warn");
			// A MaxUsers of zero or below is shown as "Unlimited".
			this.lblMaxUsers.Text = readOk ? (license.MaxUsers > 0 ? license.MaxUsers.ToString() : "Unlimited") : this.Styled("N/A", "warn");
			TestOverrides overrides = this.ParseOverrides();
			LicenseMonitor.LicenseMonitorService svc = new LicenseMonitor.LicenseMonitorService();
			int resolvedDays = this.ResolveGlobalDays(overrides, svc, readOk ? license : null);
			bool resolvedHosted = ResolveHostedInstall(overrides, readOk ? license : null);
			// The alert intervals live inside the service; this page only asks whether the
			// resolved day count is one of them.
			bool willNotify = svc.ShouldSendNotification(resolvedDays);
			// The "(overridden)" tag appears for either a days override or a date override; a
			// hosted override is tagged separately on lblHosted.
			this.lblDaysUntil.Text = this.FormatDays(resolvedDays) + (overrides.Days.HasValue || overrides.ExpirationDate.HasValue ? this.Styled(" (overridden)", "warn") : string.Empty);
			this.lblShouldNotify.Text = willNotify ? this.Styled("YES", "ok") : this.Styled("NO — not an alert interval", "warn");
			this.lblHosted.Text = this.Styled(resolvedHosted.ToString(), resolvedHosted ? "warn" : "ok") + (overrides.HostedInstall.HasValue ? this.Styled(" (overridden)", "warn") : string.Empty);
			using (Connection conn = new Connection())
			{
				if (!conn.Connect(false))
				{
					this.lblSentToday.Text = this.Styled("DB connection failed", "err");
					// Returning here also skips the admin grid, the tenant grid and
					// RefreshDedupGrid, so those keep their previous contents.
					return;
				}
				conn.OpenConnection();
				if (resolvedHosted)
				{
					// The dedup query runs only for a positive day count other than int.MaxValue,
					// which FormatDays treats as no expiration. A value of 0 or -4 shows "NO"
					// without touching the database. The -1 argument selects the global record,
					// whose Partner Id is NULL.
					bool sentToday = resolvedDays > 0 && resolvedDays != int.MaxValue && WasNotificationSentToday(conn, resolvedDays, -1);
					this.lblSentToday.Text = sentToday ? this.Styled("YES — would be skipped unless override checked", "warn") : this.Styled("NO", "ok");
					// Hosted mode lists only super admins across all partners and also shows the
					// per-tenant expiration grid.
					this.lblAdminGridHeader.Text = "Super Admins That Would Be Notified (Hosted — global platform license, all partners)";
					var hostedAdmins = this.GetAdminsDisplay(conn, partnerIdFilter: null, superAdminOnly: true);
					this.gvAdmins.DataSource = hostedAdmins;
					this.gvAdmins.DataBind();
					this.pnlTenantLicenses.Visible = true;
					var hostedTenants = this.GetTenantExpirationDisplay(conn, superAdminOnly: true);
					this.gvTenants.DataSource = hostedTenants;
					this.gvTenants.DataBind();
				}
				else
				{
					bool sentToday = resolvedDays > 0 && resolvedDays != int.MaxValue && WasNotificationSentToday(conn, resolvedDays, -1);
					this.lblSentToday.Text = sentToday ? this.Styled("YES — would be skipped unless override checked", "warn") : this.Styled("NO", "ok");
					// Label text is emitted as markup, so the entity renders as a plain ampersand.
					this.lblAdminGridHeader.Text = "Admins &amp; Super Admins That Would Be Notified (Non-Hosted — global license)";
					var nonHostedAdmins = this.GetAdminsDisplay(conn, partnerIdFilter: null, superAdminOnly: false);
					this.gvAdmins.DataSource = nonHostedAdmins;
					this.gvAdmins.DataBind();
					// Non-hosted installs have no per-tenant check, so the tenant panel is hidden.
					this.pnlTenantLicenses.Visible = false;
				}
			}
			this.RefreshDedupGrid();
		}
		/// <summary>
		/// Unlike RefreshStatus, a run requires a readable license file and stops with an error
		/// otherwise. The trace is HTML-encoded into litResult, and RefreshStatus runs afterwards
		/// so the labels and grids reflect any audit rows that a real send wrote.
		/// </summary>
		protected void btnRunCheck_Click(object sender, EventArgs e)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine($"Run started: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
			sb.AppendLine($"Dry run: {this.chkDryRun.Checked}");
			sb.AppendLine($"Skip sent-today check: {this.chkSkipSentToday.Checked}");
			TestOverrides overrides = this.ParseOverrides();
			if (overrides.HostedInstall.HasValue)
				sb.AppendLine("Install type override : " + (overrides.HostedInstall.Value ? "HOSTED" : "NON-HOSTED"));
			if (overrides.ExpirationDate.HasValue)
				sb.AppendLine($"Expiration date override : {overrides.ExpirationDate.Value:yyyy-MM-dd}");
			if (overrides.Days.HasValue)
				sb.AppendLine($"Days override : {overrides.Days.Value} (takes precedence over date override)");
			sb.AppendLine();
			MfaServerLicense license = new MfaServerLicense();
			if (!license.ReadLicenseFile())
			{
				this.litResult.Text = this.Styled("ERROR: Could not read license file: " + license.LastError, "err");
				return;
			}
			bool isHosted = ResolveHostedInstall(overrides, license);
			sb.AppendLine("Effective install type : " + (isHosted ? "HOSTED" : "NON-HOSTED") + (overrides.HostedInstall.HasValue ? " (overridden)" : " (from license file)"));
			sb.AppendLine();
			using (Connection conn = new Connection())
			{
				if (!conn.Connect(false))
				{
					this.litResult.Text = this.Styled("ERROR: Could not connect to database.", "err");
					return;
				}
				conn.OpenConnection();
				LicenseMonitor.LicenseMonitorService svc = new LicenseMonitor.LicenseMonitorService();
				if (isHosted)
					this.RunHostedPath(sb, conn, svc, license, overrides);
				else
					this.RunNonHostedPath(sb, conn, svc, license, overrides);
			}
			sb.AppendLine();
			sb.AppendLine($"Run completed: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
			this.litResult.Text = this.Server.HtmlEncode(sb.ToString());
			this.RefreshStatus();
		}
		/// <summary>
		/// Part A traces the global license and Part B traces each tenant. Part A falls through to
		/// Part B when it is not an alert interval, when a notice was already sent today, or on a
		/// dry run. A real send calls the full service and returns at once, so Part B is not traced
		/// in that case.
		/// </summary>
		private void RunHostedPath(StringBuilder sb, Connection conn, LicenseMonitor.LicenseMonitorService service, MfaServerLicense license, TestOverrides o)
		{
			sb.AppendLine("=== [HOSTED PATH] ===");
			sb.AppendLine("Hosted install checks BOTH the global license file AND each tenant's");
			sb.AppendLine("PartnerSettings.[Expiration Date]. Super Admins only are notified for both.");
			sb.AppendLine();
			sb.AppendLine("--- Part A: Global License File ---");
			sb.AppendLine("=== Step 1: License Check (global file) ===");
			int daysUntilA = this.ResolveGlobalDays(o, service, license);
			int daysDisplayA = daysUntilA;
			// Picks the source label with the same precedence as ResolveGlobalDays. With no
			// override and no license expiration, the label still says "N/A" even though the days
			// came from the service.
			string daysOverrideNoteA = o.Days.HasValue ? $"{daysDisplayA} days (days override)" : o.ExpirationDate.HasValue ? $"{daysDisplayA} days (from date override {o.ExpirationDate.Value:yyyy-MM-dd})" : $"{daysDisplayA} days (from license file {(license.HasExpirationDate ? license.ExpirationDate.ToString("yyyy-MM-dd") : "N/A")})";
			sb.AppendLine("  Expiration date       : " + (license.HasExpirationDate ? license.ExpirationDate.ToString("yyyy-MM-dd") : "N/A"));
			// int.MaxValue is printed as "No expiration" instead of the note.
			sb.AppendLine("  Days until expiration : " + (daysUntilA == int.MaxValue ? "No expiration" : daysOverrideNoteA));
			sb.AppendLine();
			sb.AppendLine("=== Step 2: ShouldSendNotification ===");
			bool shouldNotifyA = service.ShouldSendNotification(daysUntilA);
			sb.AppendLine($"  Result: {shouldNotifyA}");
			if (!shouldNotifyA)
			{
				sb.AppendLine("  --> Would EXIT Part A early: not an alert interval.");
			}
			else
			{
				sb.AppendLine();
				sb.AppendLine("=== Step 3: WasNotificationSentToday (global, Partner Id IS NULL) ===");
				// When the skip box is checked, the short-circuit keeps the dedup query from
				// running and sentToday is false.
				bool sentToday = !this.chkSkipSentToday.Checked && WasNotificationSentToday(conn, daysUntilA, -1);
				sb.AppendLine($"  Result : {sentToday}");
				sb.AppendLine($"  Skipped: {this.chkSkipSentToday.Checked}");
				if (sentToday)
				{
					sb.AppendLine("  --> Would EXIT Part A early: already sent today.");
				}
				else
				{
					sb.AppendLine();
					sb.AppendLine("=== Step 4: GetAdmins (Super Admins only, all partners) ===");
					var admins = this.GetAdminsDisplay(conn, partnerIdFilter: null, superAdminOnly: true);
					sb.AppendLine($"  Found {admins.Count} Super Admin(s)");
					foreach (var a in admins)
						sb.AppendLine($"  - {a.LoginName} <{a.Email}> partner={a.PartnerId} willReceive={a.HasEmail}");
					sb.AppendLine();
					sb.AppendLine($"=== Step 5: Send Notifications (dry run = {this.chkDryRun.Checked}) ===");
					if (this.chkDryRun.Checked)
					{
						sb.AppendLine("  DRY RUN — no emails will be sent.");
						sb.AppendLine($"  Would send {admins.Count} email(s) for {daysUntilA}-day alert.");
					}
					else
					{
						// The service call receives no overrides, so it works from its own license
						// and database state rather than from the simulated values traced above.
						bool ok = service.CheckAndNotifyLicenseExpiration(conn, out string msg);
						sb.AppendLine("  Result : " + (ok ? "SUCCESS" : "FAILED"));
						sb.AppendLine("  Message: " + msg);
						sb.AppendLine("  (Full service executed — tenant checks also ran internally.)");
						return;
					}
				}
			}
			// ── Part B: per-tenant PartnerSettings.[Expiration Date] ──
			sb.AppendLine();
			sb.AppendLine("--- Part B: Per-Tenant License Dates (PartnerSettings.[Expiration Date]) ---");
			sb.AppendLine("Per-tenant notifications go to Admins + Super Admins of that tenant.");
			var tenants = this.GetTenantExpirationDisplay(conn, superAdminOnly: false);
			if (tenants == null || tenants.Count == 0)
			{
				sb.AppendLine("  No tenant settings with an expiration date found.");
				return;
			}
			sb.AppendLine($"  Found {tenants.Count} tenant(s) with an expiration date.");
			foreach (var tenant in tenants)
			{
				sb.AppendLine();
				sb.AppendLine($"--- Tenant {tenant.PartnerId} (expiry: {tenant.ExpirationDate}) ---");
				// A days override replaces every tenant's count; for example, 7 treats every
				// tenant as expiring in seven days. A date override does not affect tenants.
				int daysUntilB = o.Days.HasValue ? o.Days.Value : tenant.DaysUntilExpiration;
				sb.AppendLine($"  Step 1 — Days until expiration : {daysUntilB}");
				bool shouldNotifyB = service.ShouldSendNotification(daysUntilB);
				sb.AppendLine($"  Step 2 — ShouldSendNotification: {shouldNotifyB}");
				if (!shouldNotifyB)
				{
					sb.AppendLine("           --> Would skip: not an alert interval.");
					continue;
				}
				// Dedup is looked up per tenant, matching that tenant's Partner Id instead of
				// NULL.
				bool sentTodayTenant = !this.chkSkipSentToday.Checked && WasNotificationSentToday(conn, daysUntilB, tenant.PartnerId);
				sb.AppendLine($"  Step 3 — WasNotificationSentToday (Partner Id = {tenant.PartnerId}): {sentTodayTenant} (skip={this.chkSkipSentToday.Checked})");
				if (sentTodayTenant)
				{
					sb.AppendLine("           --> Would skip: already sent today.");
					continue;
				}
				// Tenant recipients are the enabled admins and super admins belonging to that
				// partner only.
				var tenantAdmins = this.GetAdminsDisplay(conn, partnerIdFilter: tenant.PartnerId, superAdminOnly: false);
				sb.AppendLine($"  Step 4 — Admins + Super Admins for tenant {tenant.PartnerId}: {tenantAdmins.Count} found");
				foreach (var ta in tenantAdmins)
					sb.AppendLine($"           - {ta.LoginName} <{ta.Email}> role={ta.Role} willReceive={ta.HasEmail}");
				sb.AppendLine($"  Step 5 — Send (dry run = {this.chkDryRun.Checked})");
				// Part B only traces; mail is sent only through the service call in Part A.
				if (this.chkDryRun.Checked)
					sb.AppendLine($"           DRY RUN — would send {tenantAdmins.Count} email(s) for {daysUntilB}-day alert.");
			}
		}
		/// <summary>
		/// Checks the global license file alone and targets admins and super admins of every
		/// partner. Its steps and early exits mirror Part A of the hosted path: no alert interval,
		/// already sent today, or dry run.
		/// </summary>
		private void RunNonHostedPath(StringBuilder sb, Connection conn, LicenseMonitor.LicenseMonitorService service, MfaServerLicense license, TestOverrides o)
		{
			sb.AppendLine("=== [NON-HOSTED PATH — global license file only] ===");
			sb.AppendLine("Non-hosted install checks only the global license file.");
			sb.AppendLine("Both Admins and Super Admins are notified.");
			sb.AppendLine();
			sb.AppendLine("=== Step 1: License Check (global file) ===");
			int daysUntilNonHosted = this.ResolveGlobalDays(o, service, license);
			int daysDisplayNonHosted = daysUntilNonHosted;
			string daysOverrideNote = o.Days.HasValue ? $"{daysDisplayNonHosted} days (days override)" : o.ExpirationDate.HasValue ? $"{daysDisplayNonHosted} days (from date override {o.ExpirationDate.Value:yyyy-MM-dd})" : $"{daysDisplayNonHosted} days (from license file {(license.HasExpirationDate ? license.ExpirationDate.ToString("yyyy-MM-dd") : "N/A")})";
			sb.AppendLine("  Expiration date       : " + (license.HasExpirationDate ? license.ExpirationDate.ToString("yyyy-MM-dd") : "N/A"));
			sb.AppendLine("  Days until expiration : " + (daysUntilNonHosted == int.MaxValue ? "No expiration" : daysOverrideNote));
			sb.AppendLine();
			sb.AppendLine("=== Step 2: ShouldSendNotification ===");
			bool shouldNotify = service.ShouldSendNotification(daysUntilNonHosted);
			sb.AppendLine($"  Result: {shouldNotify}");
			if (!shouldNotify)
			{
				sb.AppendLine("  --> Would EXIT early: not an alert interval.");
				this.litResult.Text = sb.ToString();
				this.RefreshStatus();
				return;
			}
			sb.AppendLine();
			sb.AppendLine("=== Step 3: WasNotificationSentToday (system-wide, Partner Id IS NULL) ===");
			// The global dedup record is the one whose Partner Id is NULL, selected by passing -1.
			bool sentToday2 = !this.chkSkipSentToday.Checked && WasNotificationSentToday(conn, daysUntilNonHosted, -1);
			sb.AppendLine($"  Result : {sentToday2}");
			sb.AppendLine($"  Skipped: {this.chkSkipSentToday.Checked}");
			if (sentToday2)
			{
				sb.AppendLine("  --> Would EXIT early: already sent today.");
				this.litResult.Text = sb.ToString();
				this.RefreshStatus();
				return;
			}
			sb.AppendLine();
			sb.AppendLine("=== Step 4: GetAdmins (Admins + Super Admins, all partners) ===");
			var nonHostedAdmins = this.GetAdminsDisplay(conn, partnerIdFilter: null, superAdminOnly: false);
			sb.AppendLine($"  Found {nonHostedAdmins.Count} admin(s)");
			foreach (var a in nonHostedAdmins)
				sb.AppendLine($"  - {a.LoginName} <{a.Email}> role={a.Role} partner={a.PartnerId} willReceive={a.HasEmail}");
			sb.AppendLine();
			sb.AppendLine($"=== Step 5: Send Notifications (dry run = {this.chkDryRun.Checked}) ===");
			if (this.chkDryRun.Checked)
			{
				sb.AppendLine("  DRY RUN — no emails will be sent.");
				sb.AppendLine($"  Would send {nonHostedAdmins.Count} email(s) for {daysUntilNonHosted}-day alert.");
				// A dry run returns here, so the block below runs only for a real send.
				return;
			}
			{
				// This is the only point on the non-hosted path that actually sends mail.
				bool ok = service.CheckAndNotifyLicenseExpiration(conn, out string msg);
				sb.AppendLine("  Result : " + (ok ? "SUCCESS" : "FAILED"));
				sb.AppendLine("  Message: " + msg);
			}
		}
		protected void btnRunAsync_Click(object sender, EventArgs e)
		{
			// Hands the check to the application-level trigger and returns at once. Output from
			// that run goes to the trace logs, not to this page.
			Global.TriggerLicenseMonitorNow();
			this.litResult.Text = this.Styled($"Timer callback queued on thread pool at {DateTime.Now:HH:mm:ss}.\r\n" + "Check the trace logs for output. Breakpoints inside LicenseMonitorCallback will hit\r\non a thread-pool thread — ensure your debugger is set to break on all threads.", "warn");
		}
		protected void btnRefresh_Click(object sender, EventArgs e)
		{
			this.RefreshStatus();
			this.litResult.Text = this.Styled($"Status refreshed at {DateTime.Now:HH:mm:ss}", "ok");
		}
		/// <summary>
		/// The install dropdown maps "hosted" and "nonhosted" to true and false; any other value
		/// leaves it null, so the license decides. Unparseable days or date text is ignored without
		/// a message. Negative days parse, so "-3" simulates a license that expired three days ago.
		/// </summary>
		private TestOverrides ParseOverrides()
		{
			TestOverrides o = default(TestOverrides);
			switch (this.ddlInstallTypeOverride.SelectedValue)
			{
				case "hosted": o.HostedInstall = true; break;
				case "nonhosted": o.HostedInstall = false; break;
			}
			string daysText = this.txtDaysOverride.Text.Trim();
			int days;
			if (!string.IsNullOrEmpty(daysText) && int.TryParse(daysText, out days))
				o.Days = days;
			if (!o.Days.HasValue)
			{
				string dateText = this.txtExpirationDateOverride.Text.Trim();
				DateTime exp;
				// Only the exact yyyy-MM-dd form, under the invariant culture, is accepted.
				if (!string.IsNullOrEmpty(dateText) && DateTime.TryParseExact(dateText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out exp))
					o.ExpirationDate = exp;
			}
			return o;
		}
		/// <summary>
		/// Precedence is days override, then date override, then the license expiration, then the
		/// service's own count. Times are stripped before subtracting, so a date override ten
		/// calendar days ahead gives 10 at any hour of the day.
		/// </summary>
		private int ResolveGlobalDays(TestOverrides o, LicenseMonitor.LicenseMonitorService svc, MfaServerLicense license)
		{
			if (o.Days.HasValue) return o.Days.Value;
			if (o.ExpirationDate.HasValue) return (o.ExpirationDate.Value.Date - DateTime.Now.Date).Days;
			if (license != null && license.HasExpirationDate) return (license.ExpirationDate.Date - DateTime.Now.Date).Days;
			return svc.GetDaysUntilExpiration();
		}
		/// <summary>
		/// With no override, a null license (read failure) counts as non-hosted.
		/// </summary>
		private static bool ResolveHostedInstall(TestOverrides o, MfaServerLicense license)
		{
			if (o.HostedInstall.HasValue) return o.HostedInstall.Value;
			return license != null && license.HostedInstall;
		}
		/// <summary>
		/// The default value has all three fields null, which means no override is in effect.
		/// </summary>
		private struct TestOverrides
		{
			public int?      Days;
			public DateTime? ExpirationDate;
			public bool?     HostedInstall;
		}
		/// <summary>
		/// Only the text is HTML-encoded; the class name is inserted as given, and every caller
		/// passes a fixed literal.
		/// </summary>
		private string Styled(string text, string cssClass) => $"<span class=\"{cssClass}\">" + System.Web.HttpUtility.HtmlEncode(text) + "</span>";
		/// <summary>
		/// Worked cases: int.MaxValue gives "No expiration"; -3 gives "3 days ago (EXPIRED)" styled
		/// err; 0 to 7 are err; 8 to 30 are warn; 31 and above come back as plain unstyled digits.
		/// </summary>
		private string FormatDays(int daysUntil)
		{
			if (daysUntil == int.MaxValue) return this.Styled("No expiration", "ok");
			if (daysUntil < 0) return this.Styled($"{Math.Abs(daysUntil)} days ago (EXPIRED)", "err");
			if (daysUntil <= 7) return this.Styled(daysUntil.ToString(), "err");
			if (daysUntil <= 30) return this.Styled(daysUntil.ToString(), "warn");
			return daysUntil.ToString();
		}
		/// <summary>
		/// A partnerId of -1 means the global record (Partner Id IS NULL); any other value matches
		/// that partner. For 30 days and partner 5, it matches today's successful trace rows whose
		/// Result contains "License expiring in 30 days" and whose Partner Id is 5. "Today" is
		/// taken from the database clock, not the web server's.
		/// </summary>
		private static bool WasNotificationSentToday(Connection conn, int daysUntilExpiration, int partnerId)
		{
			string partnerCondition = partnerId == -1 ? "[Partner Id] IS NULL" : $"[Partner Id] = {partnerId}";
			string sql = $@"
                SELECT TOP 1 1 FROM PartnerUserAudit
                WHERE [Action]     = {AuditAction.Trace.Id}
                  AND [ResultCode] = {AuditResultCode.Success.Code}
                  AND [Result]     LIKE '%License expiring in {daysUntilExpiration} days%'
                  AND {partnerCondition}
                  AND CAST([Date] AS DATE) = CAST(GETDATE() AS DATE)";
			DataSet dataSet = SyleLioClassLib.Database.TablePartnerUserAudit.GetDataSet(conn, sql);
			// Returns true if at least one row exists; a null or empty result counts as not sent.
			return dataSet != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0;
		}
		/// <summary>
		/// First selects the ids of enabled users holding the chosen privilege, optionally limited
		/// to one partner and ordered by partner and then login. It then loads each user by id,
		/// adding one lookup per row. Ids that no longer resolve are skipped.
		/// </summary>
		private System.Collections.Generic.List<AdminDisplayRow> GetAdminsDisplay(Connection conn, int? partnerIdFilter, bool superAdminOnly)
		{
			SyleLioClassLib.Database.InterfacePartnerUser iPartnerUser = new SyleLioClassLib.Database.InterfacePartnerUser();
			string superAdminPriv = SyleLioUserRoleUtility.ConvertAdminRoleToAdminPriv(SyleLioClassLib.Enums.AdminRoleEnum.SuperAdmin);
			string adminPriv      = SyleLioUserRoleUtility.ConvertAdminRoleToAdminPriv(SyleLioClassLib.Enums.AdminRoleEnum.Admin);
			// When superAdminOnly is false, the condition matches either privilege string.
			string roleCondition  = superAdminOnly ? "[Admin Privilege] = '" + superAdminPriv + "'" : "([Admin Privilege] = '" + superAdminPriv + "' OR [Admin Privilege] = '" + adminPriv + "')";
			string partnerFilter  = partnerIdFilter.HasValue ? $"AND [Partner Id] = {partnerIdFilter.Value}" : string.Empty;
			string sql = $@"
                SELECT [Id] FROM PartnerUser
                WHERE {roleCondition}
                  AND [Disabled Date] IS NULL
                  {partnerFilter}
                ORDER BY [Partner Id], [Login Name]";
			DataSet dataSet = iPartnerUser.GetPartnerUserList(conn, sql);
			var list = new System.Collections.Generic.List<AdminDisplayRow>();
			if (dataSet == null || dataSet.Tables.Count == 0)
				return list;
			foreach (DataRow row in dataSet.Tables[0].Rows)
			{
				int partnerUserId = ((System.Data.DataRow)row)["Id"].ToInt32();
				SyleLioClassLib.Database.TablePartnerUser user = iPartnerUser.GetPartnerUser(conn, partnerUserId);
				if (user == null) continue;
				// The Role label comes from IsUserSuperAdmin on the loaded user, not from the
				// privilege value the query matched.
				bool isSuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(user);
				list.Add(new AdminDisplayRow
				{
					LoginName = user.LoginName,
					Email     = user.Email ?? "(no email)",
					PartnerId = user.PartnerId,
					Role      = isSuperAdmin ? "Super Admin" : "Admin",
					HasEmail  = !StringExtensions.IsNullOrEmpty(user.Email) ? "YES" : this.Styled("NO — will be skipped", "err")
				});
			}
			return list;
		}
		/// <summary>
		/// Lists PartnerSettings rows that have an expiration date. Any query exception yields an
		/// empty list instead of propagating. For each tenant it computes the days left, whether
		/// the day count is an alert interval, and whether a tenant-specific dedup row exists
		/// today.
		/// </summary>
		private System.Collections.Generic.List<TenantDisplayRow> GetTenantExpirationDisplay(Connection conn, bool superAdminOnly = true)
		{
			var list = new System.Collections.Generic.List<TenantDisplayRow>();
			DataSet dataSet;
			try
			{
				using (SqlDataAdapter da = new SqlDataAdapter(new SqlCommand(@"
                SELECT [Id], [Partner Id], [Expiration Date], [Max Users]
                FROM PartnerSettings
                WHERE [Expiration Date] IS NOT NULL
                ORDER BY [Partner Id]", conn.SqlConn)))
				{
					dataSet = new DataSet();
					da.Fill(dataSet, "Table0");
				}
			}
			catch
			{
				return list;
			}
			if (dataSet == null || dataSet.Tables.Count == 0) return list;
			foreach (DataRow row in dataSet.Tables[0].Rows)
			{
				System.DateTime? expDate = row["Expiration Date"].ToNullableDateTime();
				int tenantId = row["Partner Id"].ToInt32();
				System.Nullable<int> tenantMaxUsers;
				// A NULL Max Users becomes a null int, which is then shown as "Unlimited", the
				// same as zero or below.
				if (row["Max Users"] != DBNull.Value)
				{
					tenantMaxUsers = new System.Nullable<int>(System.Convert.ToInt32(row["Max Users"]));
				}
				else
				{
					tenantMaxUsers = default(System.Nullable<int>);
				}
				int? maxUsers = tenantMaxUsers;
				// Rows whose value does not convert to a date are skipped even though the query
				// excluded NULLs.
				if (!expDate.HasValue) continue;
				int daysUntil      = (expDate.Value.Date - System.DateTime.Now.Date).Days;
				bool willNotify    = new LicenseMonitor.LicenseMonitorService().ShouldSendNotification(daysUntil);
				// Tenants that expire today or have already expired are never checked for dedup
				// and always show "NO".
				bool sentToday     = daysUntil > 0 && WasNotificationSentToday(conn, daysUntil, tenantId);
				list.Add(new TenantDisplayRow
				{
					PartnerId          = tenantId,
					ExpirationDate     = expDate.Value.ToString("yyyy-MM-dd"),
					DaysUntilExpiration = daysUntil,
					DaysDisplay        = FormatDays(daysUntil),
					MaxUsers           = maxUsers.HasValue && maxUsers.Value > 0 ? maxUsers.Value.ToString() : "Unlimited",
					WillNotify         = willNotify ? this.Styled("YES", "ok") : this.Styled("NO", "warn"),
					SentToday          = sentToday ? this.Styled("YES — would skip", "warn") : this.Styled("NO", "ok")
				});
			}
			return list;
		}
		/// <summary>
		/// Inserts a PartnerUserAudit row dated now that WasNotificationSentToday will match for
		/// the chosen day count and partner, so the "already sent" branch can be exercised without
		/// sending mail. A selected value of -1 writes NULL, which is the global record. Both
		/// dropdown values go through int.Parse.
		/// </summary>
		protected void btnSeedDedup_Click(object sender, EventArgs e)
		{
			int seedDays       = int.Parse(this.ddlSeedDays.SelectedValue);
			int seedPartnerId  = int.Parse(this.ddlSeedPartnerId.SelectedValue);
			string partnerSql  = seedPartnerId == -1 ? "NULL" : seedPartnerId.ToString();
			// The text must keep the "License expiring in N days" form so that the dedup LIKE and
			// the grid regex both recognize it; the trailing marker distinguishes seeded rows in
			// the grid.
			string resultText  = $"License expiring in {seedDays} days. Notified 0 admins (0 failures). [SEEDED BY DIAGNOSTIC PAGE]";
			string sql =
				$@"
                INSERT INTO PartnerUserAudit
                    ([Action], [ResultCode], [Severity], [Type], [Result], [Partner Id], [Date])
                VALUES
                    ({AuditAction.Trace.Id},
                     {AuditResultCode.Success.Code},
                     {(int)SyleLioClassLib.Enums.AuditActionSeverityEnum.Trace},
                     {(int)SyleLioClassLib.Enums.AuditActionTypeEnum.Trace},
                     '{resultText.Replace("'", "''")}',
                     {partnerSql},
                     GETDATE())";
			using (Connection conn = new Connection())
			{
				if (!conn.Connect(false))
				{
					this.litResult.Text = this.Styled("ERROR: DB connection failed.", "err");
					return;
				}
				conn.OpenConnection();
				try
				{
					new SqlCommand(sql, conn.SqlConn).ExecuteNonQuery();
					this.litResult.Text = this.Styled($"Seeded dedup record: {seedDays} days, Partner Id = {(seedPartnerId == -1 ? "NULL (system-wide)" : seedPartnerId.ToString())}", "ok");
				}
				catch (Exception ex)
				{
					this.litResult.Text = this.Styled("ERROR seeding dedup record: " + ex.Message, "err");
				}
			}
			// The status refresh runs whether or not the insert succeeded.
			this.RefreshStatus();
		}
		/// <summary>
		/// Deletes every one of today's successful trace rows that match "License expiring in …
		/// days", for every partner and day count. That includes rows written by real service runs,
		/// not only seeded ones. The count of deleted rows is reported.
		/// </summary>
		protected void btnClearDedup_Click(object sender, EventArgs e)
		{
			string sql = $@"
                DELETE FROM PartnerUserAudit
                WHERE [Action]     = {AuditAction.Trace.Id}
                  AND [ResultCode] = {AuditResultCode.Success.Code}
                  AND [Result]     LIKE '%License expiring in%days%'
                  AND CAST([Date] AS DATE) = CAST(GETDATE() AS DATE)";
			using (Connection conn = new Connection())
			{
				if (!conn.Connect(false))
				{
					this.litResult.Text = this.Styled("ERROR: DB connection failed.", "err");
					return;
				}
				conn.OpenConnection();
				try
				{
					int rows = new SqlCommand(sql, conn.SqlConn).ExecuteNonQuery();
					this.litResult.Text = this.Styled($"Cleared {rows} dedup record(s) from today.", "ok");
				}
				catch (Exception ex)
				{
					this.litResult.Text = this.Styled("ERROR clearing dedup records: " + ex.Message, "err");
				}
			}
			this.RefreshStatus();
		}
		/// <summary>
		/// Opens its own connection. On a connection or query failure it returns before binding, so
		/// the grid keeps its previous rows. Rows are listed newest first.
		/// </summary>
		private void RefreshDedupGrid()
		{
			var rows = new System.Collections.Generic.List<DedupDisplayRow>();
			using (Connection conn = new Connection())
			{
				if (!conn.Connect(false)) return;
				conn.OpenConnection();
				string sql = $@"
                    SELECT [Id], [Partner Id], [Result], [Date]
                    FROM PartnerUserAudit
                    WHERE [Action]     = {AuditAction.Trace.Id}
                      AND [ResultCode] = {AuditResultCode.Success.Code}
                      AND [Result]     LIKE '%License expiring in%days%'
                      AND CAST([Date] AS DATE) = CAST(GETDATE() AS DATE)
                    ORDER BY [Date] DESC";
				DataSet ds;
				try
				{
					using (SqlDataAdapter da = new SqlDataAdapter(new SqlCommand(sql, conn.SqlConn)))
					{
						ds = new DataSet();
						da.Fill(ds, "Table0");
					}
				}
				catch
				{
					return;
				}
				if (ds == null || ds.Tables.Count == 0) return;
				foreach (DataRow row in ds.Tables[0].Rows)
				{
					string resultText = row["Result"] == DBNull.Value ? string.Empty : row["Result"].ToString();
					// Only non-negative digits match, so a Result such as "License expiring in -3
					// days" yields "?".
					var daysMatch     = System.Text.RegularExpressions.Regex.Match(resultText, @"License expiring in (\d+) days");
					string daysVal    = daysMatch.Success ? daysMatch.Groups[1].Value : "?";
					int? partnerId;
					if (row["Partner Id"] != DBNull.Value)
					{
						partnerId = new System.Nullable<int>(System.Convert.ToInt32(row["Partner Id"]));
					}
					else
					{
						partnerId = default(System.Nullable<int>);
					}

					rows.Add(new DedupDisplayRow
					{
						AuditId          = ((System.Data.DataRow)row)["Id"].ToInt32(),
						PartnerIdDisplay = partnerId.HasValue ? partnerId.Value.ToString() : this.Styled("NULL (system-wide)", "warn"),
						DaysValue        = daysVal,
						RecordedAt       = System.Convert.ToDateTime(row["Date"]).ToString("yyyy-MM-dd HH:mm:ss"),
						ResultSnippet    = resultText.Length > 80 ? resultText.Substring(0, 80) + "…" : resultText
					});
				}
			}
			this.gvDedupRecords.DataSource = rows;
			this.gvDedupRecords.DataBind();
		}
		/// <summary>
		/// Adds one item per tenant that has an expiration date. Each item's value is the partner
		/// id as text, which btnSeedDedup_Click later parses back. A query failure leaves the list
		/// unchanged.
		/// </summary>
		private void PopulateSeedPartnerDropdown()
		{
			using (Connection conn = new Connection())
			{
				if (!conn.Connect(false)) return;
				conn.OpenConnection();
				string sql = @"
                    SELECT [Partner Id] FROM PartnerSettings
                    WHERE [Expiration Date] IS NOT NULL
                    ORDER BY [Partner Id]";
				DataSet ds;
				try
				{
					using (SqlDataAdapter da = new SqlDataAdapter(new SqlCommand(sql, conn.SqlConn)))
					{
					ds = new DataSet();
					da.Fill(ds, "Table0");
				}
				}
				catch
				{
					return;
				}
				if (ds == null || ds.Tables.Count == 0) return;
				foreach (DataRow row in ds.Tables[0].Rows)
				{
					int pid = ((System.Data.DataRow)row)["Partner Id"].ToInt32();
					this.ddlSeedPartnerId.Items.Add(new System.Web.UI.WebControls.ListItem($"Tenant Partner Id = {pid}", pid.ToString()));
				}
			}
		}
	}
}
