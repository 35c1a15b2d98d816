// Stand-in for EO.Web.DatePicker (Essential Objects' date picker), which can't be had here: a
// browser date input (value yyyy-MM-dd) whose posted date becomes SelectedDate; a changed date
// raises SelectionChanged, and AutoPostBack posts the page back when the user picks one. Dates
// outside MinValidDate..MaxValidDate are refused as the picker would not offer them. PickerFormat
// is kept for the page: the browser shows the date in the user's own format.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace EO.Web
{
    public class DatePicker : WebControl, IPostBackDataHandler
    {
        private const string DateFormat = "yyyy-MM-dd";

        public DatePicker() : base(HtmlTextWriterTag.Input)
        {
        }

        public event EventHandler SelectionChanged;

        /// <summary>The picked date (DateTime.MinValue: none).</summary>
        public DateTime SelectedDate
        {
            get
            {
                return (DateTime)(ViewState["SelectedDate"] ?? DateTime.MinValue);
            }
            set
            {
                ViewState["SelectedDate"] = value;
            }
        }

        public DateTime MinValidDate
        {
            get
            {
                return (DateTime)(ViewState["MinValidDate"] ?? DateTime.MinValue);
            }
            set
            {
                ViewState["MinValidDate"] = value;
            }
        }

        public DateTime MaxValidDate
        {
            get
            {
                return (DateTime)(ViewState["MaxValidDate"] ?? DateTime.MaxValue);
            }
            set
            {
                ViewState["MaxValidDate"] = value;
            }
        }

        public string PickerFormat
        {
            get
            {
                return (string)ViewState["PickerFormat"];
            }
            set
            {
                ViewState["PickerFormat"] = value;
            }
        }

        public bool AutoPostBack
        {
            get
            {
                return (bool)(ViewState["AutoPostBack"] ?? false);
            }
            set
            {
                ViewState["AutoPostBack"] = value;
            }
        }

        /// <summary>Takes the posted date when it is a valid one; true when it changed.</summary>
        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            DateTime posted;
            string text = postCollection[postDataKey];
            if (string.IsNullOrEmpty(text) || !DateTime.TryParseExact(text, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out posted))
            {
                return false;
            }
            // A date outside the valid range is not taken.
            if (posted < MinValidDate.Date || posted > MaxValidDate)
            {
                return false;
            }
            if (posted == SelectedDate.Date)
            {
                return false;
            }
            SelectedDate = posted;
            return true;
        }

        public void RaisePostDataChangedEvent()
        {
            if (SelectionChanged != null)
            {
                SelectionChanged(this, EventArgs.Empty);
            }
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            // The date input posts under the control's unique id.
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "date");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            if (SelectedDate != DateTime.MinValue)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Value, SelectedDate.ToString(DateFormat, CultureInfo.InvariantCulture));
            }
            if (MinValidDate != DateTime.MinValue)
            {
                writer.AddAttribute("min", MinValidDate.ToString(DateFormat, CultureInfo.InvariantCulture));
            }
            if (MaxValidDate != DateTime.MaxValue)
            {
                writer.AddAttribute("max", MaxValidDate.ToString(DateFormat, CultureInfo.InvariantCulture));
            }
            if (AutoPostBack && Page != null)
            {
                writer.AddAttribute("onchange", Page.ClientScript.GetPostBackEventReference(this, string.Empty));
            }
            base.AddAttributesToRender(writer);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
        }
    }
}
