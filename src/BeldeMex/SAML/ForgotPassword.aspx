<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="../SyleLioForgotPassword.aspx.cs" Inherits="BeldeMex.SyleLioForgotPassword" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
  <title></title>
  <link id="PageTitleIcon" runat="server" rel="icon" href="" />
</head>
<body>
<form id="form2" runat="server">
  <img id="ssologo" runat="server" src="../images/blank.png" alt="" />
  <div id="divMessageBar" runat="server"><asp:PlaceHolder ID="phErrorMsgBox" runat="server" /></div>
  <asp:Label ID="lblInstructions" runat="server" />
  <table>
    <tr><td><asp:Label ID="lblDomain" runat="server" AssociatedControlID="tbxDomain" /></td><td><asp:TextBox ID="tbxDomain" runat="server" /></td></tr>
    <tr><td><asp:Label ID="lblEmail_Name" runat="server" AssociatedControlID="tbxEmail_Name" /></td><td><asp:TextBox ID="tbxEmail_Name" runat="server" /></td></tr>
  </table>
  <asp:Button ID="btnLogin" runat="server" OnClick="btnLogin_Click" />
  <div><asp:Label ID="lblCopy" runat="server" /></div>
</form>
</body>
</html>
