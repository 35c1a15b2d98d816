/*
 * Builds the HTML for per-row action links in grids. Each method walks an array of GridActionType
 * values and, for each one it has a case for, formats an anchor whose href calls the client script
 * function raisesGridEvent with an action name and an event argument. BuildGridIconAction writes
 * image links separated by a space, and BuildGridTextAction writes text links separated by a
 * non-breaking " | ". The static arrays are ready-made action sets, and their element order is the
 * order of the links. Labels come from SyleLioMessageUtility message keys, in their HTML and
 * JavaScript encoded form.
 */
using SyleLioClassLib.Utility;
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;

namespace VelraVio.utilities.eo
{
    public class GridActionUtil
    {
        /// <summary>
        /// Use <see cref="Boolean.ToString()"/> when the value is <see cref="Boolean"/>
        /// </summary>
        public static string BuildGridIconAction(GridActionType[] actionTypes, string eventArgValue = "{0}")
        {
            // Walks actionTypes in order, so an empty array gives an empty string and a null array
            // throws when foreach starts. With the default eventArgValue the result still holds a
            // literal {0} inside raisesGridEvent(...), so a later String.Format can fill in each
            // row's value.
            StringBuilder actionBuilder = new StringBuilder();

            foreach (GridActionType actionType in actionTypes)
            {
                // The separator goes in before every link but the first, and the check is the
                // builder's length, not the loop index. A type with no case here, such as
                // ASSIGN_TOKEN, writes no link, but if a link came before it, the separator it
                // triggered stays, so [EDIT, ASSIGN_TOKEN] ends with a trailing space.
                if (actionBuilder.Length > 0)
                {
                    actionBuilder.Append(" ");
                }

                // Each case fills the four slots of GRID_ACTION_ICON_FMT: the action name, which
                // the script receives as a quoted string; eventArgValue; the tooltip text; and an
                // icon path relative to the page. The action name strings such as 'Edit',
                // 'CheckOtp' and 'Import' are what client code receives, so changing one changes
                // the event the page sees.
                switch (actionType)
                {
                    case GridActionType.EDIT:
                        // eventArgValue lands in the script call without quotes, so JavaScript
                        // reads it as an expression, and a value meant as text must carry its own
                        // quotes.
                        actionBuilder.AppendFormat(GRID_ACTION_ICON_FMT, "Edit", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionEdit"), "images/icons-mini/edit.png");
                        break;
                    case GridActionType.DELETE:
                        actionBuilder.AppendFormat(GRID_ACTION_ICON_FMT, "Delete", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionDelete"), "images/icons-mini/trash_black_white.png");
                        break;
                    case GridActionType.COPY:
                        actionBuilder.AppendFormat(GRID_ACTION_ICON_FMT, "Copy", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionCopy"), "images/icons-mini/copy_black_white.png");
                        break;
                    case GridActionType.VIEW:
                        actionBuilder.AppendFormat(GRID_ACTION_ICON_FMT, "View", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionView"), "images/icons-mini/view_black_white.png");
                        break;

                    case GridActionType.INFO:
                        actionBuilder.AppendFormat(GRID_ACTION_ICON_FMT, "Info", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionInfo"), "images/icons-mini/outline_info_black_24dp.png");
                        break;
                    case GridActionType.CHECK_OTP:
                        actionBuilder.AppendFormat(GRID_ACTION_ICON_FMT, "CheckOtp", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionCheckOTP"), "images/icons-mini/check.png");
                        break;
                    case GridActionType.USERS:
                        actionBuilder.AppendFormat(GRID_ACTION_ICON_FMT, "Users", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionUsers"), "images/icons-mini/users.png");
                        break;
                    // IMPORT_TOKENS is sent as 'Import' and uses the
                    // GEN_LabelGridActionImportDevices key, so neither matches the enum name.
                    case GridActionType.IMPORT_TOKENS:
                        actionBuilder.AppendFormat(GRID_ACTION_ICON_FMT, "Import", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionImportDevices"), "images/icons-mini/importtoken.png");
                        break;
                    case GridActionType.EMAIL:
                        actionBuilder.AppendFormat(GRID_ACTION_ICON_FMT, "Email", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionEmailActivation"), "images/icons-mini/send_email_black_24dp.png");

                        break;
                    case GridActionType.SYNC_TOKEN:
                        actionBuilder.AppendFormat(GRID_ACTION_ICON_FMT, "SyncToken", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionSyncToken"), "images/icons-mini/sync_token.png");
                        break;
                    case GridActionType.RESET_TOKEN:
                        actionBuilder.AppendFormat(GRID_ACTION_ICON_FMT, "ResetToken", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionResetToken"), "images/icons-mini/reset_token.png");
                        break;
                    case GridActionType.CREATE_OTP:
                        actionBuilder.AppendFormat(GRID_ACTION_ICON_FMT, "CreateOTP", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionCreateOTP"), "images/icons-mini/create_otp.png");
                        break;
                }
            }

            return actionBuilder.ToString();
        } // BuildGridIconAction

        /// <summary>
        /// These sets are shared array instances returned by getter-only properties. The getter
        /// blocks replacing an array but not changing its elements, so an element changed by one
        /// caller changes it for every grid using that set. Link order follows element order, here
        /// EMAIL, CHECK_OTP, CREATE_OTP, SYNC_TOKEN, RESET_TOKEN, which is not the order in the
        /// property name.
        /// </summary>
        public static GridActionType[] EMAIL_CHECKOTP_SYNCTOKEN_CREATETOKEN_RESETTOKEN_GRID_ACTION { get; } = new GridActionType[] { GridActionType.EMAIL, GridActionType.CHECK_OTP, GridActionType.CREATE_OTP, GridActionType.SYNC_TOKEN, GridActionType.RESET_TOKEN };

        public static GridActionType[] EDIT_GRID_ACTION { get; } = new GridActionType[] { GridActionType.EDIT };
        public static GridActionType[] DELETE_GRID_ACTION { get; } = new GridActionType[] { GridActionType.DELETE };

        public static GridActionType[] VIEW_GRID_ACTION { get; } = new GridActionType[] { GridActionType.VIEW };
        public static GridActionType[] EDIT_DELETE_GRID_ACTIONS { get; } = new GridActionType[] { GridActionType.EDIT, GridActionType.DELETE };
        public static GridActionType[] EDIT_DELETE_COPY_GRID_ACTIONS { get; } = new GridActionType[] { GridActionType.EDIT, GridActionType.DELETE, GridActionType.COPY };

        public static GridActionType[] EDIT_DELETE_CHECKOTP_GRID_ACTIONS { get; } = new GridActionType[] { GridActionType.EDIT, GridActionType.DELETE, GridActionType.CHECK_OTP };
        /// <summary>
        /// USERS and IMPORT_TOKENS have no case in BuildGridTextAction, so with that method this
        /// set yields only the Edit and Delete links followed by two leftover separators.
        /// </summary>
        public static GridActionType[] EDIT_DELETE_USERS_IMPORT_GRID_ACTIONS { get; } = new GridActionType[] { GridActionType.EDIT, GridActionType.DELETE, GridActionType.USERS, GridActionType.IMPORT_TOKENS };

        /// <summary>
        /// default function parameter: '{0}'
        /// </summary>
        private static string GRID_ACTION_ICON_FMT = "<a href=\"javascript:raisesGridEvent('{0}', {1});\"><img title=\"{2}\" src=\"{3}\" height=\"20\" width=\"20\" /></a>";

        /// <summary>
        /// Use <see cref="Boolean.ToString()"/> when the value is <see cref="Boolean"/>
        /// </summary>
        public static string BuildGridTextAction(GridActionType[] actionTypes, string eventArgValue = "{0}")
        {
            // Same walk as BuildGridIconAction, but it writes text links with '&nbsp;|&nbsp;'
            // between them. For example, EDIT_DELETE_GRID_ACTIONS with eventArgValue "42" gives <a
            // href="javascript:raisesGridEvent('Edit', 42);">label</a>&nbsp;|&nbsp;<a
            // href="javascript:raisesGridEvent('Delete', 42);">label</a>, where each label is the
            // encoded message for its key.
            StringBuilder actionBuilder = new StringBuilder();

            foreach (GridActionType actionType in actionTypes)
            {
                if (actionBuilder.Length > 0)
                {
                    actionBuilder.Append("&nbsp;|&nbsp;");
                }

                // This switch covers a different set from the icon one: it adds ASSIGN_TOKEN but
                // has no case for VIEW, COPY, USERS or IMPORT_TOKENS, which produce no link here.
                switch (actionType)
                {
                    case GridActionType.EDIT:
                        actionBuilder.AppendFormat(GRID_ACTION_TEXT_FMT, "Edit", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionEdit"));
                        break;
                    case GridActionType.DELETE:
                        actionBuilder.AppendFormat(GRID_ACTION_TEXT_FMT, "Delete", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionDelete"));
                        break;
                    case GridActionType.INFO:
                        actionBuilder.AppendFormat(GRID_ACTION_TEXT_FMT, "Info", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionInfo"));
                        break;
                    case GridActionType.EMAIL:
                        actionBuilder.AppendFormat(GRID_ACTION_TEXT_FMT, "Email", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionEmailActivation"));

                        break;
                    case GridActionType.CHECK_OTP:
                        actionBuilder.AppendFormat(GRID_ACTION_TEXT_FMT, "CheckOtp", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionCheckOTP"));
                        break;
                    case GridActionType.SYNC_TOKEN:
                        actionBuilder.AppendFormat(GRID_ACTION_TEXT_FMT, "SyncToken", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionSyncToken"));
                        break;
                    case GridActionType.CREATE_OTP:
                        actionBuilder.AppendFormat(GRID_ACTION_TEXT_FMT, "CreateOTP", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionCreateOTP"));
                        break;
                    case GridActionType.RESET_TOKEN:
                        actionBuilder.AppendFormat(GRID_ACTION_TEXT_FMT, "ResetToken", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionResetToken"));
                        break;
                    case GridActionType.ASSIGN_TOKEN:
                        actionBuilder.AppendFormat(GRID_ACTION_TEXT_FMT, "Assign", eventArgValue, SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage("GEN_LabelGridActionAssignToken"));
                        break;
                }
            }

            return actionBuilder.ToString();
        } // BuildGridTextAction

        /// <summary>
        /// default function parameter: '{0}'
        /// </summary>
        private static string GRID_ACTION_TEXT_FMT = "<a href=\"javascript:raisesGridEvent('{0}', {1});\">{2}</a>";
    }
}
