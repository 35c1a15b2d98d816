using System.Data;

namespace SyleLioClassLib.Database
{
    /// <summary>
    /// The log of an import (users or tokens): one row a record that needs telling, in table 0
    /// with the columns Results, PartnerUser, SerialNumber, Message and NotificationMessage (what
    /// became of the user's notification, user import only). The last step of the
    /// import wizards shows it.
    /// </summary>
    public class ImportResults : DataSet
    {
        /// <summary>What the imported records are.</summary>
        public enum ImportResultsType
        {
            EmailAddress = 0,
            ImportResults2 = 1,
            UserData = 2
        }

        public ImportResultsType ImportType { get; set; }

        public ImportResults()
        {
            // the one table of results
            DataTable table = Tables.Add("Results");
            table.Columns.Add("Results", typeof(string));
            table.Columns.Add("PartnerUser", typeof(string));
            table.Columns.Add("SerialNumber", typeof(string));
            table.Columns.Add("Message", typeof(string));
            table.Columns.Add("NotificationMessage", typeof(string));
        }

        /// <summary>Adds a line to the log: the outcome, the user and token it is about, and why.</summary>
        public void AddResult(string result, string partnerUser, string serialNumber, string message)
        {
            Tables[0].Rows.Add(result, partnerUser, serialNumber, message);
        }

        /// <summary>Adds a line to the log of a user import, with what became of the user's notification.</summary>
        public void AddResult(string result, string partnerUser, string serialNumber, string message, string notificationMessage)
        {
            Tables[0].Rows.Add(result, partnerUser, serialNumber, message, notificationMessage);
        }
    }
}
