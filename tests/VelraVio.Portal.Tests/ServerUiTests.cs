using System.Text;
using System.Text.Json.Nodes;

namespace VelraVio.Portal.Tests;

/// <summary>serverui.aspx: the portal's JSON delete of grid rows (ServerJsonHelper).</summary>
public class ServerUiTests
{
    [Fact]
    public void A_tenant_admin_deletes_users_of_its_own_tenant_only()
    {
        string domain = "srvui-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int adminId = PortalClient.CreateAdmin(partnerId, "admin-" + domain);
        int userId = PortalClient.CreateAdmin(partnerId, "user-" + domain, "N");
        int otherPartnerId = PortalClient.CreateTenant("other-" + domain);
        int otherUserId = PortalClient.CreateAdmin(otherPartnerId, "other-" + domain, "N");

        // The grid script's request: delete_items of tbl_user with the ids.
        using HttpClient http = new HttpClient { BaseAddress = new Uri(PortalClient.TestSite), Timeout = TimeSpan.FromSeconds(300) };
        http.DefaultRequestHeaders.Add("X-Test-Partner-User", adminId.ToString());
        string body = "{\"type\":\"delete_items\",\"deleteType\":\"tbl_user\",\"deleteItemIds\":[" + userId + "," + otherUserId + "]}";
        JsonObject reply = JsonNode.Parse(http.PostAsync("serverui.aspx", new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result).AsObject();

        // The tenant's user is gone; the other tenant's stays, as a tenant admin works on its own tenant.
        Assert.Equal(0, (int)reply["errorCode"]);
        Assert.Equal("0", PortalClient.Sql($"SELECT COUNT(*) FROM `PartnerUser` WHERE `Id`={userId};"));
        Assert.Equal("1", PortalClient.Sql($"SELECT COUNT(*) FROM `PartnerUser` WHERE `Id`={otherUserId};"));

        // Without a session the request is refused.
        JsonObject refused = JsonNode.Parse(new HttpClient { BaseAddress = new Uri(PortalClient.TestSite), Timeout = TimeSpan.FromSeconds(300) }
            .PostAsync("serverui.aspx", new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result).AsObject();
        Assert.Equal(6667, (int)refused["errorCode"]);
    }
}
