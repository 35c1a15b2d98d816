/*
 * Answers a heartbeat request in plain text. It opens a database connection, runs a count over
 * [Partner] to prove the database responds, and closes the connection in a finally block. It then
 * replies 200 "OK", or 503 with the reason.
 */
using System;
using System.Web;
using SyleLioClassLib.Database;

namespace SyleLioClassLib.Monitor
{
    /// <summary>The server's heartbeat page.</summary>
    public static class HealthMonitor
    {
        /// <summary>Answers "OK" (200) when the database answers, else "FAILED: reason" (503).</summary>
        public static void CheckHeartBeat(HttpContext context)
        {
            // a query the database must answer
            string error = null;
            Connection conn = new Connection();
            try
            {
                if (!conn.Connect(false))
                {
                    error = conn.GetLastError();
                }
                else
                {
                    // Only whether this query throws matters; the count is discarded.
                    conn.Scalar("SELECT COUNT(*) FROM [Partner]");
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            finally
            {
                // This runs whether Connect failed, the query threw or everything succeeded.
                conn.CloseConnection();
            }
            // the answer
            HttpResponse response = context.Response;
            // Clearing first drops anything already buffered, so the body holds only the status
            // text.
            response.Clear();
            response.ContentType = "text/plain";
            if (error == null)
            {
                response.StatusCode = 200;
                response.Write("OK");
            }
            else
            {
                response.StatusCode = 503;
                // The reason is either the connection's last error or the exception's message,
                // e.g. "FAILED: " followed by that text.
                response.Write("FAILED: " + error);
            }
        }
    }
}
