/*
 * Shows the terms of use, taken from the effective notification template or, when that is missing
 * or fails, from a file under the application path. When the query string has a PartnerUserId, the
 * confirm button stays disabled until the agree box is ticked, and confirming records an
 * acknowledgment that runs for 90 days, then audits it. Without a PartnerUserId the page only
 * displays the terms and offers a Close button. The download sends the terms as plain text with
 * some HTML tags removed.
 */
using System;
using System.Web.UI;
using SyleLioClassLib;
using SyleLioClassLib.AuthServerAPI.Database.Interfaces.PartnerUser;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Services.Notification;
using SyleLioClassLib.Services.Notification.Models;
using SyleLioClassLib.Services.TermsOfUse;

namespace VelraVio
{
	// ReSharper disable once InconsistentNaming
	public partial class SiteTerms : spCommonPage
	{
		/// <summary>
		/// Backed by the hfTerms hidden field, and returns an empty string when that field is
		/// empty.
		/// </summary>
		public string Terms
		{
			get
			{
				return !hfTerms.Value.IsNullOrEmpty() ? hfTerms.Value : string.Empty;
			}

			set
			{
				hfTerms.Value = value;
			}
		}

		protected void Page_Load(object sender, EventArgs e)
		{
			Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleTermsOfUse_aspx");

			if (!IsPostBack)
			{
				// The text is loaded on first load only, and the hidden field keeps it across
				// postbacks.
				hfTerms.Value = LoadTermsOfUse();

				if (Request.QueryString["PartnerUserId"] == null)
				{
					chkboxAgreeToTerms.Visible = lblAgreetoTermsOfUse.Visible = false;
					btnConfirmLicenseAcknowledgment.Text = "Close";
					btnConfirmLicenseAcknowledgment.Enabled = true;
				}
				else
				{
					btnConfirmLicenseAcknowledgment.Enabled = false;
				}
			}
		}

		protected void btnConfirmLicenseAcknowledgment_Click(object sender, EventArgs e)
		{
			UpdatePartnerUserLicenseAcknowledgment();
			Response.Redirect("home.aspx", true);
		}

		protected void btnDownload_Click(object sender, EventArgs e)
		{
			// Only these exact tag spellings are removed, including the two spacings of the
			// siteusetext tag; any other markup is left in the text.
			var terms = LoadTermsOfUse()
				.Replace("</p>", "")
				.Replace("</li>", "")
				.Replace("<p class=\"siteusetext\" >", "")
				.Replace("<p class=\"siteusetext\">", "")
				.Replace("<p class=\"siteusesmallheadertext\">", "");

			Response.Clear();
			Response.AddHeader("content-disposition", ("attachment; filename=ExampleVendorTermsOfUse.txt"));
			Response.ContentType = "text/plain";
			Response.Write(terms);
			// End stops page processing so that no page markup is added to the downloaded file.
			Response.End();
		}

		private string LoadTermsOfUse()
		{
			var dbConn = new Connection();

			try
			{
				if (dbConn.Connect(false))
				{
					dbConn.OpenConnection();

					var service = new NotificationTemplateService();

					var template = service.GetEffectiveTemplate(dbConn, null, NotificationTemplateEnum.LicenseTermsOfUse);

					// A template whose body is empty counts as missing, so the code falls back to
					// the file.
					if ( template != null && !template.Body.IsNullOrEmpty())
					{
						return template.Body;
					}
				}
			}
			catch (Exception)
			{
				// If we have an exception, we'll fall back to Terms Of Use file
			}
			finally
			{
				dbConn.CloseConnection();
			}

			var fileService = new TermsOfUseFileService();

			// This path is reached when the connection fails, when an exception is thrown, or when
			// no usable template is found.
			return fileService.Load(Request.PhysicalApplicationPath);
		}

		protected void chkboxAgreeToTerms_CheckedChanged(object sender, EventArgs e)
		{
			btnConfirmLicenseAcknowledgment.Enabled = chkboxAgreeToTerms.Checked;
		}

		private void UpdatePartnerUserLicenseAcknowledgment()
		{
			if ( Request.QueryString["PartnerUserId"] == null)
				return;

			// After Load, an Id of 0 means no record exists, so Add is called; otherwise Update is
			// called. In both cases the acknowledgment date is now in UTC and the expiry is 90
			// days later.
			var partnerUserId = Request.QueryString["PartnerUserId"].ToInt32();

			// Get interface
			var interfacePartnerUserLicenseAcknowledgment = new InterfacePartnerUserLicenseAcknowledgment();

			// Check to see if partner user acknowledgment exists
			interfacePartnerUserLicenseAcknowledgment.Load(partnerUserId);

			// Update or add the acknowledgment date
			if (interfacePartnerUserLicenseAcknowledgment.Id == 0)
			{
				// If not found - do an add
				interfacePartnerUserLicenseAcknowledgment.Add(partnerUserId, DateTime.UtcNow, DateTime.UtcNow.AddDays(90));
			}
			else
			{
				// If found - do an update
				interfacePartnerUserLicenseAcknowledgment.Update(partnerUserId, DateTime.UtcNow, DateTime.UtcNow.AddDays(90));
			}

			var tPartnerUser = new InterfacePartnerUser().Get(partnerUserId);

			// The audit runs after the add or update, and the loaded partner user is attached to
			// the audit record.
			WriteAuditRecord(AuditAction.LicenseAcknowledgment, AuditResultCode.Success,AuditSeverity.Information, "License Acknowledgment has been accepted.", tPartnerUser);
		}
	}
}
