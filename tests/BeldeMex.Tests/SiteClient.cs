using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

namespace BeldeMex.Tests;

/// <summary>
/// A browser session on the 009 site: keeps its cookies (the ASP.NET session), follows redirects, and posts a
/// page back with the form's own hidden and input fields, as the browser does when a button is pressed.
/// </summary>
public class SiteClient
{
    public const string Site = "http://127.0.0.1:8081/";
    private readonly HttpClient _http = new(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = true })
    {
        BaseAddress = new Uri(Site), Timeout = TimeSpan.FromSeconds(90)
    };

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
    public string ClickImage(string name) => PostBack((name + ".x", "1"), (name + ".y", "1"));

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

    /// <summary>Calls a [WebMethod] of a page as the page's script does (JSON POST to page/Method); the method's result ("d"), else the whole answer.</summary>
    public string PageMethod(string page, string method, string json = "{}")
    {
        var answer = _http.PostAsync(page + "/" + method, new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
        return (string)JsonNode.Parse(answer)["d"] ?? answer;
    }

    /// <summary>A POST of a body of this content type to a path of the site; the status and the body.</summary>
    public (HttpStatusCode Status, string Body) Post(string path, string body, string contentType)
    {
        using var response = _http.PostAsync(path, new StringContent(body, Encoding.UTF8, contentType)).Result;
        return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
    }

    /// <summary>The texts of the message bars the page shows.</summary>
    public string[] Messages() =>
        Regex.Matches(Html, "id=\"lblErrorMsgBoxLabel\\d+\"[^>]*>([^<]*)<").Select(m => HttpUtility.HtmlDecode(m.Groups[1].Value)).ToArray();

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
