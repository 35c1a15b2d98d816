<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SyncToken.aspx.cs" Inherits="BellaFen.SyncToken" %>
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
      <tr><td><asp:Label ID="lblConfirmOtp" runat="server" /></td><td><asp:TextBox ID="tbxConfirmOtp" runat="server" autocomplete="off" /></td></tr>
      <tr><td><asp:Label ID="lblConfirmOtp2" runat="server" /></td><td><asp:TextBox ID="tbxConfirmOtp2" runat="server" autocomplete="off" /></td></tr>
      <tr><td><asp:Label ID="lblSyncWindow" runat="server" /></td><td><asp:TextBox ID="tbxSyncWindow" runat="server" /></td></tr>
    </table>
    <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
    <asp:Button ID="btnClose" runat="server" OnClick="btnActionClose_Click" />
  </div>
  <div class="footer"><asp:Label ID="lblCopy" runat="server" /></div>
</form>
</body>
</html>
