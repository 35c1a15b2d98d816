/*
 * End-to-end tests drive the portal's group pages through a PortalClient session signed in as a
 * tenant admin, then check the stored rows directly with PortalClient.Sql. Each test makes its own
 * tenant with a random domain suffix, so tests never share groups or users. Steps follow a
 * browser's order: each postback reuses the form fields of the page that the previous Get or Click
 * left in the client.
 */
namespace VelraVio.Portal.Tests;

/// <summary>groups.aspx (GroupList) and groupdetail.aspx: a tenant's user groups and their members.</summary>
public class GroupPagesTests
{
    [Fact]
    public void An_admin_adds_a_group_with_members_sees_it_listed_and_deletes_it()
    {
        string domain = "grp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int adminId = PortalClient.CreateAdmin(partnerId, "admin-" + domain, "Y");
        // Ann and Bob get privilege "N", so they are plain users of the tenant. Bob is left
        // unticked to show that only ticked rows become members.
        int annId = PortalClient.CreateAdmin(partnerId, "ann-" + domain, "N");
        int bobId = PortalClient.CreateAdmin(partnerId, "bob-" + domain, "N");
        PortalClient portal = PortalClient.SignIn(adminId);

        // A new group with Ann ticked among the tenant's users.
        portal.Get("groupdetail.aspx?Id=-1");
        // Id=-1 opens an empty group. GridApps rows are keyed by user id, so Ann's id must be
        // among them before she can be ticked.
        Assert.Contains(annId.ToString(), portal.GridKeys("GridApps"));
        (string Name, string Value)[] ticked = portal.CheckGridRows("GridApps", annId.ToString());
        portal.Click("btnAction", ticked.Concat(new[] { ("tbxGroupName", "Sales"), ("tbxDescriptionData", "the sales team") }).ToArray());

        // The group and Ann's membership are stored; Bob is no member.
        string groupId = PortalClient.Sql($"SELECT `Id` FROM `PartnerGroups` WHERE `Partner Id`={partnerId} AND `Group Name`='Sales';");
        // Sql trims its output, so a missing group yields an empty string rather than an error.
        Assert.NotEqual(string.Empty, groupId);
        // GROUP_CONCAT over every membership row equals Ann's id alone only if neither Bob nor a
        // duplicate row was stored.
        Assert.Equal(annId.ToString(), PortalClient.Sql($"SELECT GROUP_CONCAT(`Partner User Id`) FROM `PartnerGroupsUser` WHERE `Group Id`={groupId};"));
        Assert.Contains("success: " + "The group was added.", portal.Toasts());

        // The list shows it with one user.
        portal.Get("groups.aspx");
        // Single fails if no row, or more than one row, has a cell exactly equal to "Sales".
        string[] row = portal.GridRows("Grid1").Single(cells => cells.Contains("Sales"));
        // The fifth cell holds the member count: "1", for Ann.
        Assert.Equal("1", row[4]);

        // The row's delete asks first, then removes the group and its memberships.
        portal.RaiseGridEvent("Delete", groupId);
        Assert.Contains("Sales", portal.TextOf("lblMessage"));
        portal.Click("btnConfirm");
        Assert.Equal("0", PortalClient.Sql($"SELECT COUNT(*) FROM `PartnerGroups` WHERE `Id`={groupId};"));
        Assert.Equal("0", PortalClient.Sql($"SELECT COUNT(*) FROM `PartnerGroupsUser` WHERE `Group Id`={groupId};"));
    }

    [Fact]
    public void A_users_groups_page_sets_the_groups_the_user_belongs_to()
    {
        string domain = "ugrp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int adminId = PortalClient.CreateAdmin(partnerId, "admin-" + domain, "Y");
        int userId = PortalClient.CreateAdmin(partnerId, "user-" + domain, "N");
        string salesId = PortalClient.Sql($"INSERT INTO `PartnerGroups` (`Partner Id`,`Group Name`) VALUES ({partnerId},'Sales'); SELECT LAST_INSERT_ID();");
        string opsId = PortalClient.Sql($"INSERT INTO `PartnerGroups` (`Partner Id`,`Group Name`) VALUES ({partnerId},'Ops'); SELECT LAST_INSERT_ID();");
        PortalClient portal = PortalClient.SignIn(adminId);

        // The list's Edit remembers the user; its groups page lists the tenant's groups.
        portal.Get("partnerusers.aspx");
        portal.RaiseGridEvent("Edit", userId.ToString());
        portal.Get("partneruserdetailgroups.aspx");
        // Ops is expected before Sales although Sales was inserted first, so the grid's order is
        // not insertion order.
        Assert.Equal(new[] { opsId, salesId }, portal.GridKeys("GridApps"));

        // Ticking Ops makes it the user's only group.
        portal.ClickWithGridRows("btnAction", "GridApps", opsId);
        // Only Ops should remain for the user. The earlier ticks were cleared by CheckGridRows
        // before the post.
        Assert.Equal(opsId, PortalClient.Sql($"SELECT GROUP_CONCAT(`Group Id`) FROM `PartnerGroupsUser` WHERE `Partner User Id`={userId};"));
    }

    [Fact]
    public void A_new_groups_directory_group_and_end_point_are_saved_with_it()
    {
        string domain = "adgrp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int adminId = PortalClient.CreateAdmin(partnerId, "admin-" + domain, "Y");
        PortalClient portal = PortalClient.SignIn(adminId);

        portal.Get("groupdetail.aspx?Id=-1");
        portal.Click("btnAction", ("tbxGroupName", "Field"), ("tbxActiveDirectoryGroup", "cn=Field,ou=groups,dc=sylelio,dc=test"),
            ("tbxActiveDirectoryEndPoint", "127.0.0.1:3389/dc=sylelio,dc=test"));

        Assert.Contains("success: The group was added.", portal.Toasts());
        // mysql's batch output separates the two columns with a tab. The end point text box lands
        // in the AD Group Filter column.
        Assert.Equal("cn=Field,ou=groups,dc=sylelio,dc=test\t127.0.0.1:3389/dc=sylelio,dc=test",
            PortalClient.Sql($"SELECT `AD Group Name`,`AD Group Filter` FROM `PartnerGroups` WHERE `Partner Id`={partnerId} AND `Group Name`='Field';"));
    }
}
