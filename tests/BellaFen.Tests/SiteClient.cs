using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;

namespace BellaFen.Tests
{
    /// <summary>
    /// A browser session on the 010 site: keeps its cookies, and posts a page back with the form's own
    /// hidden and input fields, as the browser would when a button is pressed.
    /// </summary>
    public class SiteClient
    {
        public const string Site = "http://127.0.0.1:8082/";
        private readonly HttpClient _http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = true }) { BaseAddress = new System.Uri(Site) };

        public string Url { get; private set; }
        public string Html { get; private set; }

        public string Get(string path) => Read(_http.GetAsync(path).Result);

        /// <summary>Sends a header with every request from now on, in place of an earlier value (e.g. Accept-Language).</summary>
        public SiteClient WithHeader(string name, string value)
        {
            _http.DefaultRequestHeaders.Remove(name);
            _http.DefaultRequestHeaders.TryAddWithoutValidation(name, value);
            return this;
        }

        /// <summary>Posts the current page back, with the given fields set (e.g. a button's name and text).</summary>
        public string PostBack(params (string Name, string Value)[] fields)
        {
            var form = FormFields();
            foreach (var (name, value) in fields)
                form[name] = value;
            return Read(_http.PostAsync(Url, new FormUrlEncodedContent(form)).Result);
        }

        /// <summary>Clicks an image button (the browser posts the click position).</summary>
        public string ClickImage(string name, params (string Name, string Value)[] fields) =>
            PostBack(fields.Concat(new[] { (name + ".x", "1"), (name + ".y", "1") }).ToArray());

        /// <summary>Raises a control's postback event, as __doPostBack(target, argument) does.</summary>
        public string Raise(string target, string argument) => PostBack(("__EVENTTARGET", target), ("__EVENTARGUMENT", argument));

        /// <summary>The input fields of the page's form (text boxes, hidden fields, checked boxes), buttons left out.</summary>
        public Dictionary<string, string> FormFields()
        {
            var fields = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(Html, "<input[^>]*>"))
            {
                var name = Attribute(input.Value, "name");
                var type = Attribute(input.Value, "type") ?? "text";
                if (name == null || type == "submit" || type == "image" || type == "button" || input.Value.Contains("disabled=")
                    || (type == "checkbox" && !input.Value.Contains("checked")))
                    continue;
                fields[name] = HttpUtility.HtmlDecode(Attribute(input.Value, "value") ?? string.Empty);
            }
            return fields;
        }

        /// <summary>Calls a [WebMethod] of a page as its client script does (JSON POST to page/Method).</summary>
        public string PageMethod(string page, string method) =>
            _http.PostAsync(page + "/" + method, new StringContent("{}", System.Text.Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;

        /// <summary>The texts of the message bars the page shows.</summary>
        public string[] Messages() =>
            Regex.Matches(Html, "id=\"lblErrorMsgBoxLabel\\d+\"[^>]*>([^<]*)<").Cast<Match>().Select(m => HttpUtility.HtmlDecode(m.Groups[1].Value)).ToArray();

        private static string Attribute(string tag, string name)
        {
            var m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        private string Read(HttpResponseMessage response)
        {
            Url = response.RequestMessage.RequestUri.ToString();
            Html = response.Content.ReadAsStringAsync().Result;
            return Html;
        }
    }
}
