<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Register.aspx.cs" Inherits="BellaFen.Register" %>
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
      <tr><td><asp:Label ID="lblDeviceActivationId" runat="server" /></td><td><asp:TextBox ID="tbxDeviceActivationId" runat="server" /></td></tr>
      <tr><td><asp:Label ID="lblLogin_Name" runat="server" /></td><td><asp:TextBox ID="tbxLogin_NameData" runat="server" /></td></tr>
      <tr id="trVerifyOtp" runat="server"><td><asp:Label ID="lblOtp" runat="server" /></td><td><asp:TextBox ID="tbxOtp" runat="server" autocomplete="off" /> <asp:TextBox ID="tbxOtp2" runat="server" autocomplete="off" /></td></tr>
      <tr><td><asp:Label ID="lblFirst_Name" runat="server" /></td><td><asp:TextBox ID="tbxFirst_NameData" runat="server" /></td></tr>
      <tr><td><asp:Label ID="lblLast_Name" runat="server" /></td><td><asp:TextBox ID="tbxLast_NameData" runat="server" /></td></tr>
      <tr><td><asp:Label ID="lblEmail" runat="server" /></td><td><asp:TextBox ID="tbxEmailData" runat="server" /></td></tr>
      <tr><td><asp:Label ID="lblCellPhone" runat="server" /></td><td><asp:TextBox ID="tbxCellPhone" runat="server" /></td></tr>
    </table>
    <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
    <asp:Button ID="btnClose" runat="server" OnClick="btnClose_Click" />
  </div>
  <div class="footer"><asp:Label ID="lblCopy" runat="server" /></div>
</form>
</body>
</html>
