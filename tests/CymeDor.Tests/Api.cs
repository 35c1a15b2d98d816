/*
 * Creates a separate tenant for each instance by writing rows straight into the database, then
 * calls the running API over HTTP as that tenant. The constructor inserts the tenant and its
 * settings, an API key pair and an admin user, in that order, because each insert needs the tenant
 * id. It then logs the admin in, so later admin calls carry the admin's bearer token. Every
 * request goes through Post, which checks the status before parsing. Scalar and Exec open a new
 * connection for each batch, and Hotp and Totp compute the codes that tests submit.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CymeDor.Tests;

/// <summary>
/// A tenant of its own (API key, tenant admin, Twilio account, settings) in the private MfaDb, and
/// calls to the running API as that tenant.
/// </summary>
public class Api
{
    public const string BaseUrl = "http://127.0.0.1:5080/";
    public const string Db = "Server=127.0.0.1;Port=3307;User ID=mfa;Password=mfa;Database=MfaDb";
    public static readonly HttpClient Http = new() { BaseAddress = new Uri(BaseUrl) };

    /// <summary>
    /// Ten hex characters of a new GUID. Every login, domain and serial number this tenant creates
    /// embeds it, so names from different instances differ.
    /// </summary>
    public readonly string Id = Guid.NewGuid().ToString("N")[..10];
    public readonly int TenantId;
    /// <summary>
    /// Login and key joined by a colon, matching the PartnerApi row the constructor inserts. Post
    /// sends it as the X-Api-Key header.
    /// </summary>
    public string ApiKey => $"key-{Id}:secret-{Id}";
    public string Admin => $"admin-{Id}";
    public string AdminToken { get; }

    public Api()
    {
        // One batch: the tenant insert, then a settings insert that takes LAST_INSERT_ID() as its
        // tenant. By the final SELECT, LAST_INSERT_ID() names the settings row, so the select maps
        // that row back to its tenant id, and ExecuteScalar returns that value.
        TenantId = Convert.ToInt32(Scalar($@"INSERT INTO `Partner` (`Partner Name`, `Domain Name`, `Master Seed`, `SMS Gateway Provider`,
              `SMS Gateway User Name`, `SMS Gateway Password`, `SMS Gateway Provider Specific2`, `Printed Serial Number Prefix`)
            VALUES (@id, @id, 'seed', 2, @sid, 'twilio-secret', '+15550000000', 'CT');
            INSERT INTO `PartnerSettings` (`Partner Id`, `Max User Failed Logins`, `Expiration Date`, `EncyptionType`,
              `SMSOTPLifeTimeSeconds`, `EmailOTPLifeTimeSeconds`) VALUES (LAST_INSERT_ID(), 10, NOW() + INTERVAL 1 MONTH, 0, 300, 300);
            SELECT `Partner Id` FROM `PartnerSettings` WHERE `Id` = LAST_INSERT_ID();", ("id", "cymedor-" + Id), ("sid", "AC" + Id)));
        Exec("INSERT INTO `PartnerApi` (`Partner Id`, `Access Login`, `Access Key`, `Created By Partner User Id`) VALUES (@t, @l, @k, 0)",
            ("t", TenantId), ("l", "key-" + Id), ("k", "secret-" + Id));
        AddUser(Admin, "Admin-Pw1", "Y");
        // Must come after AddUser. The token read from data.token is reused by every Admin_ call
        // for the life of this instance.
        AdminToken = (string)Login(Admin, "Admin-Pw1")["data"]["token"];
    }

    /// <summary>A user of the tenant; returns its id.</summary>
    public int AddUser(string login, string storedPassword, string adminPrivilege = "N") =>
        Convert.ToInt32(Scalar(@"INSERT INTO `PartnerUser` (`Partner Id`, `Login Name`, `Login Password`, `First Name`, `Last Name`, `Email`,
              `Cell Phone`, `Admin Privilege`, `Created Date`) VALUES (@t, @l, @p, 'Test', 'User', @e, @c, @a, NOW(6));
            SELECT LAST_INSERT_ID();", ("t", TenantId), ("l", login), ("p", storedPassword), ("e", login + "@mfa.localhost"),
            ("c", "+1" + Random.Shared.NextInt64(2000000000, 9999999999)), ("a", adminPrivilege)));

    /// <summary>
    /// Sends the API key but no bearer token. Callers that expect a refusal pass the expected
    /// status, and Post asserts it.
    /// </summary>
    public JObject Login(string user, string password, HttpStatusCode expected = HttpStatusCode.OK) =>
        Post("api/auth/user/authenticate", new { username = user, password }, null, expected);

    /// <summary>
    /// Posts body as JSON, adds the API key unless apiKey is false, and adds a bearer header when
    /// token is not null. If the status differs from expected, the test fails with the path, the
    /// numeric status and the body text. An empty body yields an empty JObject rather than a parse
    /// error.
    /// </summary>
    public JObject Post(string path, object body, string token, HttpStatusCode expected = HttpStatusCode.OK, bool apiKey = true)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json")
        };
        if (apiKey) request.Headers.Add("X-Api-Key", ApiKey);
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var response = Http.Send(request);
        var text = response.Content.ReadAsStringAsync().Result;
        Assert.True(expected == response.StatusCode, $"{path}: {(int)response.StatusCode} {text}");
        return text.Length == 0 ? new JObject() : JObject.Parse(text);
    }

    public JObject Admin_(string path, object body, HttpStatusCode expected = HttpStatusCode.OK) => Post(path, body, AdminToken, expected);

    /// <summary>Creates an OATH token (OtpType 0 HOTP, 1 TOTP) for the admin; returns its secret key.</summary>
    public string CreateToken(string psn, int otpType, short window, short drift = 0, string user = null) =>
        (string)Admin_("api/admin/token/create", new
        {
            psn, username = user, type = 8, status = 0, version = "1",
            oath = new { type = otpType, digits = 6, timeStep = window, timeDrift = drift }
        }, HttpStatusCode.Created)["data"]["secretKey"];

    public static string Hotp(string secretHex, long counter) =>
        DalsaRo.Crypto.OathAuthenticationApi.Hotp(new DalsaRo.Crypto.KeyManagement(DalsaRo.Crypto.KeyManagement.KeyManagementProvider.None, null),
            Convert.FromHexString(secretHex), counter, false, 6);

    /// <summary>
    /// The counter is Unix seconds divided by 30, so at 1,000,000,060 s it is 33,333,335. A
    /// stepOffset of -1 gives the previous step's code. The 30 is fixed here whatever timeStep the
    /// token was created with.
    /// </summary>
    public static string Totp(string secretHex, int stepOffset = 0) => Hotp(secretHex, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30 + stepOffset);

    /// <summary>
    /// Returns the first column of the first row, which is why the insert batches end with a
    /// SELECT.
    /// </summary>
    public static object Scalar(string sql, params (string, object)[] args)
    {
        using var connection = new MySqlConnection(Db);
        connection.Open();
        using var command = new MySqlCommand(sql, connection);
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value);
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Like Scalar, but discards any result.
    /// </summary>
    public static void Exec(string sql, params (string, object)[] args)
    {
        using var connection = new MySqlConnection(Db);
        connection.Open();
        using var command = new MySqlCommand(sql, connection);
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    /// <summary>The repository root (where Security.sln is), for the SMTP sink's record.</summary>
    public static string Root()
    {
        // Walks up parent directories from the test binary's folder until it finds Security.sln.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Security.sln"))) dir = dir.Parent;
        return dir.FullName;
    }
}
