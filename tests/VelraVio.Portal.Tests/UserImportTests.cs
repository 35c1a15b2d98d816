namespace VelraVio.Portal.Tests;

/// <summary>The user import: partneruserimport.aspx (a CSV file, or a directory search by LDAP: tools/ldap.sh) -> partneruserimport2.aspx (rows and columns) -> partneruserimport3.aspx (group, token, notifications) -> partneruserimport4.aspx (results and log).</summary>
public class UserImportTests
{
    [Fact]
    public void A_CSV_file_imports_its_good_rows_with_tokens_into_a_new_group_and_logs_the_bad_row()
    {
        var (partnerId, _, portal, domain) = TokenPagesTests.SignedInTenant("uimp");

        // Step 1: a CSV file (the third row's e-mail address is not valid).
        portal.Get("partneruserimport.aspx");
        portal.ClickWithFile("btnAction", "FileUpload1", "staff.csv",
            System.Text.Encoding.UTF8.GetBytes($"user,given,family,mail\nann-{domain},Ann,Lee,ann-{domain}@example.com\nbob-{domain},Bob,Ray,bob-{domain}@example.com\nbad-{domain},Bad,Row,not-an-address\n"),
            ("ddlUserImportType", "0"));
        Assert.EndsWith("partneruserimport2.aspx", portal.Url);
        Assert.Equal(new[] { "0", "1", "2" }, portal.GridKeys("Grid1"));

        // Step 2: every row, its columns mapped to login name, first and last name, e-mail.
        (string Name, string Value)[] ticked = portal.CheckGridRows("Grid1", "0", "1", "2");
        portal.Click("btnAction", ticked.Concat(new[] { ("ddl0", "0"), ("ddl1", "1"), ("ddl2", "2"), ("ddl3", "3") }).ToArray());
        Assert.EndsWith("partneruserimport3.aspx", portal.Url);

        // Step 3: an authenticator app token (codes) each, a new group, account mails, saved despite the bad row.
        portal.Raise("chkCreateGroup", "", ("chkCreateGroup", "on"));
        portal.Click("btnAction", ("cbOath", "on"), ("chkCreateGroup", "on"), ("tbxNewGroup", "Imported"), ("chkSendUserAccountInfo", "on"),
            ("chkCommitWithErrors", "on"));

        // Step 4: the counts and the log line of the bad row.
        Assert.EndsWith("partneruserimport4.aspx", portal.Url);
        Assert.Equal("3", portal.TextOf("lblTotalRecordsData"));
        Assert.Equal("2", portal.TextOf("lblUserRecordsAddedData"));
        Assert.Equal("1", portal.TextOf("lblUserRecordsWithErrorsData"));
        Assert.Contains("The e-mail address is not valid: not-an-address", portal.PageText());

        // The two users are in the group with an app token each (time codes with SHA-1, the page's default; codes only, the mobile usage ticked), and got their account mail.
        Assert.Equal($"ann-{domain}\t1\t1\nbob-{domain}\t1\t1", PortalClient.Sql(
            $@"SELECT u.`Login Name`, (SELECT COUNT(*) FROM `PartnerGroupsUser` gu JOIN `PartnerGroups` g ON g.`Id`=gu.`Group Id` WHERE gu.`Partner User Id`=u.`Id` AND g.`Group Name`='Imported'),
                 (SELECT COUNT(*) FROM `Device` d WHERE d.`Assigned Partner User Id`=u.`Id` AND d.`Device Type`=9 AND d.`OTP Type`=1 AND d.`MobileUsageFlags`=1)
               FROM `PartnerUser` u WHERE u.`Partner Id`={partnerId} AND u.`Admin Privilege`='N' ORDER BY u.`Login Name`;"));
        Assert.Single(AccountTests.MailsTo($"ann-{domain}@example.com"));
    }

    [Fact]
    public void A_directory_groups_members_are_imported_by_ldap()
    {
        var (partnerId, _, portal, _) = TokenPagesTests.SignedInTenant("uad");

        // Step 1: the directory of tools/ldap.sh; its groups fill the filter helper, Sales is picked.
        portal.Get("partneruserimport.aspx");
        portal.Raise("ddlUserImportType", "", ("ddlUserImportType", "4"));
        (string, string)[] directory =
        {
            ("tbxADEndPoint", "127.0.0.1:3389/dc=sylelio,dc=test"), ("tbxADDC", "DC=sylelio,DC=test"), ("tbxADOU", "OU=people"),
            ("tbxADUsername", "cn=admin,dc=sylelio,dc=test"), ("tbxADPassword", "admin")
        };
        portal.Click("btnShowGroups", directory);
        string salesFilter = "(&(objectCategory=person)(objectClass=user)(memberOf=cn=Sales,ou=groups,dc=sylelio,dc=test))";
        Assert.Contains(System.Net.WebUtility.HtmlEncode(salesFilter), portal.Html);
        portal.Raise("ddlFilterHelper", "", ("ddlFilterHelper", salesFilter));
        portal.Click("btnAction");
        Assert.EndsWith("/partneruserimport2.aspx", portal.Url);

        // Step 2: the group's two members, their fields fixed by the directory.
        Assert.Contains("Active Directory Import - Group: cn=Sales,ou=groups,dc=sylelio,dc=test", portal.PageText());
        Assert.Equal(2, portal.GridKeys("Grid1").Length);
        portal.ClickWithGridRows("btnAction", "Grid1", portal.GridKeys("Grid1"));

        // Step 3 and 4: imported without tokens into a group named after the directory group.
        portal.Raise("ddlDevice_TypeData", "", ("ddlDevice_TypeData", "-1"));
        portal.Click("btnAction");
        Assert.Equal("2", portal.TextOf("lblUserRecordsAddedData"));
        Assert.Equal("Ann\tArcher\tann@sylelio.test\t+12015550141",
            PortalClient.Sql($"SELECT `First Name`,`Last Name`,`Email`,`Cell Phone` FROM `PartnerUser` WHERE `Partner Id`={partnerId} AND `Login Name`='ann';"));
        Assert.Equal("0", PortalClient.Sql($"SELECT COUNT(*) FROM `PartnerUser` WHERE `Partner Id`={partnerId} AND `Login Name`='carl';"));
    }

    [Fact]
    public void A_directory_end_point_given_with_its_ldap_scheme_is_imported()
    {
        var (_, _, portal, _) = TokenPagesTests.SignedInTenant("uadx");

        // The end point with its LDAP:// scheme, as the group list takes it.
        portal.Get("partneruserimport.aspx");
        portal.Raise("ddlUserImportType", "", ("ddlUserImportType", "4"));
        portal.Click("btnShowGroups", ("tbxADEndPoint", "LDAP://127.0.0.1:3389/dc=sylelio,dc=test"), ("tbxADDC", "DC=sylelio,DC=test"), ("tbxADOU", "OU=people"),
            ("tbxADUsername", "cn=admin,dc=sylelio,dc=test"), ("tbxADPassword", "admin"));
        string salesFilter = "(&(objectCategory=person)(objectClass=user)(memberOf=cn=Sales,ou=groups,dc=sylelio,dc=test))";
        Assert.Contains(System.Net.WebUtility.HtmlEncode(salesFilter), portal.Html);

        // The user search takes it too, and finds the group's two members.
        portal.Raise("ddlFilterHelper", "", ("ddlFilterHelper", salesFilter));
        portal.Click("btnAction");
        Assert.EndsWith("/partneruserimport2.aspx", portal.Url);
        Assert.Equal(2, portal.GridKeys("Grid1").Length);
    }
}
