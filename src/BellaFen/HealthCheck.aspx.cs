/*
 * Page_Load calls ProcessRequest, which has an empty body, so the page does no work of its own
 * when requested.
 */
using System;
using System.Web;
using System.Web.UI;

namespace BellaFen
{
    public partial class HealthCheck : System.Web.UI.Page
    {
        static HealthCheck()
        {
        }

        protected void Page_Load( object sender, EventArgs e )
        {
            ProcessRequest();
        }

        void ProcessRequest()
        {
        }
    }
}
