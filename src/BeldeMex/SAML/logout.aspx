<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="logout.aspx.cs" Inherits="BeldeMex.SAML.Logout" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><title></title></head>
<body>
<form id="form1" runat="server">
  <img id="ssologo" runat="server" src="../images/blank.png" alt="" />
  <p>You have been logged out.</p>
  <div><asp:Label ID="lblCopy" runat="server" /></div>
</form>
</body>
</html>
