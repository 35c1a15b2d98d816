using System;

namespace SyleLioClassLib.Database
{
    /// <summary>A row of [PartnerUserAudit] (the audit trail).</summary>
    public partial class TablePartnerUserAudit
    {
        public int Id { get; set; }
        public int Action { get; set; }
        public string Result { get; set; }
        public int ResultCode { get; set; }
        public short Severity { get; set; }
        public DateTime Date { get; set; }
        public short Type { get; set; }
        public int? PartnerUserId { get; set; }
        public int? PartnerId { get; set; }
        public string IPv4 { get; set; }
        public string IPv6 { get; set; }
        public string ApiKeyName { get; set; }
        public string RequestData { get; set; }

        /// <summary>The rows of an audit query the caller wrote, as a data set.</summary>
        public static System.Data.DataSet GetDataSet(Connection conn, string sql)
        {
            // the query's one table
            System.Data.DataSet dataSet = new System.Data.DataSet();
            dataSet.Tables.Add(conn.Select(sql));
            return dataSet;
        }
    }
}
