/*
 * Streams the audit search saved in session as a CSV download. It reads the query text and
 * optional start and end dates from session, runs the audit grid query, keeps seven named columns
 * and writes a header row plus one line per data row as an attachment. In the header, AdjustedDate
 * is renamed Date and FullName is renamed User. Values are HTML-decoded and quoted, and output
 * stops after 10,001 rows. A missing session value, a bad date or an exception during the query
 * writes a short text message instead of a file, and the connection is closed in the finally
 * block.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using SyleLioClassLib.Database;
using SyleLioClassLib;
using System.Text;
using SyleLioClassLib.Extensions;

namespace VelraVio
{
    public class AuditExport : spCommonPage
    {
        /// <summary>
        /// Query text from session. It is passed by ref to the grid builder, so the builder's
        /// changes land back in this field.
        /// </summary>
        private string _auditQuery = string.Empty;

        protected void Page_Load(object sender, EventArgs e)
        {
            // No session object means the session has ended, so only the message is written.
            m_ospSession = (SyleLioClassLib.Models.spSession)Session[SyleLioClassLib.Models.spSession.SESSION_CONST];
            if (m_ospSession == null)
            {
                this.Response.Write("Session timeout close window");
                return;
            }

            if (Session["AuditQuery"] == null)
            {
                this.Response.Write("Session timeout2 close window");
                return;
            }

            this._auditQuery = (string)Session["AuditQuery"];

            DateTime? startDate;
            try
            {
                // A missing key casts to null. A stored value of another type throws
                // InvalidCastException, which is caught below.
                startDate = (DateTime?)Session["AuditQueryStartDate"];
            }
            catch (Exception x)
            {
                this.Response.Write("Invalid Start Date" + x.Message);
                return;
            }

            DateTime? endDate;

            try
            {
                endDate = (DateTime?)Session["AuditQueryEndDate"];
            }
            catch (Exception x2)
            {
                this.Response.Write("Invalid End Date. " + x2.Message);
                return;
            }

            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    // The row limit for the query comes from WebUtil.GetMaxAuditRecordCount.
                    var maxRecords = WebUtil.GetMaxAuditRecordCount();
                    DataSet ds = WebUtil.BuildPartnerUserAuditGridEx(conn, ref _auditQuery, -1, -1, -1, -1, startDate, endDate, true, false, false, maxRecords, this);

                    StringBuilder sb = new StringBuilder();

                    // The header keeps columns in the table's own order, and the value loop below
                    // walks the same columns in the same order, so header cells and values line
                    // up. The filter compares names case-sensitively, so the case-insensitive
                    // renames inside only ever see names that already matched.
                    foreach(DataColumn dc in ds.Tables[0].Columns)
                    {
                        if(dc.ColumnName.Equals("SeverityDisplay") ||
                            dc.ColumnName.Equals("TypeDisplay") || 
                            dc.ColumnName.Equals("ActionDisplay") ||
                            dc.ColumnName.Equals("AdjustedDate") ||
                            dc.ColumnName.Equals("FullName") ||
                            dc.ColumnName.Equals("Result") || 
                            dc.ColumnName.Equals("ResultCode"))
                        {
                            if (dc.ColumnName.Equals("AdjustedDate", StringComparison.OrdinalIgnoreCase))
                            {
                                sb.Append("\"Date\",");
                            }
                            else if (dc.ColumnName.Equals("FullName", StringComparison.OrdinalIgnoreCase))
                            {
                                sb.Append("\"User\",");
                            }
                            else
                            {
                                sb.Append("\"" + dc.ColumnName + "\",");
                            }
                        }
                    }
                    sb.Remove(sb.Length - 1, 1); // remove last comma
                    sb.AppendLine();

                    int count = 0;

                    foreach(DataRow dr in ds.Tables[0].Rows)
                    {
                        // The loop goes by index so dr[i] reads the same column whose name is
                        // tested.
                        for (int i = 0; i < ds.Tables[0].Columns.Count; i++)
                        {
                            if(ds.Tables[0].Columns[i].ColumnName.Equals("SeverityDisplay") ||
                                ds.Tables[0].Columns[i].ColumnName.Equals("TypeDisplay") ||
                                ds.Tables[0].Columns[i].ColumnName.Equals("ActionDisplay") ||
                                ds.Tables[0].Columns[i].ColumnName.Equals("AdjustedDate") ||
                                ds.Tables[0].Columns[i].ColumnName.Equals("FullName") ||
                                ds.Tables[0].Columns[i].ColumnName.Equals("Result") ||
                                ds.Tables[0].Columns[i].ColumnName.Equals("ResultCode"))
                            {
                                // Values are HTML-decoded because the grid data holds HTML-encoded
                                // text; embedded double quotes are doubled here.
                                sb.Append("\"" + dr[i].ToString().HtmlDecode().Replace("\"", "\"\"") + "\",");
                            }
                        }
                        sb.AppendLine();
                        // The count is checked after each row is appended. After row 10,001 the
                        // count is 10,001, which is greater than 10,000, so the loop stops with at
                        // most 10,001 data rows.
                        if (++count > 10000)
                            break;
                    }

                    Response.Buffer = true;
                    // Buffered output and headers are cleared so the response carries only the
                    // CSV.
                    Response.Clear();
                    Response.ClearHeaders();
                    Response.ClearContent();
                    Response.AddHeader("content-disposition", "attachment; filename = SyleLioIdAuditLogExport.csv");
                    Response.ContentType = "text/csv";
                    // Content-Length is the byte count in the response encoding, not the character
                    // count. For non-ASCII text the two differ.
                    Response.AddHeader("Content-Length", Response.ContentEncoding.GetByteCount(sb.ToString()).ToString());
                    Response.AddHeader("Connection", "Keep-Alive");
                    Response.Write(sb.ToString());

                    return;
                }
            }
            catch (Exception x)
            {
                // The exception message is written as plain text in place of the file.
                this.Response.Write(x.Message);
                return;
            }
            finally
            {
                conn.CloseConnection();
            }
        }
    }
}
