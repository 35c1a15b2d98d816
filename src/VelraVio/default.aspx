<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="default.aspx.cs" Inherits="VelraVio._default" %>
<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<head runat="server">
    <meta charset="utf-8" />
    <title></title>
    <link rel="stylesheet" href="styles/portal.css" />
    <script type="text/javascript" src="scripts/portal.js"></script>
    <script type="text/javascript">
        // The second factor's page methods (default.aspx/METHOD, JSON); each answers JSON with a code and a message.
        function callPageMethod(method, data, done) {
            var request = new XMLHttpRequest();
            request.open('POST', 'default.aspx/' + method);
            request.setRequestHeader('Content-Type', 'application/json; charset=utf-8');
            request.onload = function () {
                var answer = JSON.parse(request.responseText).d;
                done(answer && answer.charAt(0) == '{' ? JSON.parse(answer) : answer);
            };
            request.send(JSON.stringify(data || {}));
        }
        function showLoginMessage(reply) {
            document.getElementById('loginMessage').textContent = reply.errorMessage || '';
        }
        // A one-time code by SMS (0), e-mail (1) or voice call (2).
        function sendOtp(deliveryMethod) {
            callPageMethod('SendOtpMethod', { deliveryMethod: deliveryMethod }, showLoginMessage);
            return false;
        }
        // A push by SMS question (0), to the app (2) or by voice call (4); then the page asks until it is answered.
        function sendPush(deliveryMethod) {
            callPageMethod('SendPushMethod', { deliveryMethod: deliveryMethod }, function (reply) {
                showLoginMessage(reply);
                document.getElementById('btnCancelPush').style.display = '';
                window.pushTimer = setInterval(checkPush, 2000);
            });
            return false;
        }
        function checkPush() {
            callPageMethod('CheckPushStatusMethod', {}, function (reply) {
                showLoginMessage(reply);
                if (reply.errorCode == 0) {
                    clearInterval(window.pushTimer);
                    window.location.href = 'home.aspx';
                } else if (reply.errorCode != 9118) {
                    clearInterval(window.pushTimer);
                }
            });
        }
        function cancelPush() {
            clearInterval(window.pushTimer);
            callPageMethod('CancelPushMethod', {}, showLoginMessage);
            document.getElementById('btnCancelPush').style.display = 'none';
            return false;
        }
        // The FIDO key: a session token of the FIDO door (Fido/server.aspx), which signs the key's challenge.
        function useFidoToken() {
            callPageMethod('CreateFidoServerSessionToken', {}, function (token) {
                window.fidoSessionToken = token;
                document.getElementById('loginMessage').textContent = token ? '' : 'No FIDO session.';
            });
            return false;
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <div class="login">
            <h1>SyleLio ID</h1>
            <asp:PlaceHolder ID="phErrorMsgBox" runat="server" />
            <div id="loginMessage"></div>
            <table>
                <tr>
                    <td><asp:Label ID="lblDomain" runat="server" AssociatedControlID="tbxDomain_Name" /></td>
                    <td><asp:TextBox ID="tbxDomain_Name" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblUser_Name" runat="server" AssociatedControlID="tbxUser_Name" /></td>
                    <td><asp:TextBox ID="tbxUser_Name" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblPassword" runat="server" AssociatedControlID="tbxPassword" /></td>
                    <td><asp:TextBox ID="tbxPassword" runat="server" TextMode="Password" /></td>
                </tr>
                <tr id="OtpOptions" runat="server">
                    <td><asp:Label ID="lblOTP" runat="server" AssociatedControlID="tbxOTP" /></td>
                    <td>
                        <asp:TextBox ID="tbxOTP" runat="server" autocomplete="off" />
                        <asp:Button ID="btnVerifyOtp" runat="server" OnClick="btnLogin_Click" />
                    </td>
                </tr>
                <tr id="AuthOptions" runat="server">
                    <td><asp:Label ID="lblAuthOptions" runat="server" /></td>
                    <td>
                        <asp:ImageButton ID="btTapAuthPush" runat="server" ImageUrl="images/icons-mini/push_app.png" OnClientClick="return sendPush(2);" />
                        <asp:ImageButton ID="btSMSPush" runat="server" ImageUrl="images/icons-mini/push_sms.png" OnClientClick="return sendPush(0);" />
                        <asp:ImageButton ID="btVoicePush" runat="server" ImageUrl="images/icons-mini/push_voice.png" OnClientClick="return sendPush(4);" />
                        <asp:ImageButton ID="btnSendSMSOTP" runat="server" ImageUrl="images/icons-mini/otp_sms.png" OnClientClick="return sendOtp(0);" />
                        <asp:ImageButton ID="btnSendVoiceOTP" runat="server" ImageUrl="images/icons-mini/otp_voice.png" OnClientClick="return sendOtp(2);" />
                        <asp:ImageButton ID="btnEMailOTP" runat="server" ImageUrl="images/icons-mini/otp_email.png" OnClientClick="return sendOtp(1);" />
                    </td>
                </tr>
            </table>
            <span id="ticker" style="visibility:hidden"></span>
            <p>
                <asp:Button ID="btnLogin" runat="server" OnClick="btnLogin_Click" />
                <asp:Button ID="btnCancel2FA" runat="server" OnClick="btnCancel2FA_Click" />
                <input type="button" id="btnUseFidoToken" runat="server" onclick="useFidoToken();" />
                <input type="button" id="btnCancelPush" runat="server" onclick="cancelPush();" style="display:none" />
            </p>
            <p><asp:CheckBox ID="chkAlwaysUseFidoSecurityKey" runat="server" AutoPostBack="true" OnCheckedChanged="chkAlwaysUseFidoSecurityKey_CheckedChanged" /></p>
            <p><asp:LinkButton ID="hplForgotPassword" runat="server" OnClick="hplForgotPassword_Click" /></p>
            <p class="login-footer"><asp:Label ID="lblCopy" runat="server" /> | <asp:LinkButton ID="hplTerms" runat="server" OnClick="hplTerms_Click" /></p>
        </div>
    </form>
</body>
</html>
