// Stand-in for EO.Web.ScriptEvent (Essential Objects' client-to-server event), which can't be had
// here: client script calls eo_TriggerServerEvent(id, commandName, commandArgument), which posts
// back to this control; it raises Command with that name and argument.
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
            var separator = (eventArgument ?? string.Empty).IndexOf(':');
            var name = separator < 0 ? eventArgument : eventArgument.Substring(0, separator);
            var argument = separator < 0 ? string.Empty : eventArgument.Substring(separator + 1);
            Command?.Invoke(this, new CommandEventArgs(name, argument));
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            Page.ClientScript.GetPostBackEventReference(this, string.Empty);
            Page.ClientScript.RegisterClientScriptBlock(typeof(ScriptEvent), "eo_TriggerServerEvent",
                "function eo_TriggerServerEvent(id, name, arg) { __doPostBack(id, name + ':' + arg); }", true);
        }
    }
}
