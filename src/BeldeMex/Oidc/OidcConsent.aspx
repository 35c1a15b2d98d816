<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="OidcConsent.aspx.cs" Inherits="BeldeMex.Oidc.OidcConsent" %>
<!DOCTYPE html>
<html>
<head><title></title></head>
<body>
<form id="form1" runat="server">
  <h1><asp:Label ID="lblTitle" runat="server" /></h1>
  <p><asp:Label ID="lblInstructions" runat="server" /></p>
  <p><asp:Label ID="lblScopes" runat="server" /></p>
  <asp:Button ID="btnAllow" runat="server" OnClick="btnAllow_Click" />
  <asp:Button ID="btnDeny" runat="server" OnClick="btnDeny_Click" />
</form>
</body>
</html>
