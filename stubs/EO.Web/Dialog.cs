// Stand-in for EO.Web.Dialog (Essential Objects' pop-up dialog), which can't be had here: a <div>
// holding the controls declared inside it (its ContentContainer), shown when InitialState is
// Visible (also named Open and Opened by the pages) for this response and hidden otherwise.
using System.Web.UI;
using System.Web.UI.WebControls;

namespace EO.Web
{
    public enum DialogState
    {
        Hidden,
        Visible,
        Open = Visible,
        Opened = Visible
    }

    [ParseChildren(false), PersistChildren(true)]
    public class Dialog : WebControl, INamingContainer
    {
        public Dialog() : base(HtmlTextWriterTag.Div)
        {
            ContentContainer = new Panel();
            Controls.Add(ContentContainer);
        }

        /// <summary>The controls declared inside the dialog, in markup order.</summary>
        public Control ContentContainer { get; }

        public DialogState InitialState { get; set; } = DialogState.Hidden;

        protected override void AddParsedSubObject(object obj)
        {
            ContentContainer.Controls.Add((Control)obj);
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "eo-dialog");
            if (InitialState != DialogState.Visible)
                writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
        }
    }
}
