using System;
using System.Collections.Generic;
using System.Data;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;

namespace SyleLioClassLib.AuthServerAPI.Database.Handlers.PartnerUser.LicenseAcknowledgment
{
    /// <summary>
    /// The licence (terms of use) acknowledgments of a tenant's users ([PartnerUserLicenseAcknowledgment]),
    /// newest first, optionally filtered by the user's login name.
    /// </summary>
    public static class GetPartnerUserLicenseAcknowledgments
    {
        /// <summary>Which tenant, and the login-name filter (text and comparator; null or None: no filter).</summary>
        public class Query
        {
            public Query(int partnerId, string userFilter, FilterComparatorType comparator)
            {
                PartnerId = partnerId;
                UserFilter = userFilter;
                Comparator = comparator;
            }

            public int PartnerId { get; }

            public string UserFilter { get; }

            public FilterComparatorType Comparator { get; }
        }

        /// <summary>One acknowledgment: the tenant, the user's name and login, when it was given and when it runs out.</summary>
        public class Response
        {
            public int Id { get; set; }

            public string PartnerName { get; set; }

            public string UserName { get; set; }

            public string LoginName { get; set; }

            public DateTime AcknowledgeDate { get; set; }

            public DateTime ExpiresDate { get; set; }
        }

        /// <summary>Reads the acknowledgments a query asks for.</summary>
        public class Handler
        {
            public List<Response> Handle(Query query)
            {
                List<Response> responses = new List<Response>();

                // the login-name condition the comparator asks for
                string userCondition = string.Empty;
                string pattern = query.UserFilter ?? string.Empty;
                if (query.Comparator == FilterComparatorType.Equal)
                {
                    userCondition = " AND u.[Login Name] = @p1";
                }
                else if (query.Comparator == FilterComparatorType.Contains)
                {
                    userCondition = " AND u.[Login Name] LIKE @p1";
                    pattern = "%" + pattern + "%";
                }
                else if (query.Comparator == FilterComparatorType.StartsWith)
                {
                    userCondition = " AND u.[Login Name] LIKE @p1";
                    pattern = pattern + "%";
                }

                Connection conn = new Connection();
                try
                {
                    if (!conn.Connect(false))
                    {
                        throw new InvalidOperationException(conn.GetLastError());
                    }
                    conn.OpenConnection();

                    // the tenant's acknowledgments with their user and tenant names
                    DataTable table = conn.Select(
                        "SELECT a.[Id], p.[Partner Name], u.[First Name], u.[Last Name], u.[Login Name], a.[AcknowledgeDate], a.[ExpiresDate] " +
                        "FROM [PartnerUserLicenseAcknowledgment] a JOIN [PartnerUser] u ON u.[Id] = a.[PartnerUserId] " +
                        "JOIN [Partner] p ON p.[Id] = u.[Partner Id] WHERE u.[Partner Id] = @p0" + userCondition +
                        " ORDER BY a.[AcknowledgeDate] DESC",
                        query.PartnerId, pattern);

                    // one response a row; the user's name is first and last name
                    foreach (DataRow row in table.Rows)
                    {
                        Response response = new Response();
                        response.Id = Convert.ToInt32(row["Id"]);
                        response.PartnerName = Convert.ToString(row["Partner Name"]);
                        response.UserName = (Convert.ToString(row["First Name"]) + " " + Convert.ToString(row["Last Name"])).Trim();
                        response.LoginName = Convert.ToString(row["Login Name"]);
                        response.AcknowledgeDate = Convert.ToDateTime(row["AcknowledgeDate"]);
                        response.ExpiresDate = Convert.ToDateTime(row["ExpiresDate"]);
                        responses.Add(response);
                    }
                }
                finally
                {
                    conn.CloseConnection();
                }
                return responses;
            }
        }
    }
}
