
/*
 * Drives the portal's token pages end to end through a PortalClient session, then checks the
 * outcome both on the rendered pages and directly in the database through PortalClient.Sql, whose
 * rows come back as tab-separated columns and newline-separated lines. Static helpers build the
 * fixtures: SignedInTenant creates a tenant with a uniquely named admin and signs it in, Token and
 * User insert rows straight into Device and PartnerUser and return the new ids, and ChooseToken
 * puts a token into the session. Every test makes its own tenant with a random suffix, and its
 * queries filter by that tenant or by the suffixed serial. Page steps follow the portal's order: a
 * page that works on the chosen token must be opened only after the token has been chosen.
 */
namespace VelraVio.Portal.Tests;

/// <summary>
/// The portal's token pages on the test copy (8083): the token list and its export, a token's page (a new token, a
/// token's settings), a token's code check, resync, temporary code, assignment (with the user autocomplete and the
/// activation mail), move and copy.
/// </summary>
public class TokenPagesTests
{
    /// <summary>RFC 4226 appendix D's key ("12345678901234567890"); its codes at counters 0, 1, 50.</summary>
    private const string KeyHex = "3132333435363738393031323334353637383930";
    /// <summary>
    /// Both codes are six digits and are computed from KeyHex, so they match only tokens made with
    /// that key and an OTP length of 6, as Token makes them.
    /// </summary>
    private const string CodeAt0 = "755224";
    private const string CodeAt1 = "287082";

    /// <summary>A tenant with an administrator signed in on the portal (on the start page, which keeps the tenant the lists show).</summary>
    public static (int PartnerId, int AdminId, PortalClient Portal, string Name) SignedInTenant(string what, string superAdmin = "N")
    {
        // Eight characters of a fresh GUID make the name unique per call, for example
        // "devices-1a2b3c4d". The name is reused as the token serial and inside user logins, so
        // the WHERE clauses on it find only this test's rows.
        string name = what + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(name);
        // The admin always gets admin privilege "Y". The superAdmin flag defaults to "N"; only the
        // move test passes "Y".
        int adminId = PortalClient.CreateAdmin(partnerId, "admin-" + name, "Y", superAdmin);
        // The returned client is already signed in as that admin, and every page step of the test
        // goes through it.
        return (partnerId, adminId, PortalClient.SignIn(adminId), name);
    }

    /// <summary>A HOTP token of the tenant (key in clear: the tenant has no key management), given to USERID if any; its id.</summary>
    public static int Token(int partnerId, string serial, int? userId = null, string keyHex = KeyHex)
    {
        // The INSERT and SELECT LAST_INSERT_ID() run as one batch, so the text returned is the new
        // row's id. The counters are written as the strings '0', the window is 10, and OTP Type,
        // Device Type and Status are 0. A missing userId becomes SQL NULL, which leaves the token
        // unassigned.
        return int.Parse(PortalClient.Sql($@"INSERT INTO `Device` (`Partner Id`,`Serial Number`,`OTP Length`,`Secret Key`,`Starting Counter`,`OTP Type`,`Printed Serial Number`,`Assigned Partner User Id`,`Next Counter`,`OTP Window Size`,`Device Type`,`Status`)
            VALUES ({partnerId},0,6,'{keyHex}','0',0,'{serial}',{(userId.HasValue ? userId.ToString() : "NULL")},'0',10,0,0);
            SELECT LAST_INSERT_ID();"));
    }

    /// <summary>A user of the tenant (no admin role: privileges "N", as the product writes them); its id.</summary>
    public static int User(int partnerId, string login, string firstName = "Ann", string lastName = "Lee")
    {
        // Every user gets the same password, the email login@localhost and both privileges 'N'.
        // The assign test later searches the sent mails for that address.
        return int.Parse(PortalClient.Sql($@"INSERT INTO `PartnerUser` (`Partner Id`,`Login Name`,`Login Password`,`First Name`,`Last Name`,`Email`,`Admin Privilege`,`Super Admin Privilege`,`Created Date`)
            VALUES ({partnerId},'{login}','Secret1!','{firstName}','{lastName}','{login}@localhost','N','N',NOW(6));
            SELECT LAST_INSERT_ID();"));
    }

    [Fact]
    public void Token_list_filters_by_serial_number_and_deletes_a_token_after_confirmation()
    {
        var (partnerId, _, portal, name) = SignedInTenant("devices");
        int keep = Token(partnerId, name + "-keep");
        int drop = Token(partnerId, name + "-drop");

        portal.Get("devices.aspx");
        // The grid lists drop before keep even though drop was inserted second, so the test
        // expects newest first.
        Assert.Equal(new[] { drop.ToString(), keep.ToString() }, portal.GridKeys("Grid1"));

        // comparator "is" (1) with the serial number, then find
        portal.Raise("ddlSerialNumberFilterComparator", "", ("ddlSerialNumberFilterComparator", "1"));
        // The find button is posted the way a browser posts an image input: its rendered name with
        // .x and .y click coordinates. FieldName supplies that rendered name.
        string find = portal.FieldName("btnFindSerial");
        // With comparator 1 and the full serial of the kept token, only that token remains in the
        // grid.
        portal.PostBack(("tbxSerialNumber", name + "-keep"), (find + ".x", "1"), (find + ".y", "1"));
        Assert.Equal(new[] { keep.ToString() }, portal.GridKeys("Grid1"));

        // the row's delete asks first; the confirmation deletes it
        portal.Raise("ddlSerialNumberFilterComparator", "", ("ddlSerialNumberFilterComparator", "0"));
        portal.RaiseGridEvent("Delete", drop.ToString());
        // Delete only asks for confirmation at first, and the message names the serial of the
        // token it will delete.
        Assert.Contains(name + "-drop", portal.TextOf("lblMessage"));
        portal.Click("btnConfirm");

        // After the confirmation the row is gone from Device, and the grid, still filtered, shows
        // only the kept token.
        Assert.Equal("0", PortalClient.Sql($"SELECT COUNT(*) FROM `Device` WHERE `Id`={drop};"));
        Assert.Equal(new[] { keep.ToString() }, portal.GridKeys("Grid1"));
    }

    [Fact]
    public void Token_report_exports_the_listed_tokens_as_csv()
    {
        var (partnerId, _, portal, name) = SignedInTenant("report");
        int userId = User(partnerId, "user-" + name);
        Token(partnerId, name + "-1", userId);

        portal.Get("devices.aspx");
        // The report is fetched right after the list. The test expects it to export the tokens
        // listed there.
        portal.Get("DeviceReport.aspx");

        Assert.StartsWith("text/csv", portal.ContentType);
        // After trimming, the first line holds the quoted headers. One line must carry both the
        // token's quoted serial and its user's quoted login.
        string[] lines = portal.Html.Trim().Split('\n');
        Assert.Contains("\"Token Serial Number\"", lines[0]);
        Assert.Contains(lines, line => line.Contains("\"" + name + "-1\"") && line.Contains("\"user-" + name + "\""));
    }

    [Fact]
    public void Check_otp_tests_a_code_against_a_token_given_to_no_user()
    {
        var (partnerId, _, portal, name) = SignedInTenant("checkotp");
        int token = Token(partnerId, name);

        portal.Get("devices.aspx");
        // The CheckOtp row action opens the check page for that token and shows its serial.
        portal.RaiseGridEvent("CheckOtp", token.ToString());
        Assert.EndsWith("/devicecheckotp.aspx", portal.Url);
        Assert.Equal(name, portal.Value("lblPrinted_Serial_NumberData"));

        // a wrong code counts against the token; the right one is used (the counter moves past it)
        portal.Click("btnAction", ("tbxOTP", "000000"));
        // The wrong code leaves Next Counter at 0 and raises Failed OTP Requests to 1.
        Assert.Equal("0\t1", PortalClient.Sql($"SELECT `Next Counter`, `Failed OTP Requests` FROM `Device` WHERE `Id`={token};"));
        portal.Click("btnAction", ("tbxOTP", CodeAt0));
        // CodeAt0 matches counter 0, so Next Counter moves to 1 and the failed count goes back to
        // 0.
        Assert.Equal("1\t0", PortalClient.Sql($"SELECT `Next Counter`, `Failed OTP Requests` FROM `Device` WHERE `Id`={token};"));
    }

    [Fact]
    public void Resync_with_one_code_in_the_given_window_moves_the_counter_after_it()
    {
        var (partnerId, _, portal, name) = SignedInTenant("resync");
        int token = Token(partnerId, name);

        portal.Get("devices.aspx");
        portal.RaiseGridEvent("Sync", token.ToString());
        Assert.EndsWith("/deviceresyncotp.aspx", portal.Url);
        // The page shows 0, the counter Token inserted.
        Assert.Equal("0", portal.Value("tbxNext_CounterData"));

        // RFC 4226's code at counter 1 ("287082"), searched 40 codes ahead
        portal.Click("btnAction", ("tbxOTP", CodeAt1), ("tbxWindowSize", "40"));

        // The code for counter 1 is found inside the 40 codes after counter 0, and the counter is
        // set one past it: 1 + 1 = 2. Both the row and the page show 2.
        Assert.Equal("2", PortalClient.Sql($"SELECT `Next Counter` FROM `Device` WHERE `Id`={token};"));
        Assert.Equal("2", portal.Value("tbxNext_CounterData"));
    }

    [Fact]
    public void Temporary_code_is_accepted_once_by_the_otp_door()
    {
        var (partnerId, _, portal, name) = SignedInTenant("tempotp");
        // These are the login name and password that the door's PLN and PLP parameters must carry
        // for this tenant.
        PortalClient.Sql($"UPDATE `Partner` SET `Auth Server Login Name`='{name}', `Auth Server Login Password`='door-secret' WHERE `Id`={partnerId};");
        int userId = User(partnerId, "user-" + name);
        int token = Token(partnerId, name, userId);

        // the user pages send here with the token chosen
        ChooseToken(portal, token);
        portal.Get("devicetempotp.aspx");
        // Asks for a lifetime of 0 h 5 min 0 s. The page puts the new code in the hidden field
        // hdnTempOtp.
        portal.Click("btnAction", ("ddlTempOTPTimeHours", "0"), ("ddlTempOTPTimeMins", "5"), ("ddlTempOTPTimeSecs", "0"));
        string code = portal.Value("hdnTempOtp");
        Assert.Matches("^[0-9]{6}$", code);

        // A fresh client with no session, so the door is called like an outside caller would call
        // it.
        PortalClient door = new PortalClient(PortalClient.TestSite);
        string query = $"AuthServer/ValidateOtp.aspx?PLN={name}&PLP=door-secret&PUL=user-{name}&O={code}";
        // The first call answers with a textarea that starts with 0000. The same query sent again
        // must not, so the code is accepted only once.
        Assert.Matches("<textarea[^>]*>\\s*0000\\s", door.Get(query));
        Assert.DoesNotMatch("<textarea[^>]*>\\s*0000\\s", door.Get(query));
    }

    /// <summary>Puts a token into the session as the one the token pages work on (devices.aspx's row actions do so).</summary>
    public static void ChooseToken(PortalClient portal, int tokenId)
    {
        portal.Get("devices.aspx");
        // This is used only so the token becomes the chosen one in the session. Callers then open
        // the page they need.
        portal.RaiseGridEvent("CheckOtp", tokenId.ToString());
    }

    [Fact]
    public void Assign_finds_the_user_by_autocomplete_gives_the_token_and_mails_the_activation()
    {
        var (partnerId, _, portal, name) = SignedInTenant("assign");
        int userId = User(partnerId, "user-" + name, "Ann", "Lee");
        Token(partnerId, name);

        // the text box's completions come from the page's SearchUsers, through the extender
        portal.Get("deviceassign.aspx");
        // Group 1 of the pattern captures the quoted extender id from the script that builds the
        // autocomplete request.
        string extender = System.Text.RegularExpressions.Regex.Match(portal.Html, "__AutoCompleteExtender=' \\+ encodeURIComponent\\(\"([^\"]*)\"\\)").Groups[1].Value;
        // Posts back what the extender itself would send: a prefix of "user-" plus the first 8
        // characters of name, up to 10 results, and the tenant id as contextKey.
        portal.PostBack(("__AutoCompleteExtender", extender), ("prefixText", "user-" + name.Substring(0, 8)), ("count", "10"), ("contextKey", partnerId.ToString()));
        // The answer is a JSON string array, and exactly one entry may be non-empty, otherwise
        // Single throws. That entry must contain the login.
        string completion = System.Text.Json.JsonSerializer.Deserialize<string[]>(portal.Html).Single(entry => entry.Length > 0);
        Assert.Contains("user-" + name, completion);

        portal.Get("deviceassign.aspx");
        // The completion is sent exactly as offered. This is what the page accepts, unlike the
        // bare login in the next test.
        portal.Click("btnAction", ("tbxPrinted_Serial_NumberData", name), ("tbxAssignedUser", completion));

        Assert.Equal(userId.ToString(), PortalClient.Sql($"SELECT `Assigned Partner User Id` FROM `Device` WHERE `Printed Serial Number`='{name}';"));
        // The activation mail is recognised by the user's address among the sent mails.
        Assert.Contains(PortalClient.Mails(), mail => mail.Contains("user-" + name + "@localhost"));
    }

    [Fact]
    public void Assign_refuses_a_typed_user_name_that_no_search_offered()
    {
        var (partnerId, _, portal, name) = SignedInTenant("assigntyped");
        User(partnerId, "user-" + name);
        Token(partnerId, name);

        // The name typed in full, without the autocomplete's search: the page asks for a user from the list and gives the token to nobody.
        portal.Get("deviceassign.aspx");
        // The bare login was never offered by a search, so the page must refuse it.
        portal.Click("btnAction", ("tbxPrinted_Serial_NumberData", name), ("tbxAssignedUser", "user-" + name));

        Assert.Contains("Choose a user from the list.", portal.Messages());
        Assert.DoesNotContain(portal.Toasts(), toast => toast.StartsWith("success:"));
        // PortalClient.Sql renders SQL NULL as the text "NULL".
        Assert.Equal("NULL", PortalClient.Sql($"SELECT `Assigned Partner User Id` FROM `Device` WHERE `Printed Serial Number`='{name}';"));
    }

    [Fact]
    public void Move_takes_a_token_to_another_tenant_in_stock()
    {
        // Moving needs the super admin flag, so this tenant's admin is made with "Y".
        var (sourceId, _, portal, name) = SignedInTenant("move", "Y");
        int destinationId = PortalClient.CreateTenant("dest-" + name);
        int token = Token(sourceId, name);

        ChooseToken(portal, token);
        portal.Get("devicemove.aspx");
        Assert.Equal(name, portal.TextOf("lblPrinted_Serial_NumberData"));
        portal.Click("btnAction", ("ddlDestinationTenant", destinationId.ToString()));

        // In the destination tenant the token has Status -1 and no user.
        Assert.Equal(destinationId + "\t-1\tNULL", PortalClient.Sql($"SELECT `Partner Id`, `Status`, `Assigned Partner User Id` FROM `Device` WHERE `Id`={token};"));
    }

    [Fact]
    public void Duplicate_makes_a_copy_of_the_token_for_another_user()
    {
        var (partnerId, _, portal, name) = SignedInTenant("copy");
        int userId = User(partnerId, "user-" + name, "Bo", "Ray");
        int token = Token(partnerId, name);

        ChooseToken(portal, token);
        portal.Get("duplicate_device.aspx");
        // The user list shows each user as "First Last(login)".
        Assert.Contains(">Bo Ray(user-" + name + ")<", portal.Html);
        portal.Click("btnAction", ("ddlAssigned_Partner_User_IdData", userId.ToString()));

        // The copy is found by the original serial plus "-1". It carries the chosen user, the
        // original serial in MatrixOptions and the same key.
        Assert.Equal(userId + "\t" + name + "\t" + KeyHex, PortalClient.Sql($"SELECT `Assigned Partner User Id`, `MatrixOptions`, `Secret Key` FROM `Device` WHERE `Printed Serial Number`='{name}-1';"));
    }

    /// <summary>Opens the token page for a new token through the token list's New link.</summary>
    private static void OpenNewTokenPage(PortalClient portal)
    {
        portal.Get("devices.aspx");
        // Follows the href of the hplNew link. Id=-1 in the resulting URL is the page's mark for a
        // new token.
        portal.Get(System.Text.RegularExpressions.Regex.Match(portal.Html, "id=\"[^\"]*hplNew\" href=\"([^\"]*)\"").Groups[1].Value);
        Assert.EndsWith("/devicedetail.aspx?Id=-1", portal.Url);
    }

    /// <summary>The errorCode of the 008 JSON door's validate_oath_otp for a code of the user, with the tenant's own login (set here).</summary>
    private static int OathDoor(int partnerId, string name, string userLogin, string code)
    {
        // The door checks these credentials, so they are set on the tenant before each request.
        PortalClient.Sql($"UPDATE `Partner` SET `Auth Server Login Name`='{name}', `Auth Server Login Password`='door-secret' WHERE `Id`={partnerId};");
        string request = $"{{\"type\":\"validate_oath_otp\",\"spAccountLoginName\":\"{name}\",\"spAccountLoginKey\":\"door-secret\",\"username\":\"{userLogin}\",\"otp\":\"{code}\"}}";
        using HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(300) };
        // Blocks on .Result for both the response and its body. The 300 s timeout lets slow test
        // servers answer.
        string answer = http.PostAsync(PortalClient.TestSite + "AuthServer/REST/OATH/OATHServer.aspx", new StringContent(request, System.Text.Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
        // 0 means the door accepted the code; the disabled-token test expects 9110.
        return System.Text.Json.JsonDocument.Parse(answer).RootElement.GetProperty("errorCode").GetInt32();
    }

    [Fact]
    public void A_token_added_from_the_lists_New_link_with_its_own_key_gives_codes_the_json_door_accepts()
    {
        var (partnerId, _, portal, name) = SignedInTenant("newtoken");
        int userId = User(partnerId, "user-" + name);

        // an event token (100: OATH_C, SHA-1 by default) of RFC 4226's key, for the user
        OpenNewTokenPage(portal);
        // OTP type 100 with RFC 4226's key, assigned to the user, so CodeAt0 is the token's first
        // valid code.
        portal.Click("btnAction", ("tbxPrinted_Serial_NumberData", name), ("ddlOTP_TypeData", "100"), ("tbxSecretKeyData", KeyHex),
            ("ddlAssigned_Partner_User_IdData", userId.ToString()));
        Assert.Contains("success: The token was added.", portal.Toasts());

        Assert.Equal(0, OathDoor(partnerId, name, "user-" + name, CodeAt0));
    }

    [Fact]
    public void A_token_disabled_on_the_page_its_Edit_opens_is_refused_by_the_json_door()
    {
        var (partnerId, _, portal, name) = SignedInTenant("edittoken");
        int userId = User(partnerId, "user-" + name);
        int token = Token(partnerId, name, userId);

        portal.Get("devices.aspx");
        portal.RaiseGridEvent("Edit", token.ToString());
        Assert.EndsWith("/devicedetail.aspx", portal.Url);
        // The Edit page preselects the token's current user.
        Assert.Equal(userId.ToString(), portal.Value("ddlAssigned_Partner_User_IdData"));
        // Posts status 1, and the page confirms the save.
        portal.Click("btnAction", ("ddlDeviceStatusData", "1"));
        Assert.Contains("success: The token was saved.", portal.Toasts());

        // 9110: the user's tokens are disabled
        Assert.Equal(9110, OathDoor(partnerId, name, "user-" + name, CodeAt0));
    }

    [Fact]
    public void A_token_added_from_a_users_page_belongs_to_that_user()
    {
        var (partnerId, _, portal, name) = SignedInTenant("usertoken");
        int userId = User(partnerId, "user-" + name);

        portal.Get("partneruserdetail.aspx?Id=" + userId);
        // The user page's New link opens the token page already bound to that user, so the post
        // names no user, yet the token ends up assigned to them.
        portal.Raise("hplNew");
        portal.Click("btnAction", ("tbxPrinted_Serial_NumberData", name), ("tbxSecretKeyData", KeyHex));

        Assert.Equal(partnerId + "\t" + userId, PortalClient.Sql($"SELECT `Partner Id`, `Assigned Partner User Id` FROM `Device` WHERE `Printed Serial Number`='{name}';"));
    }

    [Fact]
    public void An_empty_serial_number_is_refused()
    {
        var (partnerId, _, portal, _) = SignedInTenant("noserial");

        OpenNewTokenPage(portal);
        // A serial of a single space counts as empty: the page refuses it and no Device row is
        // written for the tenant.
        portal.Click("btnAction", ("tbxPrinted_Serial_NumberData", " "), ("tbxSecretKeyData", KeyHex));

        Assert.Contains("Enter a serial number.", portal.Messages());
        Assert.Equal("0", PortalClient.Sql($"SELECT COUNT(*) FROM `Device` WHERE `Partner Id`={partnerId};"));
    }
}
