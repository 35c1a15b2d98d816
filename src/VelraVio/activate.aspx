<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Activate.aspx.cs" Inherits="VelraVio.Activate" %>
<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<head id="Head1" runat="server">
    <meta charset="utf-8" />
    <title></title>
    <link rel="stylesheet" href="styles/portal.css" />
    <script type="text/javascript" src="scripts/portal.js"></script>
    <script type="text/javascript">
        // FIDO2 enrolment: a session of the activation (the page method), then the 003 API's attestation through the site's api/ proxy.
        function enrollFido() {
            var request = new XMLHttpRequest();
            request.open('POST', 'activate.aspx/CreateFidoServerSessionToken');
            request.setRequestHeader('Content-Type', 'application/json; charset=utf-8');
            request.onload = function () {
                var token = JSON.parse(request.responseText).d;
                var options = new XMLHttpRequest();
                options.open('POST', 'api/fido/v2/attestation/options');
                options.setRequestHeader('Content-Type', 'application/json');
                options.setRequestHeader('Authorization', 'Bearer ' + token);
                options.onload = function () {
                    document.getElementById('lblErrorMsgBoxLabel').textContent = options.status == 200 ? '' : options.responseText;
                };
                options.send(JSON.stringify({ tokenType: <%= GetFidoTokenType() %> }));
            };
            request.send('{}');
            return false;
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePartialRendering="false" />
        <h1><asp:Label ID="lblpdivGeneralInfo" runat="server" /></h1>
        <asp:PlaceHolder ID="phErrorMsgBox" runat="server" />
        <asp:PlaceHolder ID="PlaceHolder1" runat="server" />
        <table id="tblActivateFields" runat="server" class="form">
            <tr>
                <td><asp:Label ID="lblDeviceActivationId" runat="server" /></td>
                <td><asp:TextBox ID="tbxDeviceActivationId" runat="server" /></td>
            </tr>
            <tr id="trShowDeviceType" runat="server">
                <td><asp:Label ID="lblDeviceType" runat="server" /></td>
                <td><asp:TextBox ID="tbxDeviceType" runat="server" ReadOnly="true" /></td>
            </tr>
            <tr id="trShowAccountName" runat="server">
                <td><asp:Label ID="lblAccountName" runat="server" /></td>
                <td><asp:TextBox ID="tbxAccountName" runat="server" /></td>
            </tr>
            <tr id="trShowCapcha" runat="server">
                <td colspan="2"><div class="g-recaptcha" data-sitekey="<%= RecaptchaPublicKey %>"></div></td>
            </tr>
            <tr id="trShowMobileLinks" runat="server">
                <td colspan="2"><asp:Image ID="ImgQRCode" runat="server" AlternateText="QR" /></td>
            </tr>
            <tr id="trVerifyOtp" runat="server">
                <td><asp:Label ID="lblOtp" runat="server" /></td>
                <td><asp:TextBox ID="tbxOtp" runat="server" autocomplete="off" /> <asp:Button ID="btnVerify" runat="server" OnClick="btnVerify_Click" /></td>
            </tr>
        </table>
        <p><asp:Label ID="lblFidoEnrollMessage" runat="server" /> <span id="lblErrorMsgBoxLabel" runat="server"></span></p>
        <p><asp:Button ID="btnEnroll" runat="server" OnClientClick="return enrollFido();" /> <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" /></p>
        <p class="login-footer"><asp:Label ID="lblCopy" runat="server" /></p>
    </form>
</body>
</html>
