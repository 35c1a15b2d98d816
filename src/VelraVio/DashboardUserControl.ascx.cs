/*
 * Base class for the dashboard chart controls: derived controls set PartnerId and TimeZone, which
 * GetDashboardItemDataSet passes to the factory rule that serves their item, and they use the
 * helpers here for localized text, date checks and error boxes.
 */
using SyleLioClassLib.Constants;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models.DashboardItem;
using SyleLioClassLib.Services.Dashboard;
using SyleLioClassLib.Utility;
using System;
using System.Data;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace VelraVio
{
    public class DashboardUserControl : UserControl
    {
        public virtual Int32 PartnerId { get; set; }
        public virtual ScriptManager ScriptManager { get; set; }
        public virtual DashboardChartType SelectedDashboardChartType { get; }
        public virtual String TimeZone { get; set; }

        protected void DisplayErrorMessage(PlaceHolder placeHolder, String errorMessage)
        {
            // Builds one error bar per call and appends it, so repeated calls stack messages in
            // the same placeholder.
            var UImessagebarDiv = new HtmlGenericControl("DIV") { EnableTheming = false };
            UImessagebarDiv.Attributes["class"] = "UImessagebar UImessagebar-" + "error" + " UImessagebar-error";

            var label = new Label() { Text = errorMessage, EnableTheming = false };

            UImessagebarDiv.Controls.Add(label);
            placeHolder.Controls.Add(UImessagebarDiv);
        }

        protected DataSet GetDashboardItemDataSet(DashboardItem dashboardItem, DateTime? startDate = null, DateTime? endDate = null)
        {
            var dashboardItemFactory = new DashboardItemFactory();

            // The first rule whose Applies returns true supplies the data; later rules are not
            // consulted, and when none applies the result is null.
            foreach (var rule in dashboardItemFactory.Rules)
            {
                if (rule.Applies(dashboardItem))
                {
                    return rule.GetDataSet(PartnerId, TimeZone, startDate, endDate);
                }
            }

            return null;
        }

        protected static String GetSystemMessage(string messageName)
        {
            return SyleLioMessageUtility.GetSystemMessage(messageName);
        }

        protected Boolean ValidateDates(DateTime startDate, DateTime endDate, PlaceHolder placeHolder)
        {
            var valid = true;

            // An unset end date (MinValue) skips the order check, e.g. a picked start with an
            // empty end passes.
            if (startDate > endDate && endDate != DateTime.MinValue)
            {
                DisplayErrorMessage(placeHolder, GetSystemMessage("DashboardItemAuthenticationsByDateRangeStartDatePastEndDateErrorMessage"));
                valid = false;
            }

            // Both checks run, so one call can add two messages; the comparisons use the picked
            // dates as given, not converted to server time.
            if (startDate > DateTime.Now)
            {
                DisplayErrorMessage(placeHolder, GetSystemMessage("DashboardItemAuthenticationsByDateRangeStartDateCannotBeInTheFutureErrorMessage"));
                valid = false;
            }

            return valid;
        }
    }
}
