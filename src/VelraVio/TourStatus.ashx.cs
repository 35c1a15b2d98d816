/*
 * Handles a request that marks the signed-in user's onboarding tour as finished and answers with a
 * small JSON body. ProcessRequest reads the user from session state and returns 401 with reason
 * "no-session" when there is none. Otherwise it calls MarkTourCompleted, which does nothing when
 * the flag is already 1 and otherwise opens a Connection, sets the flag and writes it. A
 * missing-column SQL error becomes a 500 with "migration-required", and any other failure becomes
 * a 500 with "error".
 */
using System;
using System.Data.SqlClient;
using System.Web;
using System.Web.SessionState;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;

namespace VelraVio
{
    // Records that the signed-in user has finished the in-app onboarding tour.
    public class TourStatus : IHttpHandler, IRequiresSessionState
    {
        public bool IsReusable => false;

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "application/json";

            // The cast uses as, so a missing session, a missing entry or a value of another type
            // all yield null and fall into the 401 branch.
            var session = context.Session?[spSession.SESSION_CONST] as spSession;
            if (session?.CurrentUser == null)
            {
                context.Response.StatusCode = 401;
                context.Response.Write("{\"ok\":false,\"reason\":\"no-session\"}");
                return;
            }

            try
            {
                MarkTourCompleted(session.CurrentUser);
                context.Response.Write("{\"ok\":true}");
            }
            catch (SqlException ex) when (ex.Number == 207)
            {
                // OnboardingTourCompleted column is missing — migration hasn't
                // been applied yet.
                context.Response.StatusCode = 500;
                context.Response.Write("{\"ok\":false,\"reason\":\"migration-required\"}");
            }
            catch (Exception)
            {
                // Don't surface internals to the browser.
                context.Response.StatusCode = 500;
                context.Response.Write("{\"ok\":false,\"reason\":\"error\"}");
            }
        }

        private static void MarkTourCompleted(TablePartnerUser currentUser)
        {
            // An already-set flag returns early, so repeated calls with the same user object open
            // no connection.
            if (currentUser.OnboardingTourCompleted == 1)
                return;

            using (var connection = new Connection())
            {
                try
                {
                    if (!connection.Connect(false))
                        throw new Exception("TourStatus:MarkTourCompleted()-> Unable to connect to the database");

                    connection.OpenConnection();
                    // The flag is set on the object before the update call, so if the update
                    // throws, the object still holds 1 and a later call with the same object
                    // returns at the check above.
                    currentUser.OnboardingTourCompleted = 1;
                    currentUser.UpdateOnboardingTourCompleted(connection);
                }
                finally
                {
                    // Runs whether Connect fails, the update throws or all succeeds; the using
                    // block then disposes the connection.
                    connection.CloseConnection();
                }
            }
        }
    }
}
