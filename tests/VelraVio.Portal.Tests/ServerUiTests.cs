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

    [Fact]
    public void A_tenant_admin_deletes_no_tenant_and_no_user_rows_of_another_tenant()
    {
        string domain = "srvui-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int adminId = PortalClient.CreateAdmin(partnerId, "admin-" + domain);
        int otherPartnerId = PortalClient.CreateTenant("other-" + domain);
        int otherUserId = PortalClient.CreateAdmin(otherPartnerId, "other-" + domain, "N");
        PortalClient.Sql($@"INSERT INTO `PartnerUserEmail` (`PartnerUserId`,`EmailAddress`,`IsPrimary`) VALUES ({otherUserId},'other-{domain}@localhost',1);
            INSERT INTO `PartnerUserOTP` (`Partner User Id`,`OTP`) VALUES ({otherUserId},'123456');");

        // A tenant delete that names its own tenant first and then another is refused, and both tenants stay.
        JsonObject tenants = Delete(adminId, "tb_company", partnerId, otherPartnerId);
        Assert.Equal(6666, (int)tenants["errorCode"]);
        Assert.Equal("2", PortalClient.Sql($"SELECT COUNT(*) FROM `Partner` WHERE `Id` IN ({partnerId},{otherPartnerId});"));

        // A user delete naming another tenant's user leaves that user's e-mail and one-time code rows.
        Delete(adminId, "tbl_user", otherUserId);
        Assert.Equal("1", PortalClient.Sql($"SELECT COUNT(*) FROM `PartnerUserEmail` WHERE `PartnerUserId`={otherUserId};"));
        Assert.Equal("1", PortalClient.Sql($"SELECT COUNT(*) FROM `PartnerUserOTP` WHERE `Partner User Id`={otherUserId};"));
    }

    [Fact]
    public void Several_sso_apps_of_a_tenant_are_deleted_in_one_request()
    {
        string domain = "srvui-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int adminId = PortalClient.CreateAdmin(partnerId, "admin-" + domain);
        string[] apps = PortalClient.Sql($@"INSERT INTO `PartnerSSOApps` (`PartnerId`,`SSO App Id`,`SSO App Name`,`Stock App Id`) VALUES ({partnerId},0,'Mail',-1);
            UPDATE `PartnerSSOApps` SET `SSO App Id`=`Id` WHERE `Id`=LAST_INSERT_ID();
            INSERT INTO `PartnerSSOApps` (`PartnerId`,`SSO App Id`,`SSO App Name`,`Stock App Id`) VALUES ({partnerId},0,'Wiki',-1);
            UPDATE `PartnerSSOApps` SET `SSO App Id`=`Id` WHERE `Id`=LAST_INSERT_ID();
            SELECT `Id` FROM `PartnerSSOApps` WHERE `PartnerId`={partnerId} ORDER BY `SSO App Name`;").Split('\n');

        // Both apps go, as the reply's count says.
        JsonObject reply = Delete(adminId, "tbl_sso_apps", int.Parse(apps[0]), int.Parse(apps[1]));
        Assert.Equal(0, (int)reply["errorCode"]);
        Assert.Equal("0", PortalClient.Sql($"SELECT COUNT(*) FROM `PartnerSSOApps` WHERE `PartnerId`={partnerId};"));
    }

    [Fact]
    public void A_trace_request_naming_users_deletes_none()
    {
        string domain = "srvui-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int adminId = PortalClient.CreateAdmin(partnerId, "admin-" + domain);
        int userId = PortalClient.CreateAdmin(partnerId, "user-" + domain, "N");

        // A trace of a user delete is answered, and the user stays.
        JsonObject reply = Send(adminId, "trace", "tbl_user", userId);
        Assert.Equal(0, (int)reply["errorCode"]);
        Assert.Equal("1", PortalClient.Sql($"SELECT COUNT(*) FROM `PartnerUser` WHERE `Id`={userId};"));
    }

    /// <summary>The grid script's delete_items request of portal user ADMINID: rows of DELETETYPE with the ids; the reply.</summary>
    private static JsonObject Delete(int adminId, string deleteType, params int[] ids)
    {
        return Send(adminId, "delete_items", deleteType, ids);
    }

    /// <summary>A request of TYPE (delete_items, trace) of portal user ADMINID naming rows of DELETETYPE with the ids; the reply.</summary>
    private static JsonObject Send(int adminId, string type, string deleteType, params int[] ids)
    {
        using HttpClient http = new HttpClient { BaseAddress = new Uri(PortalClient.TestSite), Timeout = TimeSpan.FromSeconds(300) };
        http.DefaultRequestHeaders.Add("X-Test-Partner-User", adminId.ToString());
        string body = "{\"type\":\"" + type + "\",\"deleteType\":\"" + deleteType + "\",\"deleteItemIds\":[" + string.Join(",", ids) + "]}";
        return JsonNode.Parse(http.PostAsync("serverui.aspx", new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result).AsObject();
    }
}
