// Stand-in for EO.Web.ScriptEvent (Essential Objects' client-to-server event), which can't be had
// here: client script calls eo_TriggerServerEvent(id, commandName, commandArgument), which posts
// back to this control; it raises Command with that name and argument. The id may be the
// control's own id or its unique id (a page inside a master page): a hidden marker names the
// unique id for the script.
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace EO.Web
{
    public class ScriptEvent : Control, IPostBackEventHandler
    {
        public event CommandEventHandler Command;

        public void RaisePostBackEvent(string eventArgument)
        {
            // The argument is "name:argument".
            string text = eventArgument ?? string.Empty;
            int separator = text.IndexOf(':');
            string name = separator < 0 ? text : text.Substring(0, separator);
            string argument = separator < 0 ? string.Empty : text.Substring(separator + 1);
            if (Command != null)
            {
                Command(this, new CommandEventArgs(name, argument));
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            Page.ClientScript.GetPostBackEventReference(this, string.Empty);
            Page.ClientScript.RegisterClientScriptBlock(typeof(ScriptEvent), "eo_TriggerServerEvent",
                "function eo_TriggerServerEvent(id, name, arg) {\n" +
                "  var markers = document.querySelectorAll('[data-eo-scriptevent]');\n" +
                "  for (var i = 0; i < markers.length; i++) {\n" +
                "    var uniqueId = markers[i].getAttribute('data-eo-scriptevent');\n" +
                "    if (markers[i].id == id || uniqueId.slice(-id.length - 1) == '$' + id) { id = uniqueId; break; }\n" +
                "  }\n" +
                "  __doPostBack(id, name + ':' + arg);\n" +
                "}", true);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // The marker the script finds the control by.
            writer.Write("<span id=\"" + ClientID + "\" data-eo-scriptevent=\"" + UniqueID + "\" style=\"display:none\"></span>");
        }
    }
}
