using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace BeldeMex.Tests;

/// <summary>
/// Test data of the 009 site, written straight into the private MariaDB of tools/db.sh: users of tenant 1 (domain
/// "system", password Secret1!, a TOTP token of the RFC 6238 test key), the SSO apps they may open, and what the
/// stand-ins of tools/test.sh recorded (Twilio 8090, SMTP sink .run/smtp-sink.jsonl).
/// </summary>
public static class Idp
{
    public const string Domain = "system";
    public const string Password = "Secret1!";
    /// <summary>The 20-byte key of RFC 6238's SHA-1 test vectors ("12345678901234567890").</summary>
    public const string KeyHex = "3132333435363738393031323334353637383930";

    /// <summary>The API login of tenant 1 the tests answer push requests with (through the 008 site's JSON door).</summary>
    public const string ApiLogin = "ssotests";
    public const string ApiKey = "ssotests-key";

    static Idp()
    {
        // tenant 1 sends SMS and voice calls through the Twilio stand-in with an account of its own (kept where set),
        // offers every delivery method on the sign-in page, and has an API login for the tests
        Sql($@"UPDATE `Partner` SET `SMS Gateway User Name`=COALESCE(NULLIF(`SMS Gateway User Name`,''),'ACtests'), `SMS Gateway Password`=COALESCE(NULLIF(`SMS Gateway Password`,''),'tests-secret'),
              `SMS Gateway Provider Specific2`=COALESCE(NULLIF(`SMS Gateway Provider Specific2`,''),'+15550000000'),
              `Radius Client IP List`='SENDSMS,SENDEMAIL,SENDVOICE,PUSHSMSQUESTION,PUSHAPP,PUSHVOICE' WHERE `Id`=1;
            INSERT INTO `PartnerApi` (`Partner Id`,`Created Date`,`Created By Partner User Id`,`Description`,`Access Login`,`Access Key`,`Access Rights`)
              SELECT 1, NOW(6), 1, 'sso tests', '{ApiLogin}', '{ApiKey}', '2147483647' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM `PartnerApi` WHERE `Access Login`='{ApiLogin}');");
    }

    /// <summary>(Re)creates user LOGIN of tenant 1 with one enabled TOTP token (serial PSN-LOGIN) and a phone number of its own; its id.</summary>
    public static int AddUser(string login, string adminPrivilege = null)
    {
        var phone = "+1201556" + Random.Shared.Next(1000, 9999);
        Sql($@"DELETE FROM `Device` WHERE `Assigned Partner User Id` IN (SELECT `Id` FROM `PartnerUser` WHERE `Login Name`='{login}');
              DELETE FROM `PartnerSSORolesUsers` WHERE `Partner User Id` IN (SELECT `Id` FROM `PartnerUser` WHERE `Login Name`='{login}');
              DELETE FROM `PartnerUser` WHERE `Login Name`='{login}';
              INSERT INTO `PartnerUser` (`Partner Id`,`Login Name`,`Login Password`,`First Name`,`Last Name`,`Email`,`Cell Phone`,`Admin Privilege`,`Created Date`,`Password Expiration Date`)
                VALUES (1,'{login}','{Password}','Test','{login}','{login}@localhost','{phone}',{(adminPrivilege == null ? "NULL" : "'" + adminPrivilege + "'")},NOW(6),DATE_ADD(NOW(6), INTERVAL 30 DAY));
              INSERT INTO `Device` (`Partner Id`,`OTP Length`,`Secret Key`,`OTP Type`,`Printed Serial Number`,`Assigned Partner User Id`,`Starting Counter`,`Next Counter`,
                `OTP Window Size`,`Time Drift`,`Unique Identifier`,`Device Type`,`Status`,`Provision Date`,`Failed OTP Requests`)
                VALUES (1,6,'{KeyHex}',1,'PSN-{login}',LAST_INSERT_ID(),'0','0',30,2,'TOK-{login}',0,0,NOW(6),0);");
        return int.Parse(Sql($"SELECT `Id` FROM `PartnerUser` WHERE `Login Name`='{login}';"));
    }

    /// <summary>
    /// Gives the user an SSO app of tenant 1 named NAME, through a role of the user and an access policy whose access
    /// type today is the one given (1 any time, 0 none); the app's [SSO App Id].
    /// </summary>
    public static int AddApp(int userId, string name, int accessTypeToday = 1)
    {
        var day = DateTime.Now.DayOfWeek.ToString();
        return int.Parse(Sql($@"DELETE FROM `PartnerSSOApps` WHERE `PartnerId`=1 AND `SSO App Name`='{name}';
              DELETE FROM `PartnerSSORoles` WHERE `Partner Id`=1 AND `Name`='role-{name}';
              DELETE FROM `PartnerSSOAppsPolicies` WHERE `Partner Id`=1 AND `App Policy Name`='policy-{name}';
              INSERT INTO `PartnerSSOApps` (`PartnerId`,`SSO App Id`,`SSO App Name`,`SSO SP Issuer`,`SSO Assertion Consumer Service URL`,`Stock App Id`,`SSO Allowable Initiation`)
                VALUES (1,0,'{name}','https://sp.test/{name}','https://sp.test/{name}/acs',-1,2);
              SET @app = LAST_INSERT_ID();
              UPDATE `PartnerSSOApps` SET `SSO App Id`=@app WHERE `Id`=@app;
              INSERT INTO `PartnerSSORoles` (`Partner Id`,`Name`) VALUES (1,'role-{name}');
              SET @role = LAST_INSERT_ID();
              INSERT INTO `PartnerSSORolesUsers` (`Partner Id`,`Role Id`,`Partner User Id`) VALUES (1,@role,{userId});
              INSERT INTO `PartnerSSOAppsPolicies` (`Partner Id`,`App Policy Name`,`Partner User Identity Type`,`{day} Access Type`) VALUES (1,'policy-{name}',0,{accessTypeToday});
              SET @policy = LAST_INSERT_ID();
              INSERT INTO `PartnerSSOAppsPoliciesApps` (`Partner Id`,`SSO App Id`,`SSO Apps Policies Id`) VALUES (1,@app,@policy);
              INSERT INTO `PartnerUserSSO` (`Partner Id`,`App Policy Id`,`Partner Group Id`) VALUES (1,@policy,@role);
              SELECT @app;"));
    }

    /// <summary>The TOTP code of the test key now (30-second steps from 0).</summary>
    public static string Totp()
    {
        var message = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        Array.Reverse(message);
        return Truncate(HMACSHA1.HashData(Convert.FromHexString(KeyHex), message), 6);
    }

    /// <summary>Signs LOGIN in on the sign-in page up to the second factor, whose prompt starts as expected.</summary>
    public static SiteClient ToSecondFactor(string login, string page = "SSOLogin.aspx", string expected = "Enter the one-time code of your token.")
    {
        var site = new SiteClient();
        site.Get(page + "?d=" + Domain);
        site.PostBack(("tbxUser_Name", login), ("tbxPassword", Password), ("btnLogin", "Log in"));
        Assert.StartsWith(expected, site.Messages().FirstOrDefault() ?? string.Empty);
        return site;
    }

    /// <summary>Signs LOGIN in with password and TOTP; the session, on the app portal.</summary>
    public static SiteClient SignIn(string login)
    {
        var site = ToSecondFactor(login);
        site.PostBack(("tbxOTPPassword", Totp()), ("btnLogin", "Log in"));
        Assert.EndsWith("/default.aspx", site.Url);
        return site;
    }

    /// <summary>The 10-digit HOTP code of a key at a counter (the product's OCRA challenge codes).</summary>
    public static string Hotp10(string keyHex, long counter)
    {
        var message = BitConverter.GetBytes(counter);
        Array.Reverse(message);
        return Truncate(HMACSHA1.HashData(Convert.FromHexString(keyHex), message), 10);
    }

    /// <summary>The OCRA-1:HOTP-SHA1-6:QN10 answer to a question, as the product computes it (the question's text, zero-padded to 128 bytes).</summary>
    public static string OcraQn10(string keyHex, string question)
    {
        const string suite = "OCRA-1:HOTP-SHA1-6:QN10";
        var data = new byte[suite.Length + 1 + 128];
        System.Text.Encoding.ASCII.GetBytes(suite).CopyTo(data, 0);
        System.Text.Encoding.ASCII.GetBytes(question).CopyTo(data, suite.Length + 1);
        return Truncate(HMACSHA1.HashData(Convert.FromHexString(keyHex), data), 6);
    }

    private static string Truncate(byte[] hash, int digits)
    {
        var offset = hash[^1] & 0x0f;
        long binary = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (binary % (long)Math.Pow(10, digits)).ToString("D" + digits);
    }

    /// <summary>The mails the SMTP sink of tools/test.sh recorded to this address, newest last.</summary>
    public static JsonNode[] Mails(string to)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Security.sln")))
            dir = dir.Parent;
        return File.ReadAllLines(Path.Combine(dir.FullName, ".run", "smtp-sink.jsonl")).Select(l => JsonNode.Parse(l))
            .Where(m => m["to"].ToJsonString().Contains(to)).ToArray();
    }

    /// <summary>What the Twilio stand-in was sent for the user's phone.</summary>
    public static JsonNode[] Twilio(string login)
    {
        var phone = Sql($"SELECT `Cell Phone` FROM `PartnerUser` WHERE `Login Name`='{login}';");
        var sent = new HttpClient().GetStringAsync("http://127.0.0.1:8090/sent").Result;
        return JsonNode.Parse(sent).AsArray().Where(m => (string)m["To"] == phone).ToArray();
    }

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
}
