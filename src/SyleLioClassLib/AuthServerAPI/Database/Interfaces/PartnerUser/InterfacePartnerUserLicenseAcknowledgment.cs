using System;
using System.Data;
using SyleLioClassLib.Database;

namespace SyleLioClassLib.AuthServerAPI.Database.Interfaces.PartnerUser
{
    /// <summary>
    /// A user's acknowledgment of the terms of use ([PartnerUserLicenseAcknowledgment], dates in UTC).
    /// Load fills Id (0 when the user has none) and ExpiresDate; each call opens its own connection.
    /// </summary>
    public class InterfacePartnerUserLicenseAcknowledgment
    {
        public int Id { get; private set; }

        public DateTime ExpiresDate { get; private set; }

        /// <summary>Reads the user's acknowledgment.</summary>
        public void Load(int partnerUserId)
        {
            // start from "none"
            Id = 0;
            Run(conn =>
            {
                DataTable rows = conn.Select("SELECT [Id], [ExpiresDate] FROM [PartnerUserLicenseAcknowledgment] WHERE [PartnerUserId]=@p0 ORDER BY [Id] DESC", partnerUserId);
                if (rows.Rows.Count > 0)
                {
                    Id = Convert.ToInt32(rows.Rows[0]["Id"]);
                    ExpiresDate = Convert.ToDateTime(rows.Rows[0]["ExpiresDate"]);
                }
            });
        }

        /// <summary>Records the user's first acknowledgment.</summary>
        public void Add(int partnerUserId, DateTime acknowledgeDate, DateTime expiresDate)
        {
            Run(conn =>
            {
                Id = conn.Insert("INSERT INTO [PartnerUserLicenseAcknowledgment] ([PartnerUserId], [AcknowledgeDate], [ExpiresDate]) VALUES (@p0, @p1, @p2)",
                    partnerUserId, acknowledgeDate, expiresDate);
                ExpiresDate = expiresDate;
            });
        }

        /// <summary>Renews the user's acknowledgment.</summary>
        public void Update(int partnerUserId, DateTime acknowledgeDate, DateTime expiresDate)
        {
            Run(conn =>
            {
                conn.Execute("UPDATE [PartnerUserLicenseAcknowledgment] SET [AcknowledgeDate]=@p0, [ExpiresDate]=@p1 WHERE [PartnerUserId]=@p2",
                    acknowledgeDate, expiresDate, partnerUserId);
                ExpiresDate = expiresDate;
            });
        }

        /// <summary>Runs the work on a connection of its own.</summary>
        private static void Run(Action<Connection> work)
        {
            Connection conn = new Connection();
            try
            {
                if (!conn.Connect(false))
                {
                    throw new InvalidOperationException(conn.GetLastError());
                }
                conn.OpenConnection();
                work(conn);
            }
            finally
            {
                conn.CloseConnection();
            }
        }
    }
}
