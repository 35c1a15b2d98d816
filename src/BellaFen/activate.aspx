<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Activate.aspx.cs" Inherits="BellaFen.Activate" %>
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
      <tr><td><asp:Label ID="lblAccountName" runat="server" /></td><td><asp:TextBox ID="tbxAccountName" runat="server" /></td></tr>
      <tr><td colspan="2"><asp:Label ID="lblDownloadInstructions" runat="server" />
        <a id="hplAndroid" runat="server" target="_blank"><asp:Label ID="lblInstructionsAndroid" runat="server" /></a>
        <a id="hpliOS" runat="server" target="_blank"><asp:Label ID="lblInstructionsiOS" runat="server" /></a></td></tr>
      <tr id="trShowInstantActivationLabel" runat="server" visible="false"><td colspan="2"><asp:Label ID="lblInstantActivation" runat="server" /></td></tr>
      <tr id="trShowInstantActivationLink" runat="server" visible="false"><td colspan="2"><asp:Label ID="lblInstantActivationLink" runat="server" />
        <asp:ImageButton ID="btnSendKeyCodeSMS" runat="server" ImageUrl="images/sms.png" OnClick="btnSendKeyCodeSMS_Click" />
        <asp:ImageButton ID="btnImageShowQRCode" runat="server" ImageUrl="images/qrcode.png" OnClick="btnShowQRCode_Click" /></td></tr>
      <tr id="trShowQRCode" runat="server" visible="false"><td colspan="2"><asp:Image ID="ImgQRCode" runat="server" /></td></tr>
      <tr id="trVerifyOtp" runat="server" visible="false"><td><asp:Label ID="lblOtp" runat="server" /></td><td><asp:TextBox ID="tbxOtp" runat="server" autocomplete="off" /></td></tr>
    </table>
    <asp:Button ID="btnVerify" runat="server" Visible="false" OnClick="btnVerify_Click" />
    <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
    <asp:Button ID="btnClose" runat="server" OnClick="btnClose_Click" />
    <asp:Button ID="btnResetPin" runat="server" OnClick="btnResetPin_Click" />
  </div>
  <div class="footer"><asp:Label ID="lblCopy" runat="server" /></div>
</form>
</body>
</html>
