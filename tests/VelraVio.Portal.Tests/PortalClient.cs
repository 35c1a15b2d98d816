using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;

namespace VelraVio.Portal.Tests;

/// <summary>
/// A browser session on the portal: keeps its cookies, follows redirects, and posts a WebForms page back with the
/// form's own fields (__VIEWSTATE, __EVENTVALIDATION, text boxes, ticked boxes, selected options) as a browser would.
/// On the test copy (8083) it signs in as a portal user of a tenant through the test-only module's header
/// X-Test-Partner-User (the session a passed login leaves); on 8080 it is an anonymous visitor.
/// Controls are named by their ID: the helper finds the field whose name ends with "$ID" (pages inside Site2.Master).
/// </summary>
public class PortalClient
{
    public const string TestSite = "http://127.0.0.1:8083/";
    public const string Site = "http://127.0.0.1:8080/";

    private readonly HttpClient _http;

    /// <summary>A session of portal user PARTNERUSERID on the test copy (hostedInstall: the session's HostedInstall).</summary>
    public PortalClient(int partnerUserId, bool hostedInstall = false) : this(TestSite)
    {
        _http.DefaultRequestHeaders.Add("X-Test-Partner-User", partnerUserId.ToString());
        if (hostedInstall)
        {
            _http.DefaultRequestHeaders.Add("X-Test-Hosted-Install", "1");
        }
    }

    /// <summary>
    /// A session of portal user PARTNERUSERID that has opened the start page, home.aspx, as a login does: it keeps the
    /// tenant filter (Session FilterPartnerId) that the list pages read on their postbacks.
    /// </summary>
    public static PortalClient SignIn(int partnerUserId)
    {
        PortalClient portal = new PortalClient(partnerUserId);
        portal.Get("home.aspx");
        return portal;
    }

    /// <summary>An anonymous browser on a site (default: the site of 8080, which has no test module).</summary>
    public PortalClient(string site = Site)
    {
        _http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = true })
        {
            BaseAddress = new Uri(site),
            // as long as nginx waits for a page compiled on its first request (tools/site.sh)
            Timeout = TimeSpan.FromSeconds(300)
        };
    }

    /// <summary>Sends a header with every request from now on (e.g. the test module's X-Test-Forgot-Password: DOMAIN).</summary>
    public PortalClient WithHeader(string name, string value)
    {
        _http.DefaultRequestHeaders.Add(name, value);
        return this;
    }

    /// <summary>The address of the last answer (after redirects).</summary>
    public string Url { get; private set; }

    /// <summary>The body of the last answer.</summary>
    public string Html { get; private set; }

    public HttpStatusCode Status { get; private set; }

    /// <summary>The raw bytes of the last answer (downloads, images).</summary>
    public byte[] Body { get; private set; }

    public string ContentType { get; private set; }

    public string Get(string path)
    {
        return Read(_http.GetAsync(path).Result);
    }

    /// <summary>Posts the current page back with its form fields, the given ones set (by control ID or full name).</summary>
    public string PostBack(params (string Name, string Value)[] fields)
    {
        // The given fields replace the page's of the same names; a name given twice posts both values (ticked grid rows).
        List<KeyValuePair<string, string>> form = FormFields();
        List<KeyValuePair<string, string>> given = fields.Select(field => new KeyValuePair<string, string>(FieldName(field.Name), field.Value)).ToList();
        form.RemoveAll(field => given.Any(setField => setField.Key == field.Key));
        form.AddRange(given);
        return Read(_http.PostAsync(Url, new FormUrlEncodedContent(form)).Result);
    }

    /// <summary>Clicks a submit button (by ID), with other fields set first.</summary>
    public string Click(string buttonId, params (string Name, string Value)[] fields)
    {
        string name = FieldName(buttonId);
        Match button = Regex.Match(Html, "<input[^>]*name=\"" + Regex.Escape(name) + "\"[^>]*>");
        string value = button.Success ? WebUtility.HtmlDecode(Attribute(button.Value, "value") ?? string.Empty) : string.Empty;
        return PostBack(fields.Append((name, value)).ToArray());
    }

    /// <summary>Raises a control's postback event (a LinkButton, an auto-postback list), as __doPostBack(target, argument) does.</summary>
    public string Raise(string controlId, string argument = "", params (string Name, string Value)[] fields)
    {
        string target = FieldName(controlId);
        if (!Html.Contains("name=\"" + target + "\""))
        {
            // A control that is no input (a link button) is named by its unique id in its __doPostBack call.
            Match call = Regex.Match(Html, "__doPostBack\\(&#39;([^&]*\\$" + Regex.Escape(controlId) + ")&#39;|__doPostBack\\('([^']*\\$" + Regex.Escape(controlId) + ")'");
            if (call.Success)
            {
                target = call.Groups[1].Success && call.Groups[1].Value.Length > 0 ? call.Groups[1].Value : call.Groups[2].Value;
            }
        }
        return PostBack(fields.Concat(new[] { ("__EVENTTARGET", target), ("__EVENTARGUMENT", argument) }).ToArray());
    }

    /// <summary>
    /// Raises an EO grid event as the page's raisesGridEvent(command, argument) does: a postback to the page's
    /// ScriptEvent (default: the one named scriptEventCommand, else the only one) with "command:argument".
    /// </summary>
    public string RaiseGridEvent(string command, string argument, string scriptEventId = null, params (string Name, string Value)[] fields)
    {
        MatchCollection markers = Regex.Matches(Html, "data-eo-scriptevent=\"([^\"]*)\"");
        Assert.True(markers.Count > 0, "no ScriptEvent on " + Url);
        string target = markers.Cast<Match>().Select(marker => marker.Groups[1].Value)
            .FirstOrDefault(uniqueId => uniqueId.EndsWith("$" + (scriptEventId ?? "scriptEventCommand")) || uniqueId == (scriptEventId ?? "scriptEventCommand"))
            ?? markers[0].Groups[1].Value;
        return PostBack(fields.Concat(new[] { ("__EVENTTARGET", target), ("__EVENTARGUMENT", command + ":" + argument) }).ToArray());
    }

    /// <summary>The keys (data-key) of an EO grid's rows, in order.</summary>
    public string[] GridKeys(string gridId)
    {
        string table = GridHtml(gridId);
        return Regex.Matches(table, "<tr[^>]*data-key=\"([^\"]*)\"").Cast<Match>().Select(row => WebUtility.HtmlDecode(row.Groups[1].Value)).ToArray();
    }

    /// <summary>The text of each cell of an EO grid's rows (tags removed).</summary>
    public string[][] GridRows(string gridId)
    {
        string table = GridHtml(gridId);
        return Regex.Matches(table, "<tr[^>]*data-key=[^>]*>(.*?)</tr>", RegexOptions.Singleline).Cast<Match>()
            .Select(row => Regex.Matches(row.Groups[1].Value, "<td[^>]*>(.*?)</td>", RegexOptions.Singleline).Cast<Match>()
                .Select(cell => Text(cell.Groups[1].Value)).ToArray())
            .ToArray();
    }

    /// <summary>Ticks the check boxes of an EO grid's rows with these keys (and unticks the others) in the form to post.</summary>
    public (string Name, string Value)[] CheckGridRows(string gridId, params string[] keys)
    {
        string[] rowKeys = GridKeys(gridId);
        string checkName = Regex.Match(GridHtml(gridId), "name=\"([^\"]*\\$check)\"").Groups[1].Value;
        Html = Regex.Replace(Html, "(<input[^>]*name=\"" + Regex.Escape(checkName) + "\"[^>]*?)\\s*checked=\"checked\"", "$1");
        List<(string, string)> fields = new List<(string, string)>();
        for (int index = 0; index < rowKeys.Length; index++)
        {
            if (keys.Contains(rowKeys[index]))
            {
                fields.Add((checkName, index.ToString()));
            }
        }
        return fields.ToArray();
    }

    /// <summary>Posts the page back with the given rows of a grid ticked, clicking a button.</summary>
    public string ClickWithGridRows(string buttonId, string gridId, params string[] keys)
    {
        (string Name, string Value)[] checks = CheckGridRows(gridId, keys);
        List<KeyValuePair<string, string>> form = FormFields();
        string buttonName = FieldName(buttonId);
        Match button = Regex.Match(Html, "<input[^>]*name=\"" + Regex.Escape(buttonName) + "\"[^>]*>");
        form.Add(new KeyValuePair<string, string>(buttonName, button.Success ? WebUtility.HtmlDecode(Attribute(button.Value, "value") ?? string.Empty) : string.Empty));
        form.AddRange(checks.Select(check => new KeyValuePair<string, string>(check.Name, check.Value)));
        return Read(_http.PostAsync(Url, new FormUrlEncodedContent(form)).Result);
    }

    /// <summary>Clicks an image button (by ID): the browser posts the click's position as NAME.x and NAME.y.</summary>
    public string ClickImage(string imageButtonId, params (string Name, string Value)[] fields)
    {
        string name = FieldName(imageButtonId);
        return PostBack(fields.Concat(new[] { (name + ".x", "1"), (name + ".y", "1") }).ToArray());
    }

    /// <summary>Posts the page back as multipart/form-data with a file in a file input (by ID), clicking a button.</summary>
    public string ClickWithFile(string buttonId, string fileInputId, string fileName, byte[] content, params (string Name, string Value)[] fields)
    {
        List<KeyValuePair<string, string>> form = FormFields();
        foreach ((string name, string value) in fields)
        {
            string fieldName = FieldName(name);
            form.RemoveAll(field => field.Key == fieldName);
            form.Add(new KeyValuePair<string, string>(fieldName, value));
        }
        string buttonName = FieldName(buttonId);
        Match button = Regex.Match(Html, "<input[^>]*name=\"" + Regex.Escape(buttonName) + "\"[^>]*>");
        form.Add(new KeyValuePair<string, string>(buttonName, button.Success ? WebUtility.HtmlDecode(Attribute(button.Value, "value") ?? string.Empty) : string.Empty));
        MultipartFormDataContent multipart = new MultipartFormDataContent();
        foreach (KeyValuePair<string, string> field in form)
        {
            multipart.Add(new StringContent(field.Value), field.Key);
        }
        multipart.Add(new ByteArrayContent(content), FieldName(fileInputId), fileName);
        return Read(_http.PostAsync(Url, multipart).Result);
    }

    /// <summary>The value a text box, hidden field or drop-down (selected option) holds on the current page.</summary>
    public string Value(string controlId)
    {
        string name = FieldName(controlId);
        return FormFields().Where(field => field.Key == name).Select(field => field.Value).FirstOrDefault();
    }

    /// <summary>The text of an element with this ID (a label, a span; tags removed).</summary>
    public string TextOf(string controlId)
    {
        Match element = Regex.Match(Html, "<(\\w+)[^>]*\\sid=\"([^\"]*_)?" + Regex.Escape(controlId) + "\"[^>]*>(.*?)</\\1>", RegexOptions.Singleline);
        return element.Success ? Text(element.Groups[3].Value) : null;
    }

    /// <summary>The lines of the page's message boxes (spCommonPage.DisplayFormErrorMsg: labels lblErrorMsgBoxLabelN).</summary>
    public string[] Messages()
    {
        return Regex.Matches(Html, "id=\"[^\"]*lblErrorMsgBoxLabel\\d+\"[^>]*>(.*?)</span>", RegexOptions.Singleline).Cast<Match>()
            .Select(match => Text(match.Groups[1].Value)).ToArray();
    }

    /// <summary>The toasts the page raises (spCommonPage.AddToast*Message: toastError('...') etc.), as "error: text".</summary>
    public string[] Toasts()
    {
        return Regex.Matches(Html, "toast(Error|Warning|Info|Success)\\('(.*?)'\\);").Cast<Match>()
            .Select(match => match.Groups[1].Value.ToLowerInvariant() + ": " + WebUtility.HtmlDecode(match.Groups[2].Value)).ToArray();
    }

    /// <summary>The page's text without tags and scripts.</summary>
    public string PageText()
    {
        return Text(Regex.Replace(Html, "<script.*?</script>", " ", RegexOptions.Singleline));
    }

    /// <summary>The fields the form would post: inputs (no buttons, only ticked boxes), text areas and selected options.</summary>
    public List<KeyValuePair<string, string>> FormFields()
    {
        List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        foreach (Match input in Regex.Matches(Html, "<input[^>]*>"))
        {
            string name = Attribute(input.Value, "name");
            string type = (Attribute(input.Value, "type") ?? "text").ToLowerInvariant();
            if (name == null || type == "submit" || type == "image" || type == "button" || type == "file" || input.Value.Contains("disabled=\"disabled\"")
                || ((type == "checkbox" || type == "radio") && !input.Value.Contains("checked=")))
            {
                continue;
            }
            string value = WebUtility.HtmlDecode(Attribute(input.Value, "value") ?? ((type == "checkbox" || type == "radio") ? "on" : string.Empty));
            // A browser's single-line text box strips line breaks from its value.
            fields.Add(new KeyValuePair<string, string>(WebUtility.HtmlDecode(name), type == "text" ? Regex.Replace(value, "[\r\n]", string.Empty) : value));
        }
        foreach (Match area in Regex.Matches(Html, "<textarea([^>]*)>(.*?)</textarea>", RegexOptions.Singleline))
        {
            string name = Attribute(area.Groups[1].Value, "name");
            if (name != null && !area.Groups[1].Value.Contains("disabled=\"disabled\""))
            {
                fields.Add(new KeyValuePair<string, string>(WebUtility.HtmlDecode(name), WebUtility.HtmlDecode(area.Groups[2].Value.TrimStart('\r', '\n'))));
            }
        }
        foreach (Match select in Regex.Matches(Html, "<select([^>]*)>(.*?)</select>", RegexOptions.Singleline))
        {
            string name = Attribute(select.Groups[1].Value, "name");
            if (name == null || select.Groups[1].Value.Contains("disabled=\"disabled\""))
            {
                continue;
            }
            MatchCollection options = Regex.Matches(select.Groups[2].Value, "<option([^>]*)>");
            Match selected = options.Cast<Match>().FirstOrDefault(option => option.Groups[1].Value.Contains("selected")) ?? options.Cast<Match>().FirstOrDefault();
            if (selected != null)
            {
                fields.Add(new KeyValuePair<string, string>(WebUtility.HtmlDecode(name), WebUtility.HtmlDecode(Attribute(selected.Groups[1].Value, "value") ?? string.Empty)));
            }
        }
        return fields;
    }

    /// <summary>The form name of a control: the field (or __doPostBack target) whose name is ID or ends with "$ID".</summary>
    public string FieldName(string controlId)
    {
        if (controlId.Contains('$') || controlId.StartsWith("__"))
        {
            return controlId;
        }
        Match named = Regex.Match(Html ?? string.Empty, "name=\"((?:[^\"]*\\$)?" + Regex.Escape(controlId) + ")\"");
        return named.Success ? named.Groups[1].Value : controlId;
    }

    /// <summary>Text without tags, entities decoded, white space folded.</summary>
    public static string Text(string html)
    {
        return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " ")), "\\s+", " ").Trim();
    }

    /// <summary>Runs SQL on MfaDb of the private MariaDB (tools/db.sh); the output's lines, tab-separated.</summary>
    public static string Sql(string sql)
    {
        ProcessStartInfo start = new ProcessStartInfo("mysql", "-h127.0.0.1 -P3307 -umfa -pmfa -N -B MfaDb")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        using Process process = Process.Start(start);
        process.StandardInput.Write(sql);
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(error);
        }
        return output.Trim();
    }

    /// <summary>
    /// A new tenant (Partner with its PartnerSettings, as ClientDetail adds one: users in its own store) with domain DOMAIN; its id.
    /// Names made unique by the caller (e.g. with Guid) keep tests apart.
    /// </summary>
    public static int CreateTenant(string domain)
    {
        return int.Parse(Sql($@"INSERT INTO `Partner` (`Partner Name`,`Domain Name`,`Last Updated`) VALUES ('{domain}','{domain}',NOW(6));
            SET @partner = LAST_INSERT_ID();
            INSERT INTO `PartnerSettings` (`Partner Id`,`DirectoryAuthType`) VALUES (@partner,0);
            SELECT @partner;"));
    }

    /// <summary>
    /// A new portal user of a tenant with an admin role ([Admin Privilege] / [Super Admin Privilege] as the product
    /// writes them: "Y" tenant admin, "1" user manager, "2" helpdesk plus, "3" helpdesk, "N" none; super admin "S"/"Y"),
    /// password Secret1! (the tenant stores it as typed), e-mail LOGIN@localhost; its id.
    /// </summary>
    public static int CreateAdmin(int partnerId, string login, string adminPrivilege = "Y", string superAdminPrivilege = "N")
    {
        return int.Parse(Sql($@"INSERT INTO `PartnerUser` (`Partner Id`,`Login Name`,`Login Password`,`First Name`,`Last Name`,`Email`,`Admin Privilege`,`Super Admin Privilege`,`Created Date`,`Password Expiration Date`)
            VALUES ({partnerId},'{login}','Secret1!','Test','Admin','{login}@localhost','{adminPrivilege}','{superAdminPrivilege}',NOW(6),NOW(6) + INTERVAL 30 DAY);
            SELECT LAST_INSERT_ID();"));
    }

    /// <summary>A path under the repository's root (the folder of Security.sln), e.g. RepoPath(".run", "site008test").</summary>
    public static string RepoPath(params string[] parts)
    {
        DirectoryInfo directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "Security.sln")))
        {
            directory = directory.Parent;
        }
        return Path.Combine(new[] { directory.FullName }.Concat(parts).ToArray());
    }

    /// <summary>The mails the SMTP sink of tools/test.sh recorded (.run/smtp-sink.jsonl of the repo), one JSON line each, newest last.</summary>
    public static string[] Mails()
    {
        string file = RepoPath(".run", "smtp-sink.jsonl");
        return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
    }

    private string GridHtml(string gridId)
    {
        Match table = Regex.Match(Html, "<table[^>]*\\sid=\"([^\"]*_)?" + Regex.Escape(gridId) + "\"[^>]*>(.*?)</table>", RegexOptions.Singleline);
        // A page that failed shows why (Mono's error page: its status and exception message).
        Assert.True(table.Success, "no grid " + gridId + " on " + Url + " (" + (int)Status + " " + Text(Regex.Match(Html, "<h2 class=\"exceptionMessage\">(.*?)</h2>", RegexOptions.Singleline).Groups[1].Value) + ")");
        return table.Value;
    }

    private static string Attribute(string tag, string name)
    {
        Match match = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
        return match.Success ? match.Groups[1].Value : null;
    }

    private string Read(HttpResponseMessage response)
    {
        Url = response.RequestMessage.RequestUri.ToString();
        Status = response.StatusCode;
        ContentType = response.Content.Headers.ContentType?.ToString();
        Body = response.Content.ReadAsByteArrayAsync().Result;
        Html = System.Text.Encoding.UTF8.GetString(Body);
        return Html;
    }
}
