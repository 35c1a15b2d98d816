<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="siteterms.aspx.cs" Inherits="VelraVio.SiteTerms" %>
<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<head runat="server">
    <meta charset="utf-8" />
    <title></title>
    <link rel="stylesheet" href="styles/portal.css" />
    <script type="text/javascript" src="scripts/portal.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:HiddenField ID="hfTerms" runat="server" />
        <div id="terms" class="terms"></div>
        <script type="text/javascript">
            // The terms (HTML) the page holds in hfTerms.
            document.getElementById('terms').innerHTML = document.getElementById('hfTerms').value;
        </script>
        <p><asp:CheckBox ID="chkboxAgreeToTerms" runat="server" AutoPostBack="true" OnCheckedChanged="chkboxAgreeToTerms_CheckedChanged" /> <asp:Label ID="lblAgreetoTermsOfUse" runat="server" AssociatedControlID="chkboxAgreeToTerms" Text="I agree to the terms of use." /></p>
        <p><asp:Button ID="btnConfirmLicenseAcknowledgment" runat="server" Text="Confirm" OnClick="btnConfirmLicenseAcknowledgment_Click" /> <asp:Button ID="btnDownload" runat="server" Text="Download" OnClick="btnDownload_Click" /></p>
    </form>
</body>
</html>
