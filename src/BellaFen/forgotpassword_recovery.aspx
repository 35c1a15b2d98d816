<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="forgotpassword_recovery.aspx.cs" Inherits="BellaFen.ForgotPasswordRecovery" %>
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
    <h1><asp:ImageButton ID="btnBack" runat="server" ImageUrl="images/back.png" OnClick="btnClose_Click" /> <asp:Label ID="lblPageHeader" runat="server" /></h1>
    <div id="divMessageBar" runat="server"><asp:PlaceHolder ID="phErrorMsgBox" runat="server" /></div>
    <table>
      <tr><td><asp:Label ID="lblNewPassword" runat="server" /></td><td><asp:TextBox ID="tbxNewPassword" runat="server" TextMode="Password" /></td></tr>
      <tr><td><asp:Label ID="lblConfirmPassword" runat="server" /></td><td><asp:TextBox ID="tbxConfirmPassword" runat="server" TextMode="Password" /></td></tr>
    </table>
    <asp:Button ID="btnSend" runat="server" OnClick="btnSend_Click" />
    <asp:Button ID="btnClose" runat="server" Visible="false" OnClick="btnClose_Click" />
  </div>
  <div class="footer"><asp:Label ID="lblCopy" runat="server" /></div>
</form>
</body>
</html>
