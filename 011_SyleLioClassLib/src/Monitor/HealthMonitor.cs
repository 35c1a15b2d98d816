using System;
using System.Web;
using SyleLioClassLib.Database;

namespace SyleLioClassLib.Monitor
{
    public static class HealthMonitor
    {
        /// <summary>Answers "OK" (200) when the database answers, else "FAILED: reason" (503).</summary>
        public static void CheckHeartBeat(HttpContext context)
        {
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
                    conn.Scalar("SELECT COUNT(*) FROM [Partner]");
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }
            HttpResponse response = context.Response;
            response.Clear();
            response.ContentType = "text/plain";
            response.StatusCode = error == null ? 200 : 503;
            response.Write(error == null ? "OK" : "FAILED: " + error);
        }
    }
}
