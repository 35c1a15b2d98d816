<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SyleLioChangePassword.aspx.cs" Inherits="BeldeMex.SyleLioChangePassword" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
  <title></title>
</head>
<body>
<form id="form1" runat="server">
  <img id="ssologo" runat="server" src="images/blank.png" alt="" />
  <div id="divMessageBar" runat="server"><asp:PlaceHolder ID="phErrorMsgBox" runat="server" /></div>
  <table>
    <tr><td><asp:Label ID="lblUser_Name" runat="server" AssociatedControlID="tbxUser_Name" Text="Username" /></td><td><asp:TextBox ID="tbxUser_Name" runat="server" Enabled="false" /></td></tr>
    <tr><td><asp:Label ID="lblPassword" runat="server" AssociatedControlID="tbxPassword" /></td><td><asp:TextBox ID="tbxPassword" runat="server" TextMode="Password" /></td></tr>
    <tr><td><asp:Label ID="lblNewPassword" runat="server" AssociatedControlID="tbxNewPassword" /></td><td><asp:TextBox ID="tbxNewPassword" runat="server" TextMode="Password" /></td></tr>
    <tr><td><asp:Label ID="lblConfirmPassword" runat="server" AssociatedControlID="tbxConfirmPassword" /></td><td><asp:TextBox ID="tbxConfirmPassword" runat="server" TextMode="Password" /></td></tr>
    <tr style="display:none"><td><asp:Label ID="lblOTP" runat="server" AssociatedControlID="tbxOTPPassword" /></td><td><asp:TextBox ID="tbxOTPPassword" runat="server" /></td></tr>
  </table>
  <asp:Label ID="lblInstructions" runat="server" />
  <asp:Button ID="btnLogin" runat="server" OnClick="btnLogin_Click" />
  <asp:Button ID="btnCancel" runat="server" OnClick="btnCancel_Click" />
  <div><asp:Label ID="lblCopy" runat="server" /> <asp:Label ID="lblBuildDate" runat="server" /></div>
</form>
</body>
</html>
