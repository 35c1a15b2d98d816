/*
 * Builds a CSV download of the device list for the current session: Page_Load reads the filter
 * values saved in Session, limits the partner filter to the user's own partner unless they are a
 * super admin, and fetches rows through WebUtil.BuildDeviceGridEx. It then writes a header and one
 * line per row for eight chosen columns, records an audit entry, and sends the text as an
 * attachment. Any exception in the query or export is written back as the response body, and the
 * connection is closed in all cases.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;

using System.Net.Security;
using System.Security;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Web.UI.WebControls.WebParts;

using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;



namespace VelraVio
{
    public partial class DeviceReport : spCommonPage
    {
        /// <summary>
        /// Filter values start at these defaults and are passed to BuildDeviceGridEx unchanged when
        /// Session holds no matching entry; both comparators then keep the enum's default value.
        /// </summary>
        private string _assignedUser = string.Empty;
        private int _batchId = -1;
        private int _deviceStatus = -2;
        private int _deviceType = -1;
        private int _partnerId = -1;
        private string _serialNumber = string.Empty;
        private int _statusType = -1;
        private FilterQueryComparatorsEnum _assignedUserComparator;
        private FilterQueryComparatorsEnum _serialNumberComparator;

        protected void Page_Load(object sender, EventArgs e)
        {

            // Without a session object, no filter or time zone is available, so the page writes a
            // plain message and stops before touching the database.
            this.m_ospSession = (spSession)Session[spSession.SESSION_CONST];

            if (this.m_ospSession == null)
            {
                Response.Write("Session timeout close window");
                return;
            }

            if (Session["StatusType"] != null)
            {
                // The casts here and below unbox, so each Session entry must hold exactly an int
                // or string as written.
                this._statusType = (int)Session["StatusType"];
            }

            if (Session["SerialNumber"] != null)
            {
                this._serialNumber = (string)Session["SerialNumber"];
            }

            if (Session["SerialNumberCmp"] != null)
            {
                string cmpValue = (string)Session["SerialNumberCmp"];
                // The comparator is stored as an enum member name; a name that does not parse
                // makes Enum.Parse throw, and this runs outside the try block below.
                this._serialNumberComparator = (FilterQueryComparatorsEnum)Enum.Parse(typeof(FilterQueryComparatorsEnum), cmpValue);
            }

            if (Session["AssignedUser"] != null)
            {
                this._assignedUser = (string)Session["AssignedUser"];
            }

            if (Session["AssignedUserCmp"] != null)
            {
                string cmpValue = (string)Session["AssignedUserCmp"];
                this._assignedUserComparator = (FilterQueryComparatorsEnum)Enum.Parse(typeof(FilterQueryComparatorsEnum), cmpValue);
            }

            // A user who is not a super admin always gets their own partner id, whatever
            // FilterPartnerId holds. A super admin gets FilterPartnerId, or -1 when it is absent.
            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(this.m_ospSession.CurrentUser))
            {
                this._partnerId = this.m_ospSession.PartnerId;
            }
            else
            {
                if (Session["FilterPartnerId"] != null)
                {
                    this._partnerId = (int)Session["FilterPartnerId"];
                }
            }


            if (Session["DeviceStatus"] != null)
            {
                this._deviceStatus = (int)Session["DeviceStatus"];
            }
            else
            {
                // When no status is stored yet, the default -2 is written back, so later requests
                // in the session read it from Session.
                Session["DeviceStatus"] = this._deviceStatus;
            }

            if (Session["DeviceType"] != null)
            {
                this._deviceType = (int)Session["DeviceType"];
            }

            if (Session["FilterBatchId"] != null)
            {
                this._batchId = (int)Session["FilterBatchId"];
            }

            Connection i_dbconn = new Connection();

            try
            {
                // The finally block closes the connection even when Connect returns false and
                // nothing is written.
                if (i_dbconn.Connect(false /*selectDb*/))
                {
                    i_dbconn.OpenConnection();

                    // The row cap from GetMaxRecordCount is passed into the query; the loop below
                    // stops separately after 10001 rows.
                    int exportSize = WebUtil.GetMaxRecordCount();

                    var ds = WebUtil.BuildDeviceGridEx(i_dbconn, null, this._batchId, this._partnerId, -1, _deviceStatus,
                                                     this._statusType, this._deviceType,
                                                     this._serialNumber, this._serialNumberComparator,
                                                     this._assignedUser, exportSize,
                                                     this._assignedUserComparator, this);

                    var strBuff = new StringBuilder();

                    // Create column title line.
                    foreach (DataColumn col in ds.Tables[0].Columns)
                    {
                        // Header and row loops both walk ds.Tables[0].Columns in order and pick
                        // the same eight names, so header titles line up with row values. Four
                        // names are renamed in the header, and the other four keep the column
                        // name.
                        if ((col.ColumnName.Equals("StatusDisplay")) ||
                            (col.ColumnName.Equals("DeviceTypeDisplay")) ||
                            (col.ColumnName.Equals("OTPTypeDisplay")) ||
                            (col.ColumnName.Equals("AdjustedLastValidationDate")) ||
                           (col.ColumnName.Equals("FullName")) ||
                           (col.ColumnName.Equals("Provision Date")) ||
                           (col.ColumnName.Equals("Printed Serial Number")) ||
                           (col.ColumnName.Equals("Secret Key Expiration")))
                        {

                            if (col.ColumnName.Equals("Printed Serial Number"))
                            {
                                strBuff.Append("\"Token Serial Number\",");
                            }
                            else if (col.ColumnName.Equals("AdjustedLastValidationDate"))
                            {
                                strBuff.Append("\"Last Otp Date\",");
                            }
                            else if (col.ColumnName.Equals("FullName"))
                            {
                                strBuff.Append("\"Username\",");
                            }
                            else if (col.ColumnName.Equals("Provision Date"))
                            {
                                strBuff.Append("\"Activation Date\",");
                            }
                            else
                            {
                                strBuff.Append("\"" + col.ColumnName + "\",");
                            }
                        }
                    }
                    // Drops the comma left after the last header title.
                    strBuff.Remove(strBuff.Length - 1, 1);
                    strBuff.AppendLine();

                    int i = 0;
                    foreach (DataRow dr1 in ds.Tables[0].Rows)
                    {
                        for (int j = 0; j < ds.Tables[0].Columns.Count; j++)
                        {
                            if ((ds.Tables[0].Columns[j].ColumnName.Equals("StatusDisplay")) ||
                                (ds.Tables[0].Columns[j].ColumnName.Equals("DeviceTypeDisplay")) ||
                                (ds.Tables[0].Columns[j].ColumnName.Equals("OTPTypeDisplay")) ||
                                (ds.Tables[0].Columns[j].ColumnName.Equals("AdjustedLastValidationDate")) ||
                                (ds.Tables[0].Columns[j].ColumnName.Equals("Printed Serial Number")))
                            {
                                // Grid values come back HTML-encoded for display and are decoded
                                // before going into the CSV. Embedded double quotes are doubled.
                                strBuff.Append("\"" + dr1[j].ToString().HtmlDecode().Replace("\"", "\"\"") + "\",");
                            }
                            else if (ds.Tables[0].Columns[j].ColumnName.Equals("FullName"))
                            {

                                // Only the text before the first comma is exported. For "a,b" the
                                // cell is "a"; a value without a comma is kept whole.
                                var names = (dr1[j].ToString().Split(','));
                                if (names.Length >= 1)
                                {
                                    strBuff.Append("\"" + HttpUtility.HtmlDecode(names[0]).Replace("\"", "\"\"") + "\",");
                                }
                                else
                                {
                                    strBuff.Append("\"" + HttpUtility.HtmlDecode((string)dr1[j]).Replace("\"", "\"\"") + "\",");
                                }
                            }
                            else if (ds.Tables[0].Columns[j].ColumnName.Equals("Provision Date"))
                            {
                                // If the cast to DateTime fails, for example on a database null,
                                // the exception is swallowed and the cell reads "Not Activated".
                                string provision = "Not Activated";
                                try
                                {
                                    // Dates are converted from server time to the session's time
                                    // zone and formatted with the invariant culture, so the text
                                    // does not depend on the server's locale.
                                    provision = ((DateTime)dr1[j]).ConvertServerTimeToLocalTime(m_ospSession.TimeZone).ToString(CultureInfo.InvariantCulture);
                                }
                                catch (Exception)
                                {
                                }

                                strBuff.Append("\"" + HttpUtility.HtmlDecode(provision + "\","));
                            }
                            else if (ds.Tables[0].Columns[j].ColumnName.Equals("Secret Key Expiration"))
                            {
                                // Same fallback as the provision date: a value that is not a
                                // DateTime exports as "No Expiration".
                                string expirationDate = "No Expiration";
                                try
                                {
                                    expirationDate = ((DateTime)dr1[j]).ConvertServerTimeToLocalTime(m_ospSession.TimeZone).ToString(CultureInfo.InvariantCulture);
                                }
                                catch (Exception)
                                {
                                }

                                strBuff.Append("\"" + HttpUtility.HtmlDecode(expirationDate + "\","));
                            }
                        }
                        strBuff.AppendLine();
                        ++i;
                        // i counts rows already written, so the break happens after the 10001st
                        // row, when i reaches 10001.
                        if (i > 10000)
                        {
                            break;
                        }
                    }

                    // The audit entry is written before the response is built, so it is recorded
                    // even if sending the file later fails.
                    WriteModifiedObjectAuditRecord(i_dbconn, this._partnerId, AuditResultCode.Success,
                                                      AuditSeverity.Informational, AuditObjectType.Token,
                                                      AuditObjectAction.View, "", " Token usage report has been downloaded.");

                    Response.Buffer = true;
                    // Clears any buffered output and headers so the attachment holds only the CSV
                    // text.
                    Response.Clear();
                    Response.ClearHeaders();
                    Response.ClearContent();
                    Response.AddHeader("content-disposition", $"attachment; filename = SyleLioIdTokenExport.csv");
                    Response.ContentType = "text/csv";
                    // Content-Length is counted in bytes of the response encoding, not in
                    // characters. Non-ASCII names can take more than one byte each, so a character
                    // count would be too short.
                    Response.AddHeader("Content-Length", Response.ContentEncoding.GetByteCount(strBuff.ToString()).ToString());
                    Response.AddHeader("Connection", "Keep-Alive");
                    Response.Write(strBuff.ToString());
                }
            }
            catch (Exception ex)
            {
                var errMsg = ex.Message;

                // Only the exception message is sent, as plain response text, in place of the
                // file.
                Response.Write(errMsg);
            }
            finally
            {
                i_dbconn.CloseConnection();
            }
        }
    }
}
