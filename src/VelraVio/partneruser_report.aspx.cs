/*
 * Builds a CSV export of partner users and sends it as a file download straight from Page_Load.
 * The partner, name filter, role filter and comparator are read from session, and the rows come
 * from WebUtil.BuildPartnerUserGridEx. Six known columns are written: a header line with some
 * columns renamed, then one line per row, with dates converted to the session's time zone. An
 * audit record is written before the text is sent as an attachment. A missing session or any
 * exception produces a plain text message instead of the file.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using SyleLioClassLib.Utility;

namespace VelraVio
{
  /// <summary>
  /// partner user report download aspx
  /// </summary>
	public class PartnerUserReport : spCommonPage
	{
    /// <summary>
    /// Load event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
		protected void Page_Load(object sender, EventArgs e)
		{
			// The session is read directly rather than through CheckSession. When it is missing, a
			// message is written and nothing else runs.
			m_ospSession = (spSession) Session[spSession.SESSION_CONST];
			if (m_ospSession == null) 
      {
				Response.Write("Session timeout close window");
        return;
			}
			// Non-super-admins always export their own partner. Super admins use the session's
			// partner filter, or -1 when none is set.
			if (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser)==false)
			{
				_partnerId = m_ospSession.PartnerId;
			}
			else
			{
				if (Session["FilterPartnerId"] != null) _partnerId = (int) Session["FilterPartnerId"];
			}
			if (Session["PartnerFilterUserName"] != null)
			{
				_filterName = (string) Session["PartnerFilterUserName"];
			}
			if (Session["PartnerFilterUserRole"] != null)
			{
				_filterUserRole = (string) Session["PartnerFilterUserRole"];
			}
			if (Session["PartnerFilterUserNameCmp"] != null)
			{
				_partnerUserComparator = (string) Session["PartnerFilterUserNameCmp"];
			}
			// A comparator that does not parse as an integer leaves 0, which is then cast to the
			// enum.
			int searchCmp = 0;
			try
			{
				searchCmp = _partnerUserComparator.ToInt32();
			}
			catch (Exception)
			{
			}
			FilterQueryComparatorsEnum searchComparator = (FilterQueryComparatorsEnum) searchCmp;
			Connection conn = new Connection();
			try
			{
        if (conn.Connect(false))
        {
          conn.OpenConnection();

          int maxRecordCount = WebUtil.GetMaxRecordCount();
          DataSet ds = WebUtil.BuildPartnerUserGridEx(conn, _partnerId, _filterName, _filterUserRole,
                                                      SyleLioUserRoleUtility.GetAdminRole(m_ospSession.CurrentUser), maxRecordCount, searchComparator,
                                                      this);

          StringBuilder sb = new StringBuilder();
          // Only the six named columns are written. Header and data loops walk the same columns in
          // the same dataset order, so the fields line up.
          foreach (DataColumn dc in ds.Tables[0].Columns)
          {
            if (dc.ColumnName.Equals("Login Name", StringComparison.OrdinalIgnoreCase) ||
                dc.ColumnName.Equals("Last Login Date", StringComparison.OrdinalIgnoreCase) ||
                dc.ColumnName.Equals("Admin Privilege", StringComparison.OrdinalIgnoreCase) ||
                dc.ColumnName.Equals("Created Date", StringComparison.OrdinalIgnoreCase) ||
                dc.ColumnName.Equals("FullName", StringComparison.OrdinalIgnoreCase) ||
                dc.ColumnName.Equals("AdjustedDisabledDate", StringComparison.OrdinalIgnoreCase))
            {
              if (dc.ColumnName.Equals("Last Login Date", StringComparison.OrdinalIgnoreCase))
              {
                sb.Append("\"Last Login Date\",");
              }
              else if (dc.ColumnName.Equals("AdjustedDisabledDate", StringComparison.OrdinalIgnoreCase))
              {
                sb.Append("\"Disabled Date\",");
              }
              else if (dc.ColumnName.Equals("FullName", StringComparison.OrdinalIgnoreCase))
              {
                sb.Append("\"Username\",");
              }
              else if (dc.ColumnName.Equals("Admin Privilege", StringComparison.OrdinalIgnoreCase))
              {
                sb.Append("\"User Role\",");
              }
              else
              {
                sb.Append("\"" + dc.ColumnName + "\",");
              }
            }
          }
          // Drops the trailing comma. If none of the six columns exist, the builder is empty and
          // Remove throws, and the catch writes the message instead.
          sb.Remove(sb.Length - 1, 1);
          sb.AppendLine();

          int counter = 0;
          foreach (DataRow dr in ds.Tables[0].Rows)
          {
            for (int i = 0; i < ds.Tables[0].Columns.Count; i++)
            {
              // Login and full names arrive HTML-encoded.
              if (ds.Tables[0].Columns[i].ColumnName.Equals("Login Name", StringComparison.OrdinalIgnoreCase) ||
                  ds.Tables[0].Columns[i].ColumnName.Equals("FullName", StringComparison.OrdinalIgnoreCase))
              {
                // The names come HTML-encoded and are decoded for the spreadsheet. Embedded quotes
                // are doubled.
                sb.Append("\"" + dr[i].ToString().HtmlDecode().Replace("\"", "\"\"") + "\",");
              }
              else if (ds.Tables[0].Columns[i].ColumnName.Equals("Admin Privilege", StringComparison.OrdinalIgnoreCase))
              {
                // The role label is an HTML-encoded message, decoded here. Its quotes are not
                // doubled.
                sb.Append("\"" + GetAdminPrivRoleDescription(dr[i].ToString()).HtmlDecode() + "\",");
              }
              else if (ds.Tables[0].Columns[i].ColumnName.Equals("Last Login Date", StringComparison.OrdinalIgnoreCase))
              {
                // "Never" stays when the cast fails, for example on a DBNull value.
                string lastLoginDate = "Never";
                try
                {
                  // Invariant culture gives a fixed MM/dd/yyyy HH:mm:ss layout regardless of
                  // server locale.
                  lastLoginDate = ((DateTime)dr[i]).ConvertServerTimeToLocalTime(m_ospSession.TimeZone).ToString(CultureInfo.InvariantCulture);
                }
                catch (Exception )
                {
                }
                // HtmlDecode covers the date text plus the closing quote and comma.
                sb.Append("\"" + HttpUtility.HtmlDecode(lastLoginDate + "\","));
              }
              else if (ds.Tables[0].Columns[i].ColumnName.Equals("Created Date", StringComparison.OrdinalIgnoreCase))
              {
                // An unreadable created date is written as an empty quoted field.
                string useDate=string.Empty;
                try
                {
                  useDate = ((DateTime)dr[i]).ConvertServerTimeToLocalTime(m_ospSession.TimeZone).ToString(CultureInfo.InvariantCulture);
                }
                catch (Exception )
                {
                }
                sb.Append("\"" + HttpUtility.HtmlDecode(useDate + "\","));
              }
              else if (ds.Tables[0].Columns[i].ColumnName.Equals("AdjustedDisabledDate", StringComparison.OrdinalIgnoreCase))
              {
                // "Enabled" stays when the row has no disabled date.
                string disabledDate = "Enabled";
                try
                {
                  disabledDate = ((DateTime)dr[i]).ConvertServerTimeToLocalTime(m_ospSession.TimeZone).ToString(CultureInfo.InvariantCulture);
                }
                catch (Exception )
                {
                }
                sb.Append("\"" + HttpUtility.HtmlDecode(disabledDate + "\","));
              }
            }
            sb.AppendLine();
            counter++;
            // The counter is incremented before the check, so the loop breaks after row 10001 and
            // at most 10001 data lines are written.
            if (counter>10000) break;
          }
          // The audit entry is recorded before the response is sent, so it is written even if the
          // download is not completed.
          WriteModifiedObjectAuditRecord(conn, _partnerId, AuditResultCode.Success, AuditSeverity.Low,
                                             AuditObjectType.PartnerUser, AuditObjectAction.View, "",
                                             " User usage report has been downloaded.");
          // Earlier output and headers are cleared so the body is only the CSV. Content-Length
          // counts bytes in the response encoding, so multibyte characters are measured correctly.
          Response.Buffer = true;
          Response.Clear();
          Response.ClearHeaders();
          Response.ClearContent();
          Response.AddHeader("content-disposition", "attachment; filename = SyleLioIdUserExport.csv");
          Response.ContentType = "text/csv";
          Response.AddHeader("Content-Length", Response.ContentEncoding.GetByteCount(sb.ToString()).ToString());
          Response.AddHeader("Connection", "Keep-Alive");
          Response.Write(sb.ToString());
        }
			}
			catch (Exception ex)
			{
				// Errors are written as plain text into the response, so the user receives the
				// message instead of a file.
				Response.Write(ex.Message);
			}
			finally
			{
        // Closes the connection on both the success and the error path.
        conn.CloseConnection();
			}
		}

    /// <summary>
    /// return user role information
    /// </summary>
    /// <param name="userRoleAdminPriv"></param>
    /// <returns></returns>
    private static string GetAdminPrivRoleDescription(string userRoleAdminPriv)
		{
			// Maps the codes S, Y, 1, 2 and 3 without regard to case. Any other value, including
			// an empty string, gets the no-administrator label. The results are HTML-encoded, and
			// the caller decodes them.
			if (userRoleAdminPriv.Equals("S", StringComparison.OrdinalIgnoreCase))
			{
				return SyleLioMessageUtility.GetHtmlEncodedSystemMessage("GEN_LabelSuperAdministratorRole"); 
			}
			if (userRoleAdminPriv.Equals("Y", StringComparison.OrdinalIgnoreCase))
			{
				return SyleLioMessageUtility.GetHtmlEncodedSystemMessage("GEN_LabelAdministratorRole"); 
			}
			if (userRoleAdminPriv.Equals("1", StringComparison.OrdinalIgnoreCase))
			{
				return SyleLioMessageUtility.GetHtmlEncodedSystemMessage("GEN_LabelUserManagerRole"); 
			}
			if (userRoleAdminPriv.Equals("2", StringComparison.OrdinalIgnoreCase))
			{
				return SyleLioMessageUtility.GetHtmlEncodedSystemMessage("GEN_LabelHelpDeskPlusRole"); 
			}
			if (userRoleAdminPriv.Equals("3", StringComparison.OrdinalIgnoreCase))
			{
        return SyleLioMessageUtility.GetHtmlEncodedSystemMessage("GEN_LabelHelpDeskRole"); 
			}
      return SyleLioMessageUtility.GetHtmlEncodedSystemMessage("GEN_LabelNoAdministratorRole");
		}

    private string _filterName = string.Empty;
    private string _filterUserRole = string.Empty;
    private int _partnerId = -1;
    /// <summary>
    /// The default comparator "0" matches the fallback used when parsing fails.
    /// </summary>
    private string _partnerUserComparator = 0.ToString();

	}
}
