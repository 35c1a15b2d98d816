using System.Web.UI.WebControls;
using SyleLioClassLib.Constants;

namespace SyleLioClassLib.Extensions
{
    /// <summary>The portal's drop-down lists: each Populate* fills a list with its items and selects one.</summary>
    public static class DropDownListExtensions
    {
        /// <summary>The areas a support request may be about.</summary>
        public static void PopulateContactSupportProblemArea(this DropDownList dropDownList)
        {
            dropDownList.Items.Clear();
            foreach (string area in new[] { "Login", "Users", "Tokens", "Single Sign-On", "Audit Trail", "Licence", "Installation", "Other" })
            {
                dropDownList.Items.Add(new ListItem(area, area));
            }
        }

        /// <summary>The e-mail body formats (EmailFormat: 0 text, 1 HTML), the given one selected.</summary>
        public static void PopulateEmailFormat(this DropDownList dropDownList, int selectedFormatId)
        {
            dropDownList.Items.Clear();
            dropDownList.Items.Add(new ListItem("Text", EmailFormat.Text.Id.ToString()));
            dropDownList.Items.Add(new ListItem("HTML", EmailFormat.Html.Id.ToString()));
            SelectValue(dropDownList, selectedFormatId.ToString());
        }

        /// <summary>Selects the item with the value, when the list has one.</summary>
        private static void SelectValue(DropDownList dropDownList, string value)
        {
            ListItem item = dropDownList.Items.FindByValue(value);
            if (item != null)
            {
                dropDownList.ClearSelection();
                item.Selected = true;
            }
        }
    }
}
