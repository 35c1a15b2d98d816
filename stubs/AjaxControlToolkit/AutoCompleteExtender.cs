// Stand-in for AjaxControlToolkit.AutoCompleteExtender, which no package served here holds: it
// offers completions under a text box. Plain script posts what was typed (prefixText), the count
// wanted and the ContextKey back to the page; the extender answers that request itself by calling
// the page's static completion method (ServiceMethod: prefixText, count, contextKey -> names) and
// writing its answer as a JSON array, which the script puts into a <datalist> of the text box.
using System;
using System.Collections;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Web.UI;

namespace AjaxControlToolkit
{
    public class AutoCompleteExtender : Control
    {
        /// <summary>The form field that names the extender a completion request is for.</summary>
        public const string RequestField = "__AutoCompleteExtender";

        /// <summary>ID of the text box the completions are for.</summary>
        public string TargetControlID { get; set; }

        /// <summary>Name of the page's static completion method.</summary>
        public string ServiceMethod { get; set; }

        /// <summary>How many completions are asked for.</summary>
        public int CompletionSetCount { get; set; } = 10;

        /// <summary>Handed to the completion method as contextKey (kept across postbacks).</summary>
        public string ContextKey
        {
            get
            {
                return (string)ViewState["ContextKey"] ?? string.Empty;
            }
            set
            {
                ViewState["ContextKey"] = value;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // a completion request for this extender is answered here, before the page runs its events
            if (Page.Request.HttpMethod == "POST" && Page.Request.Form[RequestField] == UniqueID)
            {
                AnswerCompletionRequest();
            }
        }

        /// <summary>Calls the page's completion method with the posted values and writes its answer as JSON.</summary>
        private void AnswerCompletionRequest()
        {
            // the static method of the page's class (or a class it derives from)
            MethodInfo method = Page.GetType().GetMethod(ServiceMethod,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            if (method == null)
            {
                throw new InvalidOperationException("The page has no static completion method " + ServiceMethod);
            }
            // prefixText, count and (when the method takes it) contextKey
            int count;
            if (!int.TryParse(Page.Request.Form["count"], out count))
            {
                count = CompletionSetCount;
            }
            object[] arguments = method.GetParameters().Length > 2
                ? new object[] { Page.Request.Form["prefixText"] ?? string.Empty, count, Page.Request.Form["contextKey"] ?? string.Empty }
                : new object[] { Page.Request.Form["prefixText"] ?? string.Empty, count };
            IEnumerable completions = (IEnumerable)method.Invoke(null, arguments);
            // the answer, and nothing else, goes out
            Page.Response.Clear();
            Page.Response.ContentType = "application/json";
            Page.Response.Write(new JavaScriptSerializer().Serialize(completions ?? new string[0]));
            Page.Response.End();
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // the text box the completions go under
            Control target = NamingContainer.FindControl(TargetControlID);
            if (target == null)
            {
                return;
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string listId = ClientID + "_list";
            writer.Write("<datalist id=\"" + listId + "\"></datalist>");
            // on each key the typed text is posted; the answer fills the list
            writer.Write("<script type=\"text/javascript\">(function () {" +
                "var box = document.getElementById(" + serializer.Serialize(target.ClientID) + "); if (!box) { return; }" +
                "box.setAttribute('list', " + serializer.Serialize(listId) + "); box.setAttribute('autocomplete', 'off');" +
                "box.addEventListener('input', function () {" +
                " if (box.value.length < 1) { return; }" +
                " var request = new XMLHttpRequest(); request.open('POST', window.location.href, true);" +
                " request.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');" +
                " request.onload = function () { if (request.status != 200) { return; }" +
                "  var list = document.getElementById(" + serializer.Serialize(listId) + "); list.innerHTML = '';" +
                "  JSON.parse(request.responseText).forEach(function (name) { var option = document.createElement('option'); option.value = name; list.appendChild(option); }); };" +
                " request.send('" + RequestField + "=' + encodeURIComponent(" + serializer.Serialize(UniqueID) + ") + '&prefixText=' + encodeURIComponent(box.value)" +
                " + '&count=" + CompletionSetCount + "&contextKey=' + encodeURIComponent(" + serializer.Serialize(ContextKey) + "));" +
                "}); })();</script>");
        }
    }
}
