using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CymeDor.Fido.Tests;

/// <summary>
/// The API in a test host over the private MariaDB (tools/db.sh), a tenant of its own with an API
/// key and a user, and the push relay / FCM stand-in on 127.0.0.1:8091 (started here if not running).
/// </summary>
public class FidoFixture : WebApplicationFactory<Program>, IAsyncLifetime
{
    public const string ConnectionString = "Server=127.0.0.1;Port=3307;User ID=mfa;Password=mfa;Database=MfaDb";
    public const string Origin = "http://localhost:5080";
    public const string RpId = "localhost";
    /// <summary>
    /// The eight hex characters make the tenant, API login, key and user name unique for each run,
    /// so repeated runs against the same database do not collide.
    /// </summary>
    public readonly string Suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
    public int TenantId;
    public int UserId;
    public string ApiKey => $"fido{Suffix}:key{Suffix}";
    public string UserName => $"fidouser{Suffix}";
    /// <summary>
    /// Next's upper bound is exclusive, so this appends 1000000..9999998, giving for example
    /// +15551234567.
    /// </summary>
    public readonly string CellPhone = "+1555" + Random.Shared.Next(1000000, 9999999);
    private readonly System.Collections.Generic.List<Process> _standIns = new();

    /// <summary>The test server leaves the client address empty; a real connection has one.</summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Registered as an IStartupFilter, the middleware is placed ahead of the app's own
        // pipeline, because next(app) runs after Use.
        builder.ConfigureServices(services => services.AddSingleton<IStartupFilter, LoopbackClient>());
    }

    private class LoopbackClient : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, nextMiddleware) =>
            {
                // The address is set before the rest of the pipeline runs, so every later check
                // sees 127.0.0.1.
                context.Connection.RemoteIpAddress = System.Net.IPAddress.Loopback;
                return nextMiddleware(context);
            });
            next(app);
        };
    }

    public async Task InitializeAsync()
    {
        // Seeds and passwords come from SHA1(UUID()), so they are new for every row. Scalar turns
        // LAST_INSERT_ID into an int.
        TenantId = (int)await Scalar(@"INSERT INTO `Partner` (`Partner Name`, `Master Seed`, `Auth Server Login Name`,
                `Auth Server Login Password`, `Printed Serial Number Prefix`, `Domain Name`)
            VALUES (@d, SHA1(UUID()), @d, SHA1(UUID()), 'FT', @d); SELECT LAST_INSERT_ID();", ("@d", "fido" + Suffix));
        // An expiry one month ahead keeps the tenant valid during the run. Access Login and Access
        // Key must join as ApiKey, "fido{Suffix}:key{Suffix}".
        await Scalar(@"INSERT INTO `PartnerSettings` (`Partner Id`, `Max User Failed Logins`, `Max Users`, `Max Devices`,
                `Expiration Date`, `SMSOTPLifeTimeSeconds`, `EmailOTPLifeTimeSeconds`, `TempOTPLifeTimeSeconds`, `EncyptionType`)
            VALUES (@p, 10, 100, 100, DATE_ADD(NOW(6), INTERVAL 1 MONTH), 300, 300, 300, 0);
            INSERT INTO `PartnerApi` (`Partner Id`, `Created Date`, `Created By Partner User Id`, `Access Login`, `Access Key`)
            VALUES (@p, NOW(6), 0, @l, @k);", ("@p", TenantId), ("@l", "fido" + Suffix), ("@k", "key" + Suffix));
        // SignedInClient signs in with this same literal password, so the two must match.
        UserId = (int)await Scalar(@"INSERT INTO `PartnerUser` (`Partner Id`, `Login Name`, `Login Password`, `First Name`,
                `Last Name`, `Admin Privilege`, `Super Admin Privilege`, `Created Date`, `Cell Phone`)
            VALUES (@p, @u, 'Secret1!', 'Fido', 'User', 'N', 'N', NOW(6), @c); SELECT LAST_INSERT_ID();",
            ("@p", TenantId), ("@u", UserName), ("@c", CellPhone));
        // The tests read what was sent from these exact ports, at 8091/sent and 8090/sent.
        StartStandIn("PushRelay/push_relay.py", 8091);
        StartStandIn("TwilioApi/twilio_api.py", 8090);
    }

    public new async Task DisposeAsync()
    {
        // Only processes this fixture started are killed. A service that was already listening is
        // left running.
        foreach (Process standIn in _standIns)
        {
            standIn.Kill();
        }
        await base.DisposeAsync();
    }

    public static async Task<object> Scalar(string sql, params (string, object)[] parameters)
    {
        await using var connection = new MySqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = new MySqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }
        object result = await command.ExecuteScalarAsync();
        // MySqlConnector returns LAST_INSERT_ID as ulong, so it is converted here so that callers
        // can unbox it with (int). Any other result is returned as is.
        return result is ulong id ? (int)id : result;
    }

    /// <summary>Signs the test user in (api/auth/user/authenticate) and returns a client carrying its JWT and the API key.</summary>
    public async Task<HttpClient> SignedInClient()
    {
        HttpClient client = KeyClient();
        JObject login = await Post(client, "api/auth/user/authenticate", new { username = UserName, password = "Secret1!" });
        Assert.True(login["data"]?["token"] != null, login.ToString());
        client.DefaultRequestHeaders.Add("Authorization", "Bearer " + (string)login["data"]["token"]);
        return client;
    }

    public HttpClient KeyClient()
    {
        // Every call builds a new client, so headers added to one client never reach another.
        HttpClient client = CreateClient();
        client.DefaultRequestHeaders.Add("X-Api-Key", ApiKey);
        return client;
    }

    public static async Task<JObject> Post(HttpClient client, string path, object body)
    {
        HttpResponseMessage response = await client.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
        string text = await response.Content.ReadAsStringAsync();
        // A body that is not a JSON object, such as text, an array or an empty response, is
        // wrapped under "text". httpStatus is always added, and it overwrites any field of that
        // name.
        var json = text.StartsWith("{") ? JObject.Parse(text) : new JObject { ["text"] = text };
        json["httpStatus"] = (int)response.StatusCode;
        return json;
    }

    /// <summary>Starts a stand-in of stubs/ on its port unless something already listens there.</summary>
    private void StartStandIn(string script, int port)
    {
        if (Listening(port))
        {
            return;
        }
        // Five directories up from the test output directory, then into stubs.
        string path = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, "../../../../../stubs", script));
        _standIns.Add(Process.Start(new ProcessStartInfo("python3", $"\"{path}\" {port}") { UseShellExecute = false }));
        // This waits at most 50 × 100 ms = 5 s and then carries on, even if the port never opens.
        for (int i = 0; i < 50 && !Listening(port); i++)
        {
            System.Threading.Thread.Sleep(100);
        }
    }

    private static bool Listening(int port)
    {
        try
        {
            using var probe = new TcpClient("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            // Only a refused connection counts as not listening. Any other exception propagates.
            return false;
        }
    }
}

/// <summary>
/// This is an xUnit collection fixture: one FidoFixture is built for all classes marked
/// [Collection("fido")], and their tests do not run in parallel with each other.
/// </summary>
[CollectionDefinition("fido")]
public class FidoCollection : ICollectionFixture<FidoFixture>
{
}
