<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ChangePasswordOtp.aspx.cs" Inherits="BellaFen.ChangePasswordOtp" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
  <title></title>
  <link id="PageTitleIcon" runat="server" rel="icon" href="" />
  <link rel="stylesheet" href="styles/site.css" />
</head>
<body>
<form id="form1" runat="server">
  <div class="left"><asp:Label ID="lblLeftContent" runat="server" /></div>
  <div class="main">
    <h1><asp:ImageButton ID="btnBack" runat="server" ImageUrl="images/back.png" OnClick="btnBack_Click" /> <asp:Label ID="lblPageHeader" runat="server" /></h1>
    <div id="divMessageBar" runat="server"><asp:PlaceHolder ID="phErrorMsgBox" runat="server" /></div>
    <table>
      <tr><td><asp:Label ID="lblLogin_Name" runat="server" /></td><td><asp:TextBox ID="tbxLogin_NameData" runat="server" /></td></tr>
      <tr><td><asp:Label ID="lblNewPassword" runat="server" /></td><td><asp:TextBox ID="tbxNewPassword" runat="server" TextMode="Password" /></td></tr>
      <tr><td><asp:Label ID="lblConfirmPassword" runat="server" /></td><td><asp:TextBox ID="tbxConfirmPassword" runat="server" TextMode="Password" /></td></tr>
      <tr id="trVerifyOtp" runat="server"><td><asp:Label ID="lblOtp" runat="server" /></td><td><asp:TextBox ID="tbxOtp" runat="server" autocomplete="off" /></td></tr>
    </table>
    <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
    <asp:Button ID="btnClose" runat="server" Visible="false" OnClick="btnClose_Click" />
  </div>
  <div class="footer"><asp:Label ID="lblCopy" runat="server" /></div>
</form>
</body>
</html>
