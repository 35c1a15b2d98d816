using System.Net;
using System.Text.RegularExpressions;

namespace VelraVio.Portal.Tests;

/// <summary>
/// The tenant pages of the portal: the tenant list, a tenant's API keys, its settings, its notification templates, the
/// welcome mail files and the integration files, each through the 8083 copy, checking what the page did.
/// </summary>
public class TenantTests
{
    /// <summary>A new tenant and its admin (tenant admin "Y"); the admin's portal session.</summary>
    private static (int PartnerId, int UserId, string Domain, PortalClient Portal) TenantAdmin(string prefix)
    {
        string domain = prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int userId = PortalClient.CreateAdmin(partnerId, "admin-" + domain);
        return (partnerId, userId, domain, new PortalClient(userId));
    }

    /// <summary>A super admin of the system tenant; its portal session.</summary>
    public static PortalClient SuperAdmin(bool hostedInstall = false)
    {
        int userId = PortalClient.CreateAdmin(1, "super-" + Guid.NewGuid().ToString("N").Substring(0, 8), "S", "Y");
        return new PortalClient(userId, hostedInstall);
    }

    /// <summary>An API key of the tenant with these access rights (ApiPermissionsEnum numbers); its login and key.</summary>
    private static (string Login, string Key) AddKey(int partnerId, string rights)
    {
        string login = "key-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        PortalClient.Sql($"INSERT INTO `PartnerApi` (`Partner Id`,`Created Date`,`Created By Partner User Id`,`Description`,`Access Login`,`Access Key`,`Access Rights`) VALUES ({partnerId},NOW(6),0,'{login}','{login}','secret-{login}','{rights}');");
        return (login, "secret-" + login);
    }

    [Fact]
    public void Clients_finds_a_tenant_by_name_and_deletes_it()
    {
        string domain = "tl-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        PortalClient portal = SuperAdmin();
        portal.Get("clients.aspx");

        // The name filter leaves the one tenant.
        portal.Raise("tbxUserFilter", "", ("tbxUserFilter", domain));
        Assert.Equal(new[] { partnerId.ToString() }, portal.GridKeys("Grid1"));

        // Its delete icon, still there after the filter's postback, opens the confirmation; confirming deletes the tenant.
        Assert.Contains($"raisesGridEvent('Delete', {partnerId})", portal.Html);
        portal.RaiseGridEvent("Delete", partnerId.ToString());
        Assert.Contains(domain, portal.TextOf("lblMessage"));
        portal.Click("btnConfirm");
        Assert.Equal("0", PortalClient.Sql($"SELECT COUNT(*) FROM `Partner` WHERE `Id`={partnerId};"));
    }

    [Fact]
    public void Clients_deletes_every_ticked_tenant_also_beyond_those_the_confirmation_names()
    {
        string prefix = "tlb-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "-";
        string[] partnerIds = Enumerable.Range(10, 17).Select(number => PortalClient.CreateTenant(prefix + number).ToString()).ToArray();
        PortalClient portal = SuperAdmin();
        portal.Get("clients.aspx");
        portal.Raise("tbxUserFilter", "", ("tbxUserFilter", prefix));
        Assert.Equal(17, portal.GridKeys("Grid1").Length);

        // All 17 ticked: the confirmation names the first 15 and counts the rest; confirming deletes all of them.
        portal.Raise("hplDeleteSelected", "", portal.CheckGridRows("Grid1", partnerIds));
        Assert.Contains("... and 2 more", portal.TextOf("lblMessage"));
        portal.Click("btnConfirm");
        Assert.Contains("success: The tenants were deleted.", portal.Toasts());
        Assert.Equal("0", PortalClient.Sql($"SELECT COUNT(*) FROM `Partner` WHERE `Domain Name` LIKE '{prefix}%';"));
    }
    [Fact]
    public void ClientDetailKeys_adds_an_api_key_that_signs_an_008_door_call_and_a_003_api_call()
    {
        var (partnerId, _, domain, portal) = TenantAdmin("key");

        // A new key, through the tenant page's link: the key page makes its login and token and ticks the default template's permissions.
        portal.Get("clientdetail.aspx");
        portal.RaiseGridEvent("New", "-1");
        string login = portal.Value("tbxAuth_Server_Login_Name");
        string key = portal.Value("tbxAuth_Server_Login_Password");
        Assert.Equal(40, login.Length);
        portal.Click("btnAction", ("tbxKeyName", "door key"));
        Assert.Contains("success: The application key was added.", portal.Toasts());
        string[] row = PortalClient.Sql($"SELECT `Access Login`,`Access Key`,`Access Rights` FROM `PartnerApi` WHERE `Partner Id`={partnerId} AND `Description`='door key';").Split('\t');
        Assert.Equal(new[] { login, key }, row.Take(2));
        // ApiPermissionsEnum.Authenticate (1) and SendOneTimePasswordSms (8192) are in the default template.
        Assert.Contains("1", row[2].Split(';'));
        Assert.Contains("8192", row[2].Split(';'));
        // The key's Edit on the tenant page opens it again, its login shown.
        portal.Click("btnClose");
        portal.RaiseGridEvent("Edit", Assert.Single(portal.GridKeys("Grid1")));
        Assert.Equal(login, portal.Value("tbxAuth_Server_Login_Name"));

        // The key signs the HTML door FindUser for the tenant's admin (0000: found); the client waits 300 s as nginx does
        // for a first compile under a full run ...
        using HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(300) };
        string door = http.GetStringAsync($"{PortalClient.TestSite}AuthServer/FindUser.aspx?PLN={Uri.EscapeDataString(login)}&PLP={Uri.EscapeDataString(key)}&PUL=admin-{domain}").Result;
        Assert.Equal("0000", Regex.Match(door, "<textarea[^>]*>\\s*(\\d+)").Groups[1].Value);
        // ... and the 003 API's sign-in of that admin, which refuses a request without a key.
        HttpRequestMessage signIn = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:5080/api/auth/user/authenticate")
        {
            Content = new StringContent("{\"username\":\"admin-" + domain + "\",\"password\":\"Secret1!\"}", System.Text.Encoding.UTF8, "application/json")
        };
        signIn.Headers.Add("X-Api-Key", login + ":" + key);
        Assert.Equal(HttpStatusCode.OK, http.Send(signIn).StatusCode);
        HttpRequestMessage unsigned = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:5080/api/auth/user/authenticate")
        {
            Content = new StringContent("{\"username\":\"admin-" + domain + "\",\"password\":\"Secret1!\"}", System.Text.Encoding.UTF8, "application/json")
        };
        Assert.Equal(HttpStatusCode.Unauthorized, http.Send(unsigned).StatusCode);
    }

    [Fact]
    public void ClientDetailKeys_updates_an_api_key_and_keeps_its_access_key()
    {
        var (partnerId, _, _, portal) = TenantAdmin("keyupd");
        var (login, key) = AddKey(partnerId, "1");
        string keyId = PortalClient.Sql($"SELECT `Id` FROM `PartnerApi` WHERE `Access Login`='{login}';");

        // The key's Edit on the tenant page shows its access key masked; saving the key keeps the stored one.
        portal.Get("clientdetail.aspx");
        portal.RaiseGridEvent("Edit", keyId);
        Assert.NotEqual(key, portal.Value("tbxAuth_Server_Login_Password"));
        portal.Click("btnAction");
        Assert.Contains("success: The application key was saved.", portal.Toasts());
        Assert.Equal(key, PortalClient.Sql($"SELECT `Access Key` FROM `PartnerApi` WHERE `Id`={keyId};"));
    }
    [Fact]
    public void ClientSettings_saves_the_tenants_policies_and_shows_the_licence_limits_as_unlicensed()
    {
        var (partnerId, _, _, portal) = TenantAdmin("set");
        portal.Get("clientsettings.aspx");

        // Without a valid licence the limits read as unlimited and cannot be typed.
        Assert.Matches("<input[^>]*value=\"unlimited\"[^>]*name=\"[^\"]*tbxMax_UsersData\"[^>]*disabled=", portal.Html);

        portal.Click("btnAction", ("tbxMax_User_Failed_LoginsData", "5"), ("ddlPasswordExpirationDays", "60"), ("tbxIvrTimeout", "45"), ("tbxIvrCancelKey", "#"),
            ("chkAllowVpnPinReset", "on"), ("ddlAllowVpnPinResetPinLength", "6"), ("tbxMaxAuditRecordCount", "250"));
        Assert.Contains("success: The settings were saved.", portal.Toasts());
        Assert.Equal("5\t60\t45\t#\t1\t6\t250", PortalClient.Sql(
            $"SELECT `Max User Failed Logins`,`Password Expiration Days`,`IvrTimeOut`,`IvrCancelKey`,`AllowVpnPinReset`,`AllowVpnPinResetPinLength`,`MaxAuditRecordCount` FROM `PartnerSettings` WHERE `Partner Id`={partnerId};"));

        // A count that is no number is refused and nothing is saved.
        portal.Click("btnAction", ("tbxIvrTimeout", "soon"));
        Assert.Contains("The voice call timeout must be a number of seconds.", portal.Messages());
        Assert.Equal("45", PortalClient.Sql($"SELECT `IvrTimeOut` FROM `PartnerSettings` WHERE `Partner Id`={partnerId};"));
    }

    [Fact]
    public void ClientSettings_directory_check_reports_a_directory_it_cannot_reach_and_passes_one_that_answers()
    {
        var (_, _, _, portal) = TenantAdmin("dircheck");
        portal.Get("clientsettings.aspx");

        // LDAP with an address where no directory listens: the bind's error is shown, not the checked message.
        portal.Raise("ddlUserAuthType", "", ("ddlUserAuthType", "2"));
        portal.ClickImage("ImageCheckAuthDir", ("tbxUserAuthEndPoint", "127.0.0.1:1/dc=sylelio,dc=test"));
        Assert.DoesNotContain("The directory address was checked.", portal.Messages());
        Assert.Contains(portal.Messages(), message => message.StartsWith("LDAP://127.0.0.1:1/dc=sylelio,dc=test"));

        // the test directory answers, refusing the check's test credentials: the checked message
        portal.ClickImage("ImageCheckAuthDir", ("tbxUserAuthEndPoint", "127.0.0.1:3389/dc=sylelio,dc=test"));
        Assert.Contains("The directory address was checked.", portal.Messages());
    }

    [Fact]
    public void ClientEditNotificationTemplate_saves_a_tenant_template_and_mails_its_test_to_the_admin()
    {
        var (partnerId, _, domain, portal) = TenantAdmin("tpl");

        // A new e-mail template starts from the system text of its code (the first code: the passcode e-mail).
        portal.Get("clienteditnotificationtemplate.aspx?id=-1&type=1");
        Assert.Contains("{{otp}}", portal.Value("tbxBody"));
        portal.Click("btnSave", ("tbxTemplateName", "our code mail"), ("tbxSubject", "Code for {{user.firstName}}"),
            ("tbxBody", "Hello {{user.firstName}} of {{tenant.name}}, your code is {{otp}}."));
        Assert.Equal("our code mail\t1\t1", PortalClient.Sql(
            $"SELECT `TemplateName`,`IsDefault`,`Version` FROM `NotificationTemplate` WHERE `PartnerId`={partnerId};"));

        // Saved again as the page shows it, the body stays as typed (the multi-line box renders no tab before its text).
        portal.Click("btnSave");
        Assert.Equal("Hello {{user.firstName}} of {{tenant.name}}, your code is {{otp}}.",
            PortalClient.Sql($"SELECT `Body` FROM `NotificationTemplate` WHERE `PartnerId`={partnerId};"));

        // The test goes to the signed-in admin through the SMTP sink, its placeholders filled with sample values.
        int before = PortalClient.Mails().Length;
        portal.Click("btnSendTest");
        Assert.Contains("success: Test Email sent successfully to admin-" + domain + "@localhost.", portal.Toasts());
        string mail = PortalClient.Mails().Skip(before).Single(line => line.Contains("admin-" + domain + "@localhost"));
        Assert.Contains("TEST - Code for Test", mail);
        Assert.Contains("Hello Test of " + domain + ", your code is 123456.", mail);

        // Reset to default gives the tenant's template the system text again.
        portal.Click("btnResetDefault");
        Assert.Contains("success: Template has been reset to system default.", portal.Toasts());
        Assert.Equal(PortalClient.Sql("SELECT `Body` FROM `NotificationTemplate` WHERE `PartnerId` IS NULL AND `TemplateCode`='OtpDelivery';"),
            PortalClient.Sql($"SELECT `Body` FROM `NotificationTemplate` WHERE `PartnerId`={partnerId};"));
    }

    [Fact]
    public void ClientSetupWizardEditEmailTemplate_keeps_the_welcome_mail_of_a_licence_type_in_the_site_files()
    {
        PortalClient portal = SuperAdmin(hostedInstall: true);
        string subject = "Welcome " + Guid.NewGuid().ToString("N");
        portal.Get("clientsetupwizardeditemailtemplate.aspx");

        // Saved for the monthly subscription, read back when that type is chosen again.
        portal.Raise("ddlLicenseType", "", ("ddlLicenseType", "1"));
        portal.Click("btnSave", ("tbxSubject", subject), ("tbxBody", "Dear customer"));
        Assert.Contains("success: The welcome e-mail was saved.", portal.Toasts());
        portal.Raise("ddlLicenseType", "", ("ddlLicenseType", "2"));
        Assert.NotEqual(subject, portal.Value("tbxSubject"));
        portal.Raise("ddlLicenseType", "", ("ddlLicenseType", "1"));
        Assert.Equal(subject, portal.Value("tbxSubject"));
        Assert.Equal("Dear customer", portal.Value("tbxBody"));
    }

    [Fact]
    public void FileConfiguration_leads_to_the_ADFS_file_built_from_the_chosen_key_and_options()
    {
        var (partnerId, _, _, portal) = TenantAdmin("adfs");
        // A key that may only validate passcodes, and one that may also send them by SMS.
        AddKey(partnerId, "1");
        var (login, key) = AddKey(partnerId, "1;8192");
        portal.Get("fileconfiguration.aspx");
        portal.Click("btnChoose", ("ddlFileType", "1"));
        Assert.EndsWith("/adfsconfiguration.aspx", portal.Url);

        // Allowing SMS leaves only the key that may send it.
        portal.Raise("LinkButton1");
        portal.Raise("chkboxAllowSMS", "", ("chkboxAllowSMS", "on"));
        Assert.Equal(login, portal.Value("tbxLoginName"));
        portal.Click("btnGenerate", ("tbxSessionDays", "30"), ("tbxDoNotShowDays", "7"), ("ddlAutoStartMethod", "2"));
        string file = portal.Value("tbxADFSConfiguration");
        Assert.Contains("LoginName=" + login, file);
        Assert.Contains("LoginKey=" + key, file);
        Assert.Contains("AllowSms=true", file);
        Assert.Contains("AutoStartMethod=otp_sms", file);
        Assert.Contains("SessionDays=30", file);

        // Do-not-show days must stay below the session days.
        portal.Click("btnGenerate", ("tbxSessionDays", "7"), ("tbxDoNotShowDays", "7"));
        Assert.Contains("Do Not Show Days must be less than Session Days.", portal.Messages());
    }

    [Fact]
    public void PamConfiguration_builds_and_downloads_the_PAM_file_of_the_chosen_key_and_options()
    {
        var (partnerId, _, _, portal) = TenantAdmin("pam");
        var (login, key) = AddKey(partnerId, "1;65536");

        // The page opens in create mode with this server and the tenant's key; push asks for a push-capable key.
        portal.Get("pamconfiguration.aspx");
        Assert.Equal("127.0.0.1", portal.Value("tbxHost"));
        portal.Raise("chkboxAllowPushAuthentication", "", ("chkboxAllowPushAuthentication", "on"));
        Assert.Equal(login, portal.Value("tbxLoginName"));
        portal.Click("btnGenerate", ("tbxPushAppName", "ssh"), ("tbxPushReason", "Server login"), ("tbxProxyServer", "proxy.local"),
            ("chkboxIncludeComments", "on"), ("ddlAuthenticationMode", "auth_mode_1fa_2fa"));
        string file = portal.Value("tbxPAMConfiguration");
        Assert.Contains("account=" + login, file);
        Assert.Contains("password=" + key, file);
        Assert.Contains("allow_push=true", file);
        Assert.Contains("push_app_name=ssh", file);
        Assert.Contains("proxy_port=8080", file);
        Assert.Contains("auth_mode=auth_mode_1fa_2fa", file);
        Assert.Contains("# API key account (key identifier)", file);

        // The download is the file as an attachment.
        portal.Click("btnDownload");
        Assert.StartsWith("text/plain", portal.ContentType);
        Assert.Equal(file.Replace("\r\n", "\n").Trim(), System.Text.Encoding.UTF8.GetString(portal.Body).Replace("\r\n", "\n").Trim());
    }

    [Fact]
    public void PamConfiguration_asks_for_an_account_when_the_chosen_options_leave_no_key()
    {
        var (partnerId, _, _, portal) = TenantAdmin("pamnokey");
        // The tenant's only key may validate passcodes, not send a push.
        var (login, _) = AddKey(partnerId, "1");
        portal.Get("pamconfiguration.aspx");
        Assert.Equal(login, portal.Value("tbxLoginName"));

        // Allowing push leaves no key, and Generate says so instead of failing on the key shown before.
        portal.Raise("chkboxAllowPushAuthentication", "", ("chkboxAllowPushAuthentication", "on"));
        portal.Click("btnGenerate", ("tbxPushAppName", "ssh"), ("tbxPushReason", "Server login"));
        Assert.Equal(System.Net.HttpStatusCode.OK, portal.Status);
        Assert.Contains(portal.Messages(), message => message.Contains("Account is required."));
        Assert.Equal("", portal.Value("tbxPAMConfiguration") ?? "");
    }
    [Fact]
    public void ClientCustomize_saves_the_tenants_own_mail_server_and_lists_and_deletes_its_e_mail_templates()
    {
        var (partnerId, _, _, portal) = TenantAdmin("mail");
        PortalClient.Sql($@"INSERT INTO `NotificationTemplate` (`PartnerId`,`TemplateCode`,`TemplateName`,`NotificationType`,`Body`,`IsActive`,`IsDefault`)
            VALUES ({partnerId},'AccountLocked','our lock mail',1,'locked',1,1);");
        int templateId = int.Parse(PortalClient.Sql($"SELECT `Id` FROM `NotificationTemplate` WHERE `PartnerId`={partnerId};"));
        portal.Get("clientcustomize.aspx");

        // The grid lists the tenant's template and the system ones of the other codes.
        string[][] rows = portal.GridRows("GridEmailTemplates");
        Assert.Contains(rows, row => row[3] == "our lock mail" && row[5] == "Yes");
        Assert.Contains(rows, row => row[3] == "Password Reset Email" && row[5] == "System");

        // Its own SMTP server is stored as host:port.
        portal.Raise("chkSetCustomSMTP", "", ("chkSetCustomSMTP", "on"));
        portal.Click("btnAction", ("tbxSMTPServerHost", "smtp.tenant.example"), ("tbxSMTPPort", "2525"), ("tbxSMTPUsername", "mailer"));
        Assert.Contains("success: The e-mail settings were saved.", portal.Toasts());
        Assert.Equal("smtp.tenant.example:2525\tmailer", PortalClient.Sql($"SELECT `SMTP Server`,`SMTP Server Username` FROM `Partner` WHERE `Id`={partnerId};"));

        // The tenant's template is deleted after the confirmation.
        portal.RaiseGridEvent("Delete", templateId.ToString());
        portal.Click("btnConfirm");
        Assert.Contains("success: The templates were deleted.", portal.Toasts());
        Assert.Equal("0", PortalClient.Sql($"SELECT COUNT(*) FROM `NotificationTemplate` WHERE `PartnerId`={partnerId};"));
    }

    [Fact]
    public void ClientCustomize_keeps_the_stored_mail_server_password_when_only_the_host_changes()
    {
        var (partnerId, _, _, portal) = TenantAdmin("smtppw");
        // The tenant's mail server with its password (the tenant has no key management: stored as typed).
        PortalClient.Sql($"UPDATE `Partner` SET `SMTP Server`='smtp.tenant.example:25',`SMTP Server Username`='mailer',`SMTP Server Password`='mail-secret' WHERE `Id`={partnerId};");
        portal.Get("clientcustomize.aspx");

        // The password box opens locked and empty; a new host is saved beside the stored password.
        portal.Click("btnAction", ("tbxSMTPServerHost", "smtp2.tenant.example"));
        Assert.Contains("success: The e-mail settings were saved.", portal.Toasts());
        Assert.Equal("smtp2.tenant.example:25\tmailer\tmail-secret",
            PortalClient.Sql($"SELECT `SMTP Server`,`SMTP Server Username`,`SMTP Server Password` FROM `Partner` WHERE `Id`={partnerId};"));
    }

    [Fact]
    public void ClientCustomizeSms_saves_the_tenants_Twilio_account_and_lists_the_SMS_and_voice_templates()
    {
        var (partnerId, _, _, portal) = TenantAdmin("sms");
        portal.Get("clientcustomizesms.aspx");
        Assert.Contains(portal.GridRows("GridSmsTemplates"), row => row[3] == "Send OTP via SMS" && row[6] == "System");
        Assert.Contains(portal.GridRows("GridVoiceTemplates"), row => row[3] == "IVR Authentication Success");

        // Twilio: the account SID and token, and the sending number in E.164 form.
        portal.Raise("ddlSMSProvider", "", ("ddlSMSProvider", "2"));
        portal.Click("btnAction", ("tbxSMSServerLoginName", "ACtenant"), ("tbxSMSServerLoginPassword", "token-1"), ("tbxCellPhone", "(201) 555-0123"));
        Assert.Contains("success: The SMS settings were saved.", portal.Toasts());
        Assert.Equal("2\tACtenant\ttoken-1\t+12015550123", PortalClient.Sql(
            $"SELECT `SMS Gateway Provider`,`SMS Gateway User Name`,`SMS Gateway Password`,`SMS Gateway Provider Specific2` FROM `Partner` WHERE `Id`={partnerId};"));

        // A number that is none is refused and the account stays as it was.
        portal.Click("btnAction", ("tbxCellPhone", "12"));
        Assert.Contains("The sending phone number is not valid.", portal.Messages());
    }

    [Fact]
    public void ClientDetail_adds_a_tenant_with_its_settings_and_sso_rows_and_shows_the_licence_as_not_valid()
    {
        PortalClient portal = SuperAdmin();
        string domain = "cd-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        portal.Get("clientdetail.aspx?Id=-1");

        // A tenant whose portal login offers the e-mail passcode only, and whose API calls come from one address.
        portal.Raise("chkPerformIPValidate", "", ("chkPerformIPValidate", "on"));
        portal.Click("btnAction", ("tbxDomain_Name", domain), ("tbxPartner_Name", "Tenant " + domain), ("tbxPrintedSerialNumberPrefixData", domain.ToUpperInvariant()),
            ("ddlEncryptionType", "1"), ("chkboxSendOtpEmail", "on"), ("tbxServerIPAddress", "10.1.2.3"));
        Assert.Contains("success: The tenant was added.", portal.Toasts());
        string[] partner = PortalClient.Sql($"SELECT `Id`,`Partner Name`,`Radius Client IP List`,`Server IP List` FROM `Partner` WHERE `Domain Name`='{domain}';").Split('\t');
        Assert.Equal(new[] { "Tenant " + domain, "SENDEMAIL", "10.1.2.3" }, partner.Skip(1));
        Assert.Equal("1\t1", PortalClient.Sql($"SELECT `EncyptionType`,(SELECT COUNT(*) FROM `PartnerSSOSettings` WHERE `Partner Id`={partner[0]}) FROM `PartnerSettings` WHERE `Partner Id`={partner[0]};"));

        // The page is now the tenant's, with the licence text: the test copy's licence file as saved (AboutTests saves a
        // made-up one), or the reason none is read.
        string licenceFile = PortalClient.RepoPath(".run", "site008test", "licence", "site.lic");
        string licenceText = portal.Value("tbxLicenseKey");
        Assert.True(licenceText.Contains("No licence file found") || (File.Exists(licenceFile) && licenceText.Contains(File.ReadAllText(licenceFile))), licenceText);

        // Saved again with another name and the SMS passcode offered too, the tenant row is updated.
        portal.Click("btnAction", ("tbxPartner_Name", "Renamed " + domain), ("chkboxSendOtpSms", "on"));
        Assert.Contains("success: The tenant was saved.", portal.Toasts());
        Assert.Equal("Renamed " + domain + "\tSENDSMS,SENDEMAIL", PortalClient.Sql($"SELECT `Partner Name`,`Radius Client IP List` FROM `Partner` WHERE `Id`={partner[0]};"));

        // Its API key grid lists a key of the tenant, which is deleted after the confirmation.
        AddKey(int.Parse(partner[0]), "1");
        string keyId = PortalClient.Sql($"SELECT `Id` FROM `PartnerApi` WHERE `Partner Id`={partner[0]};");
        portal.Get("clientdetail.aspx");
        Assert.Equal(new[] { keyId }, portal.GridKeys("Grid1"));
        portal.RaiseGridEvent("Delete", keyId);
        portal.Click("btnConfirm");
        Assert.Equal("0", PortalClient.Sql($"SELECT COUNT(*) FROM `PartnerApi` WHERE `Partner Id`={partner[0]};"));

        // Another tenant can't take the same serial number prefix.
        portal.Get("clientdetail.aspx?Id=-1");
        portal.Click("btnAction", ("tbxDomain_Name", domain + "x"), ("tbxPartner_Name", "other"), ("tbxPrintedSerialNumberPrefixData", domain.ToUpperInvariant()));
        Assert.Contains("Another tenant uses this serial number prefix.", portal.Messages());
    }

    [Fact]
    public void ClientSetupWizard_sets_up_a_tenant_with_its_admin_and_api_key_and_mails_the_welcome()
    {
        PortalClient portal = SuperAdmin();
        string domain = "wiz-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        portal.Get("clientsetupwizard.aspx");

        // The API key part opens with its generated login and token.
        portal.Raise("chkAddApiKey", "", ("chkAddApiKey", "on"));
        string keyLogin = portal.Value("tbxKeyIdentifier");
        portal.Click("btnAction", ("tbxDomain_Name", domain), ("tbxPartner_Name", "Wizard " + domain), ("ddlEncryptionType", "1"),
            ("tbxLogin_NameData", "boss-" + domain), ("tbxFirst_NameData", "Bea"), ("tbxLast_NameData", "Boss"), ("tbxEmailData", "boss-" + domain + "@mail.test"),
            ("tbxKeyName", "wizard key"));
        Assert.Contains("success: The tenant Wizard " + domain + " was set up", portal.Toasts());
        string partnerId = PortalClient.Sql($"SELECT `Id` FROM `Partner` WHERE `Domain Name`='{domain}';");
        // The admin's token is the mobile app the page offers first, with its codes and push approval (usage flags 3).
        Assert.Equal("Y\t3,0", PortalClient.Sql($"SELECT `Admin Privilege`,(SELECT `Usage` FROM `Device` WHERE `Assigned Partner User Id`=u.`Id`) FROM `PartnerUser` u WHERE `Partner Id`={partnerId} AND `Login Name`='boss-{domain}';"));
        Assert.Equal("wizard key", PortalClient.Sql($"SELECT `Description` FROM `PartnerApi` WHERE `Partner Id`={partnerId} AND `Access Login`='{keyLogin}';"));

        // The welcome mail goes to the new admin with the tenant's name and the admin's login, no line of it left empty.
        int before = PortalClient.Mails().Length;
        portal.Click("btnSendEmailNotification");
        string mail = PortalClient.Mails().Skip(before).Single(line => line.Contains("boss-" + domain + "@mail.test"));
        Assert.Contains("Welcome to SyleLio ID, Wizard " + domain, mail);
        Assert.Contains("Administrator: boss-" + domain, mail);
        Assert.DoesNotContain(": \\r\\n", mail);

        // The admin is the tenant's administrator, as its own user list shows it.
        PortalClient boss = PortalClient.SignIn(int.Parse(PortalClient.Sql($"SELECT `Id` FROM `PartnerUser` WHERE `Partner Id`={partnerId} AND `Login Name`='boss-{domain}';")));
        boss.Get("partnerusers.aspx");
        Assert.Contains(boss.GridRows("Grid1"), row => row.Contains("boss-" + domain) && row.Contains("Administrator"));
    }
}
