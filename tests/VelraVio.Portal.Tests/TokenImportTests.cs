namespace VelraVio.Portal.Tests;

/// <summary>
/// The token import wizard (deviceimport -> deviceimport2 -> deviceimport3 / deviceimport3Matrix -> deviceimport4) with
/// CSV, XML (PSKC) and matrix-card files, the batch the import makes, and the matrix card's print pages.
/// </summary>
public class TokenImportTests
{
    /// <summary>RFC 4226's key, in hex and base64.</summary>
    private const string KeyHex = "3132333435363738393031323334353637383930";
    private const string KeyBase64 = "MTIzNDU2Nzg5MDEyMzQ1Njc4OTA=";

    [Fact]
    public void Csv_file_is_mapped_and_its_tokens_land_in_a_new_batch_with_their_keys()
    {
        var (partnerId, _, portal, name) = TokenPagesTests.SignedInTenant("csv");

        portal.Get("deviceimport.aspx");
        portal.ClickWithFile("btnAction", "FileUpload1", "tokens.csv", System.Text.Encoding.UTF8.GetBytes($"serial,key\n{name}-1,{KeyHex}\n{name}-2,{KeyHex.ToLowerInvariant()}\n"), ("ddlImportFormat", "0"));
        Assert.EndsWith("/deviceimport2.aspx", portal.Url);

        // column 1 the serial number (0), column 2 the key in hex (1); the first line names the columns
        portal.Click("btnAction", ("ddl0", "0"), ("ddl1", "1"), ("chkFileHasHeaderRecord", "on"));
        Assert.EndsWith("/deviceimport3.aspx", portal.Url);
        portal.Click("btnAction", ("tbxAddtionalComments", "from " + name));
        Assert.EndsWith("/deviceimport4.aspx", portal.Url);
        Assert.Equal("2", portal.TextOf("lblDeviceRecordsAddedData"));

        // both tokens, time based (OTP type 1), with the key as the tenant keeps it (in clear), in one batch of the tenant
        Assert.Equal($"{name}-1\t1\t{KeyHex}\n{name}-2\t1\t{KeyHex}",
            PortalClient.Sql($"SELECT `Printed Serial Number`, `OTP Type`, `Secret Key` FROM `Device` WHERE `Partner Id`={partnerId} ORDER BY `Printed Serial Number`;"));
        string batchId = PortalClient.Sql($"SELECT `Id` FROM `Batch` WHERE `Partner Id`={partnerId} AND `Comments`='from {name}';");
        Assert.Equal("2", PortalClient.Sql($"SELECT COUNT(*) FROM `Device` WHERE `Batch Id`={batchId};"));

        // the batch's page lists them
        portal.Get("batches.aspx");
        portal.RaiseGridEvent("Edit", batchId);
        Assert.EndsWith("/batchdetail.aspx", portal.Url);
        Assert.Equal("2", portal.Value("tbxBatch_TotalData"));
        Assert.Equal(2, portal.GridKeys("Grid1").Length);
    }

    [Fact]
    public void Csv_file_with_a_bad_line_adds_nothing_and_logs_the_line()
    {
        var (partnerId, _, portal, name) = TokenPagesTests.SignedInTenant("csvbad");

        portal.Get("deviceimport.aspx");
        portal.ClickWithFile("btnAction", "FileUpload1", "tokens.csv", System.Text.Encoding.UTF8.GetBytes($"{name}-1,{KeyHex}\n{name}-2,nohex\n"), ("ddlImportFormat", "0"));
        portal.Click("btnAction", ("ddl0", "0"), ("ddl1", "1"));
        portal.Click("btnAction");

        Assert.Equal("0", portal.TextOf("lblDeviceRecordsAddedData"));
        Assert.Contains(name + "-2 The secret key is no hex", portal.PageText());
        Assert.Equal("0", PortalClient.Sql($"SELECT COUNT(*) FROM `Device` WHERE `Partner Id`={partnerId};"));
    }

    [Fact]
    public void Pskc_xml_file_imports_its_key_packages()
    {
        var (partnerId, _, portal, name) = TokenPagesTests.SignedInTenant("pskc");
        string pskc = $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<KeyContainer Version=""1.0"" xmlns=""urn:ietf:params:xml:ns:keyprov:pskc"">
  <KeyPackage>
    <DeviceInfo><Manufacturer>Manufacturer</Manufacturer><SerialNo>{name}</SerialNo></DeviceInfo>
    <Key Id=""12345678"" Algorithm=""urn:ietf:params:xml:ns:keyprov:pskc:hotp"">
      <AlgorithmParameters><ResponseFormat Length=""6"" Encoding=""DECIMAL""/></AlgorithmParameters>
      <Data><Secret><PlainValue>{KeyBase64}</PlainValue></Secret><Counter><PlainValue>0</PlainValue></Counter></Data>
    </Key>
  </KeyPackage>
</KeyContainer>";

        portal.Get("deviceimport.aspx");
        portal.ClickWithFile("btnAction", "FileUpload1", "tokens.xml", System.Text.Encoding.UTF8.GetBytes(pskc), ("ddlImportFormat", "1"));
        Assert.EndsWith("/deviceimport3.aspx", portal.Url);
        portal.Click("btnAction");

        Assert.Equal("1", portal.TextOf("lblDeviceRecordsAddedData"));
        Assert.Equal(KeyHex, PortalClient.Sql($"SELECT `Secret Key` FROM `Device` WHERE `Partner Id`={partnerId} AND `Printed Serial Number`='{name}';"));
    }

    [Fact]
    public void Matrix_card_file_imports_cards_that_the_print_pages_show()
    {
        var (partnerId, _, portal, name) = TokenPagesTests.SignedInTenant("matrix");

        portal.Get("deviceimport.aspx");
        portal.ClickWithFile("btnAction", "FileUpload1", "cards.csv", System.Text.Encoding.UTF8.GetBytes($"{name},11-12-13-21-22-23,2,3,AB\n"), ("ddlImportFormat", "2"));
        portal.Click("btnAction");
        Assert.EndsWith("/deviceimport3Matrix.aspx", portal.Url);
        portal.Click("btnAction");
        Assert.Equal("1", portal.TextOf("lblDeviceRecordsAddedData"));
        string card = PortalClient.Sql($"SELECT `Id` FROM `Device` WHERE `Partner Id`={partnerId} AND `Printed Serial Number`='{name}' AND `Device Type`=6 AND `MatrixRows`=2 AND `MatrixColumns`=3;");

        // the print page opens the card's window; the card shows its rows with their headers
        TokenPagesTests.ChooseToken(portal, int.Parse(card));
        portal.Get("CardPrintDetail.aspx");
        Assert.Equal(name, portal.Value("tbxSerialNumber"));
        portal.Click("btnAction");
        Assert.Contains("openCenteredWindow('carddetailprintit.aspx'", portal.Html);
        portal.Get("carddetailprintit.aspx");
        string text = portal.PageText();
        Assert.Contains("A 11 12 13", text);
        Assert.Contains("B 21 22 23", text);
    }

    [Fact]
    public void Matrix_card_print_window_shows_no_values_to_a_user_outside_the_admin_roles()
    {
        var (partnerId, adminId, portal, name) = TokenPagesTests.SignedInTenant("matrixrole");
        int card = int.Parse(PortalClient.Sql($@"INSERT INTO `Device` (`Partner Id`,`Serial Number`,`Printed Serial Number`,`Device Type`,`Status`,`MatrixRows`,`MatrixColumns`,`MatrixRowHeader`,`MatrixCardValue`)
            VALUES ({partnerId},0,'{name}',6,0,2,3,'AB','11-12-13-21-22-23');
            SELECT LAST_INSERT_ID();"));
        TokenPagesTests.ChooseToken(portal, card);

        // The same browser's session, now of a user without an administrator role (privilege "N"): the test module
        // builds the session anew when the hosted flag changes, and the card stays chosen in it.
        PortalClient.Sql($"UPDATE `PartnerUser` SET `Admin Privilege`='N' WHERE `Id`={adminId};");
        portal.WithHeader("X-Test-Hosted-Install", "1");
        portal.Get("carddetailprintit.aspx");

        Assert.DoesNotContain("11 12 13", portal.PageText());
        Assert.Contains("This card can not be printed here.", portal.PageText());
    }
}
