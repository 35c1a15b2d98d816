using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using MySqlConnector;
using Xunit;

namespace VelraVio.Soap.Tests
{
    /// <summary>Plain SOAP 1.1 calls to the 008 site's SOAP doors, and the MfaDb rows the tests set up.</summary>
    public static class Soap
    {
        public static readonly string SiteUrl = Environment.GetEnvironmentVariable("SITE008_URL") ?? "http://127.0.0.1:8080/";
        public const string Db = "Server=127.0.0.1;Port=3307;User ID=mfa;Password=mfa;Database=MfaDb";
        static readonly XNamespace Env = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Tempuri = "http://tempuri.org/";
        static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri(SiteUrl), Timeout = TimeSpan.FromSeconds(120) };

        /// <summary>The system tenant's SMS/voice gateway account (the Twilio stand-in takes any), where none is set.</summary>
        static Soap() =>
            Scalar("UPDATE Partner SET `SMS Gateway User Name` = COALESCE(NULLIF(`SMS Gateway User Name`, ''), 'ACtests'), `SMS Gateway Password` = COALESCE(NULLIF(`SMS Gateway Password`, ''), 'tests-secret'), "
                + "`SMS Gateway Provider Specific2` = COALESCE(NULLIF(`SMS Gateway Provider Specific2`, ''), '+15550000000') WHERE Id = 1");

        /// <summary>The system tenant's own AuthServer login (seeded; its password is made at load time).</summary>
        public static readonly Lazy<(string Login, string Password)> Partner = new Lazy<(string, string)>(() =>
        {
            using var conn = new MySqlConnection(Db);
            conn.Open();
            using var cmd = new MySqlCommand("SELECT `Auth Server Login Name`, `Auth Server Login Password` FROM Partner WHERE Id = 1", conn);
            using var r = cmd.ExecuteReader();
            r.Read();
            return (r.GetString(0), r.GetString(1));
        });

        /// <summary>Calls a WCF operation (action http://tempuri.org/CONTRACT/OP) and returns its OPResult element.</summary>
        public static XElement Wcf(string path, string contract, string op, params (string Name, object Value)[] args)
            => Call(path, $"http://tempuri.org/{contract}/{op}", op, args);

        /// <summary>Calls an ASMX web method (action http://tempuri.org/OP) and returns its OPResult element.</summary>
        public static XElement Asmx(string path, string op, params (string Name, object Value)[] args)
            => Call(path, $"http://tempuri.org/{op}", op, args);

        static XElement Call(string path, string action, string op, (string Name, object Value)[] args)
        {
            var body = new XElement(Tempuri + op, args.Where(a => a.Value != null).Select(a => new XElement(Tempuri + a.Name,
                a.Value is bool b ? (object)(b ? "true" : "false") : a.Value)));
            var envelope = new XDocument(new XElement(Env + "Envelope", new XElement(Env + "Body", body)));
            using var req = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml") };
            req.Headers.Add("SOAPAction", "\"" + action + "\"");
            using var resp = Http.Send(req);
            string text = resp.Content.ReadAsStringAsync().Result;
            Assert.True(resp.IsSuccessStatusCode, $"{path} {op}: HTTP {(int)resp.StatusCode} {text}");
            return XDocument.Parse(text).Descendants().Single(e => e.Name.LocalName == op + "Result");
        }

        public static string Get(string path)
        {
            using var resp = Http.GetAsync(path).Result;
            string text = resp.Content.ReadAsStringAsync().Result;
            Assert.True(resp.IsSuccessStatusCode, $"{path}: HTTP {(int)resp.StatusCode} {text}");
            return text;
        }

        public static string Field(this XElement result, string name)
            => result.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;

        public static int Code(this XElement result) => int.Parse(result.Field("ErrorCode"));

        /// <summary>Asserts ErrorCode 0 and shows the message when it isn't.</summary>
        public static XElement Ok(this XElement result)
        {
            Assert.True(result.Code() == 0, $"ErrorCode {result.Code()}: {result.Field("ErrorMsg")}");
            return result;
        }

        public static object Scalar(string sql, params (string, object)[] p)
        {
            using var conn = new MySqlConnection(Db);
            conn.Open();
            using var cmd = new MySqlCommand(sql, conn);
            foreach (var (n, v) in p) cmd.Parameters.AddWithValue(n, v);
            return cmd.ExecuteScalar();
        }

        /// <summary>RFC 4226 code of a token key (hex) at a counter.</summary>
        public static string Hotp(string keyHex, long counter, int digits = 6)
        {
            var msg = BitConverter.GetBytes(counter);
            if (BitConverter.IsLittleEndian) Array.Reverse(msg);
            var h = new System.Security.Cryptography.HMACSHA1(Convert.FromHexString(keyHex)).ComputeHash(msg);
            int o = h[^1] & 0xf;
            int bin = ((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3];
            return (bin % (int)Math.Pow(10, digits)).ToString().PadLeft(digits, '0');
        }

        /// <summary>Lets a user created by a test sign in: a password that does not have to be changed first.</summary>
        public static void PasswordNotExpired(string login) =>
            Scalar("UPDATE PartnerUser SET `Password Expiration Date` = DATE_ADD(UTC_TIMESTAMP(), INTERVAL 1 DAY) WHERE `Partner Id` = 1 AND `Login Name` = @l", ("@l", login));

        /// <summary>What the phone's "yes" to a pending push request leaves: the request answered.</summary>
        public static void ApprovePush(string login) =>
            Scalar("UPDATE PartnerUser SET `Push Token` = NULL WHERE `Partner Id` = 1 AND `Login Name` = @l", ("@l", login));

        public static (string, object)[] Creds(string nameStyle = "auth")
            => nameStyle == "Auth"
                ? new (string, object)[] { ("AuthServerPartnerLoginName", Partner.Value.Login), ("AuthServerPartnerLoginPassword", Partner.Value.Password) }
                : new (string, object)[] { ("authServerPartnerLoginName", Partner.Value.Login), ("authServerPartnerLoginPassword", Partner.Value.Password) };

        public static (string, object)[] With(this (string, object)[] first, params (string, object)[] more) => first.Concat(more).ToArray();

        /// <summary>A login name no other test run uses.</summary>
        public static string NewLogin(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
    }
}
