<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SSOLogin.aspx.cs" Inherits="BeldeMex.mobile.SSOLogin" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
  <title></title>
  <meta name="viewport" content="width=device-width, initial-scale=1" />
  <script type="text/javascript" src="../scripts/sso.js"></script>
</head>
<body>
<form id="form1" runat="server">
  <img id="ssologo" runat="server" src="../images/blank.png" alt="" />
  <div id="messages"><asp:PlaceHolder ID="phErrorMsgBox" runat="server" /></div>
  <div><asp:Label ID="lblDomain" runat="server" AssociatedControlID="tbxDomain" Text="Domain" /> <asp:TextBox ID="tbxDomain" runat="server" /></div>
  <div><asp:Label ID="lblUser_Name" runat="server" AssociatedControlID="tbxUser_Name" /> <asp:TextBox ID="tbxUser_Name" runat="server" /></div>
  <div id="ValidatePassword" runat="server"><asp:Label ID="lblPassword" runat="server" AssociatedControlID="tbxPassword" /> <asp:TextBox ID="tbxPassword" runat="server" TextMode="Password" /></div>
  <div id="ValidateTwoFactor" runat="server" visible="false">
    <asp:Label ID="lblOTP" runat="server" AssociatedControlID="tbxOTPPassword" /> <asp:TextBox ID="tbxOTPPassword" runat="server" autocomplete="off" />
    <div>
      <asp:ImageButton ID="btTapAuthPush" runat="server" ImageUrl="../images/blank.png" OnClientClick="return sendPush(2);" />
      <asp:ImageButton ID="btSMSPush" runat="server" ImageUrl="../images/blank.png" OnClientClick="return sendPush(0);" />
      <asp:ImageButton ID="btVoicePush" runat="server" ImageUrl="../images/blank.png" OnClientClick="return sendPush(4);" />
      <asp:ImageButton ID="btnSendSMSOTP" runat="server" ImageUrl="../images/blank.png" OnClick="SendSMS_Click" />
      <asp:ImageButton ID="btnSendVoiceOTP" runat="server" ImageUrl="../images/blank.png" OnClick="SendVoice_Click" />
      <asp:ImageButton ID="btnEMailOTP" runat="server" ImageUrl="../images/blank.png" OnClick="SendEmail_Click" />
    </div>
  </div>
  <asp:Label ID="lblInstructions" runat="server" />
  <asp:PlaceHolder ID="PlaceHolder1" runat="server" />
  <asp:Button ID="btnLogin" runat="server" Text="Log in" OnClick="btnLogin_Click" />
  <input id="btnUseFidoToken" runat="server" type="button" onclick="useFidoKey();" />
  <input id="btnCancelPush" runat="server" type="button" onclick="cancelPush();" />
  <asp:CheckBox ID="chkAlwaysUseFidoSecurityKey" runat="server" />
  <asp:LinkButton ID="btnForgot" runat="server" OnClick="btnForgot_Click" />
  <div><asp:Label ID="lblCopy" runat="server" /> <asp:Label ID="lblBuildDate" runat="server" /></div>
</form>
<%= SsoBody %><%= SsoPost %>
</body>
</html>
