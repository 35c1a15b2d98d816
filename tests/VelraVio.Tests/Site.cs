using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace VelraVio.Tests;

/// <summary>
/// The 008 site on 127.0.0.1:8080, the API logins and SMS/voice gateway account the tests give tenant 1 ([PartnerApi]
/// rows and [Partner] columns, kept where set, written into the private MariaDB of tools/db.sh; the JSON doors lower-case login and key), and users
/// enrolled through the site's own EnrollUser door.
/// </summary>
public static class Site
{
    public const string Url = "http://127.0.0.1:8080/";
    public const string Login = "sitetests";
    public const string Key = "sitetests-key";
    /// <summary>A key that may only find users (ApiPermissionsEnum.GetUserStatus = 1 &lt;&lt; 1).</summary>
    public const string LimitedLogin = "sitetests-find";
    public const string LimitedKey = "sitetests-find-key";
    public const string Password = "Secret1!";
    /// <summary>An 80-bit OATH key ("1234567890"), the length the EnrollUser door takes.</summary>
    public const string KeyHex = "31323334353637383930";

    private static readonly HttpClient Http = new() { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromSeconds(300) };

    static Site()
    {
        Sql($@"INSERT INTO `PartnerApi` (`Partner Id`,`Created Date`,`Created By Partner User Id`,`Description`,`Access Login`,`Access Key`,`Access Rights`)
              SELECT 1, NOW(6), 1, 'site tests', '{Login}', '{Key}', '2147483647' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM `PartnerApi` WHERE `Access Login`='{Login}');
            INSERT INTO `PartnerApi` (`Partner Id`,`Created Date`,`Created By Partner User Id`,`Description`,`Access Login`,`Access Key`,`Access Rights`)
              SELECT 1, NOW(6), 1, 'site tests', '{LimitedLogin}', '{LimitedKey}', '2' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM `PartnerApi` WHERE `Access Login`='{LimitedLogin}');
            UPDATE `Partner` SET `SMS Gateway User Name`=COALESCE(NULLIF(`SMS Gateway User Name`,''),'ACtests'), `SMS Gateway Password`=COALESCE(NULLIF(`SMS Gateway Password`,''),'tests-secret'), `SMS Gateway Provider Specific2`=COALESCE(NULLIF(`SMS Gateway Provider Specific2`,''),'+15550000000') WHERE `Id`=1;");
    }

    /// <summary>GET of an HTML door with the partner login in PLN/PLP; the lines of its textarea.</summary>
    public static string[] Html(string page, string query, string login = Login, string key = Key)
    {
        var body = Http.GetStringAsync($"AuthServer/{page}.aspx?PLN={Uri.EscapeDataString(login)}&PLP={Uri.EscapeDataString(key)}&{query}").Result;
        var start = body.IndexOf("<textarea", StringComparison.Ordinal);
        Assert.True(start >= 0, body);
        start = body.IndexOf('>', start) + 1;
        var text = System.Net.WebUtility.HtmlDecode(body.Substring(start, body.IndexOf("</textarea>", StringComparison.Ordinal) - start));
        return text.Trim('\n').Split('\n');
    }

    /// <summary>POST of a JSON request to a JSON door, with the partner login in the body.</summary>
    public static JsonObject Json(string door, string type, object fields = null, string login = Login, string key = Key)
    {
        var request = fields == null ? new JsonObject() : JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(fields)).AsObject();
        request["type"] = type;
        if (login != null) request["spAccountLoginName"] = login;
        if (key != null) request["spAccountLoginKey"] = key;
        return Post(door, request.ToJsonString());
    }

    public static JsonObject Post(string door, string body, AuthenticationHeaderValue auth = null)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, door) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        message.Headers.Authorization = auth;
        using var response = Http.Send(message);
        var text = response.Content.ReadAsStringAsync().Result;
        return JsonNode.Parse(text).AsObject();
    }

    public static HttpResponseMessage Get(string path) => Http.GetAsync(path).Result;

    public static string Send(HttpRequestMessage request)
    {
        using var response = Http.Send(request);
        return response.Content.ReadAsStringAsync().Result;
    }

    /// <summary>What a stand-in recorded (GET /sent).</summary>
    public static string Stub(string url) => Send(new HttpRequestMessage(HttpMethod.Get, url));

    public const string Oath = "AuthServer/REST/OATH/OATHServer.aspx";
    public const string U2F = "AuthServer/REST/U2F/U2FServer.aspx";
    public const string Push = "AuthServer/REST/PUSH/PushServer.aspx";
    public const string Mobile = "AuthServer/REST/MobileApiServer.aspx";

    public static int Code(JsonObject response) => (int)response["errorCode"];

    /// <summary>Enrols user LOGIN (password Secret1!) with an HOTP token of KeyHex through the EnrollUser door; its token id.</summary>
    public static string Enroll(string login, string token = "DT=1&PWT=0&PWL=6&PWW=10")
    {
        Sql($"DELETE FROM `Device` WHERE `Printed Serial Number`='PSN-{login}' OR `Assigned Partner User Id` IN (SELECT `Id` FROM `PartnerUser` WHERE `Login Name`='{login}'); DELETE FROM `PartnerUser` WHERE `Login Name`='{login}';");
        var lines = Html("EnrollUser", $"UFN=Test&ULN=User&ULO={login}&ULP={Uri.EscapeDataString(Password)}&UEM={login}@localhost&UCP=%2B12015550123&{token}&SKYH={KeyHex}&psn=PSN-{login}");
        Assert.True(lines[0] == "0000", string.Join(" | ", lines));
        // The tenant expires passwords; a user without an expiry date must change it first.
        Sql($"UPDATE `PartnerUser` SET `Password Expiration Date`=NOW(6) + INTERVAL 30 DAY WHERE `Login Name`='{login}';");
        return lines[2];
    }

    /// <summary>The messages the SMTP sink of tools/test.sh recorded (.run/smtp-sink.jsonl of the repo), newest last.</summary>
    public static string[] Mails()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Security.sln")))
            dir = dir.Parent;
        return File.ReadAllLines(Path.Combine(dir.FullName, ".run", "smtp-sink.jsonl"));
    }

    /// <summary>Gives the user a cell phone number of its own (the stand-ins are shared by all test projects); the number.</summary>
    public static string Phone(string login)
    {
        var phone = "+1201555" + Random.Shared.Next(1000, 9999);
        Sql($"UPDATE `PartnerUser` SET `Cell Phone`='{phone}' WHERE `Login Name`='{login}';");
        return phone;
    }

    /// <summary>What the Twilio stand-in was sent for the number.</summary>
    public static JsonNode[] Twilio(string phone) =>
        JsonNode.Parse(Stub("http://127.0.0.1:8090/sent")).AsArray().Where(m => (string)m["To"] == phone).ToArray();

    public static string Sql(string sql)
    {
        var psi = new ProcessStartInfo("mysql", "-h127.0.0.1 -P3307 -umfa -pmfa -N -B MfaDb")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        };
        using var p = Process.Start(psi);
        p.StandardInput.Write(sql);
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEnd();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new InvalidOperationException(error);
        return output.Trim();
    }

    /// <summary>RFC 4226 code of the key at a counter.</summary>
    public static string Hotp(long counter)
    {
        var message = BitConverter.GetBytes(counter);
        Array.Reverse(message);
        var hash = HMACSHA1.HashData(Convert.FromHexString(KeyHex), message);
        var offset = hash[^1] & 0x0f;
        var binary = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (binary % 1000000).ToString("D6");
    }
}
