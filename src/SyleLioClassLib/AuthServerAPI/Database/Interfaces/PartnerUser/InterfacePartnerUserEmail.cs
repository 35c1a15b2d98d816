using System;
using System.Data;
using SyleLioClassLib.Database;

namespace SyleLioClassLib.AuthServerAPI.Database.Interfaces.PartnerUser
{
    /// <summary>
    /// A user's other (alternate) e-mail address, a row of [PartnerUserEmail] with IsPrimary 0.
    /// Load fills Id and EmailAddress (Id stays 0 when the user has none); each call opens its own connection.
    /// </summary>
    public class InterfacePartnerUserEmail
    {
        public int Id { get; private set; }

        public string EmailAddress { get; private set; }

        /// <summary>Reads the user's alternate address.</summary>
        public void Load(int partnerUserId)
        {
            // start from "none"
            Id = 0;
            EmailAddress = string.Empty;

            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    // the user's first non-primary address
                    conn.OpenConnection();
                    DataTable table = conn.Select(
                        "SELECT [Id],[EmailAddress] FROM [PartnerUserEmail] WHERE [PartnerUserId]=@p0 AND [IsPrimary]=0 ORDER BY [Id]", partnerUserId);
                    if (table.Rows.Count > 0)
                    {
                        Id = Convert.ToInt32(table.Rows[0]["Id"]);
                        EmailAddress = Convert.ToString(table.Rows[0]["EmailAddress"]);
                    }
                }
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>Stores an alternate address for the user.</summary>
        public void Add(int partnerUserId, string emailAddress)
        {
            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    // insert the row and remember it
                    conn.OpenConnection();
                    Id = conn.Insert("INSERT INTO [PartnerUserEmail] ([PartnerUserId],[EmailAddress],[IsPrimary]) VALUES (@p0,@p1,0)",
                        partnerUserId, emailAddress);
                    EmailAddress = emailAddress;
                }
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>Changes the stored address of row id.</summary>
        public void Update(int id, string emailAddress)
        {
            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    // rewrite the address
                    conn.OpenConnection();
                    conn.Execute("UPDATE [PartnerUserEmail] SET [EmailAddress]=@p0 WHERE [Id]=@p1", emailAddress, id);
                    EmailAddress = emailAddress;
                }
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>Removes row id.</summary>
        public void Delete(int id)
        {
            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    // delete the row
                    conn.OpenConnection();
                    conn.Execute("DELETE FROM [PartnerUserEmail] WHERE [Id]=@p0", id);
                    Id = 0;
                    EmailAddress = string.Empty;
                }
            }
            finally
            {
                conn.CloseConnection();
            }
        }
    }
}
