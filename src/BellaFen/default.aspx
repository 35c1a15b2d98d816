<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="_default.aspx.cs" Inherits="BellaFen._default" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <title></title>
  <link id="PageTitleIcon" runat="server" rel="icon" href="" />
  <link rel="stylesheet" href="styles/site.css" />
  <script type="text/javascript" src="scripts/fido.js"></script>
</head>
<body>
<form id="form1" runat="server">
  <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePageMethods="true" />
  <div class="left"><asp:Label ID="lblLeftContent" runat="server" /></div>
  <div class="main">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <div id="divMessageBar" runat="server"><asp:PlaceHolder ID="phErrorMsgBox" runat="server" /></div>
    <table>
      <tr><td><asp:Label ID="lblDomain" runat="server" AssociatedControlID="tbxDomain_Name" /></td><td><asp:TextBox ID="tbxDomain_Name" runat="server" /></td></tr>
      <tr><td><asp:Label ID="lblUser_Name" runat="server" AssociatedControlID="tbxUser_Name" Text="Username" /></td><td><asp:TextBox ID="tbxUser_Name" runat="server" /></td></tr>
      <tr><td><asp:Label ID="lblPassword" runat="server" AssociatedControlID="tbxPassword" /></td><td><asp:TextBox ID="tbxPassword" runat="server" TextMode="Password" /></td></tr>
      <tr id="OtpOptions" runat="server" visible="false">
        <td><asp:Label ID="lblOTP" runat="server" AssociatedControlID="tbxOTP" /></td>
        <td>
          <asp:TextBox ID="tbxOTP" runat="server" autocomplete="off" />
          <asp:ImageButton ID="btPush" runat="server" ImageUrl="images/push.png" OnClick="btPush_Click" />
          <asp:ImageButton ID="btSMSPush" runat="server" ImageUrl="images/smspush.png" OnClick="btSMSPush_Click" />
          <asp:ImageButton ID="btVoicePush" runat="server" ImageUrl="images/voicepush.png" OnClick="btVoicePush_Click" />
          <asp:ImageButton ID="btnSendSMSOTP" runat="server" ImageUrl="images/sms.png" OnClick="btSendSMSOTP_Click" />
          <asp:ImageButton ID="btnSendVoiceOTP" runat="server" ImageUrl="images/voice.png" OnClick="btSendVoiceOTP_Click" />
          <asp:ImageButton ID="btnEMailOTP" runat="server" ImageUrl="images/email.png" OnClick="btEMailOTP_Click" />
        </td>
      </tr>
    </table>
    <asp:Label ID="lblSystemStatus" runat="server" />
    <asp:Button ID="btnLogin" runat="server" OnClick="btnLogin_Click" />
    <input id="btnUseFidoToken" runat="server" type="button" onclick="signInWithFidoKey('default.aspx');" />
    <asp:CheckBox ID="chkAlwaysUseFidoSecurityKey" runat="server" AutoPostBack="true" OnCheckedChanged="chkAlwaysUseFidoSecurityKey_CheckedChanged" />
    <asp:LinkButton ID="hplForgotPassword" runat="server" OnClick="hplForgotPassword_Click" />
  </div>
  <div class="footer"><asp:Label ID="lblCopy" runat="server" /></div>
</form>
</body>
</html>
