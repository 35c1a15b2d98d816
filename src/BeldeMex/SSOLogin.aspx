<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SsoLogin.aspx.cs" Inherits="BeldeMex.SsoLogin" %>
<!DOCTYPE html>
<html>
<head id="Head2" runat="server">
  <title></title>
  <script type="text/javascript" src="scripts/sso.js"></script>
</head>
<body>
<form id="form1" runat="server">
  <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePageMethods="true" />
  <img id="ssologo" runat="server" src="images/blank.png" alt="" />
  <table>
    <tr><td id="tdLoginHeader" runat="server" colspan="2"></td></tr>
  </table>
  <div id="divMessageBar" runat="server"><div id="messages"><asp:PlaceHolder ID="phErrorMsgBox" runat="server" /></div></div>
  <table>
    <tr><td><asp:Label ID="lblDomain" runat="server" AssociatedControlID="tbxDomain" Text="Domain" /></td><td><asp:TextBox ID="tbxDomain" runat="server" /></td></tr>
    <tr><td><asp:Label ID="lblUser_Name" runat="server" AssociatedControlID="tbxUser_Name" /></td><td><asp:TextBox ID="tbxUser_Name" runat="server" /></td></tr>
    <tr id="ValidatePassword" runat="server"><td><asp:Label ID="lblPassword" runat="server" AssociatedControlID="tbxPassword" /></td><td><asp:TextBox ID="tbxPassword" runat="server" TextMode="Password" /></td></tr>
    <tr id="ValidateTwoFactor" runat="server" visible="false"><td><asp:Label ID="lblOTP" runat="server" AssociatedControlID="tbxOTPPassword" /></td><td><asp:TextBox ID="tbxOTPPassword" runat="server" autocomplete="off" /></td></tr>
    <tr id="AuthOptions" runat="server" visible="false">
      <td><asp:Label ID="lblAuthOptions" runat="server" /></td>
      <td>
        <asp:ImageButton ID="btTapAuthPush" runat="server" ImageUrl="images/blank.png" OnClientClick="return sendPush(2);" />
        <asp:ImageButton ID="btSMSPush" runat="server" ImageUrl="images/blank.png" OnClientClick="return sendPush(0);" />
        <asp:ImageButton ID="btVoicePush" runat="server" ImageUrl="images/blank.png" OnClientClick="return sendPush(4);" />
        <asp:ImageButton ID="btnSendSMSOTP" runat="server" ImageUrl="images/blank.png" OnClick="SendSMS_Click" />
        <asp:ImageButton ID="btnSendVoiceOTP" runat="server" ImageUrl="images/blank.png" OnClick="SendVoice_Click" />
        <asp:ImageButton ID="btnEMailOTP" runat="server" ImageUrl="images/blank.png" OnClick="SendEmail_Click" />
      </td>
    </tr>
  </table>
  <asp:Label ID="lblInstructions" runat="server" />
  <asp:Button ID="btnLogin" runat="server" Text="Log in" OnClick="btnLogin_Click" />
  <input id="btnUseFidoToken" runat="server" type="button" onclick="useFidoKey();" />
  <input id="btnCancelPush" runat="server" type="button" onclick="cancelPush();" />
  <asp:CheckBox ID="chkAlwaysUseFidoSecurityKey" runat="server" AutoPostBack="true" OnCheckedChanged="chkAlwaysUseFidoSecurityKey_CheckedChanged" />
  <asp:LinkButton ID="btnForgot" runat="server" OnClick="btnForgot_Click" />
  <div><asp:Label ID="lblCopy" runat="server" /> <asp:Label ID="lblBuildDate" runat="server" /></div>
</form>
<%= SsoBody %><%= SsoPost %>
</body>
</html>
