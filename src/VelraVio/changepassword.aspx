<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ChangePassword.aspx.cs" Inherits="VelraVio.ChangePassword" %>
<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<head id="Head1" runat="server">
    <meta charset="utf-8" />
    <title></title>
    <link rel="stylesheet" href="styles/portal.css" />
    <script type="text/javascript" src="scripts/portal.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:PlaceHolder ID="PlaceHolder1" runat="server" />
        <table class="form">
            <tr><td><asp:Label ID="lblCurrentPassword" runat="server" /></td><td><asp:TextBox ID="tbxCurrentPassword" runat="server" TextMode="Password" /></td></tr>
            <tr><td><asp:Label ID="lblNewPassword" runat="server" /></td><td><asp:TextBox ID="tbxNewPassword" runat="server" TextMode="Password" /></td></tr>
            <tr><td><asp:Label ID="lblConfirmPassword" runat="server" /></td><td><asp:TextBox ID="tbxConfirmPassword" runat="server" TextMode="Password" /></td></tr>
        </table>
        <p><asp:Button ID="btnSend" runat="server" OnClick="btnSend_Click" /> <asp:Button ID="btnClose" runat="server" OnClick="btnClose_Click" /></p>
    </form>
</body>
</html>
