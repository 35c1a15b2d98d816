<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="ClientSettings.aspx.cs" Inherits="VelraVio.ClientSettings" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h2><asp:Label ID="lblPageHeader" runat="server" /></h2>
    <p>
        <asp:LinkButton ID="btlSave" runat="server" OnClick="btnAction_Click" /> |
        <asp:LinkButton ID="btlClose" runat="server" OnClick="btnAction_Close" />
    </p>
    <fieldset>
        <legend><asp:Label ID="lblpdivAccountLimits" runat="server" /></legend>
        <table>
            <tr><td><asp:Label ID="lblMax_Users" runat="server" /></td><td><asp:TextBox ID="tbxMax_UsersData" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblMax_Devices" runat="server" /></td><td><asp:TextBox ID="tbxMax_DevicesData" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblExpiration_Date" runat="server" /></td><td><eo:DatePicker ID="dtPickerStart" runat="server" OnSelectionChanged="dtPickerStart_SelectionChanged" /></td></tr>
        </table>
    </fieldset>
    <fieldset>
        <legend><asp:Label ID="lblpdivCulureTimeZone" runat="server" /></legend>
        <table>
            <tr><td><asp:Label ID="lblTimeZone" runat="server" /></td><td><asp:DropDownList ID="ddlTimeZone" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblCulture" runat="server" /></td><td><asp:TextBox ID="tbxCulture" runat="server" ReadOnly="true" /></td></tr>
        </table>
    </fieldset>
    <fieldset>
        <legend><asp:Label ID="lpdivSecuritySettings" runat="server" /></legend>
        <table>
            <tr><td><asp:Label ID="lblMaxFailedUsernamePasswordLoginAttempts" runat="server" /></td><td><asp:TextBox ID="tbxMaxFailedUsernamePasswordLoginAttempts" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblMax_User_Failed_Logins" runat="server" /></td><td><asp:TextBox ID="tbxMax_User_Failed_LoginsData" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblPasswordExpirationDays" runat="server" /></td><td><asp:DropDownList ID="ddlPasswordExpirationDays" runat="server" /></td></tr>
        </table>
    </fieldset>
    <fieldset>
        <legend><asp:Label ID="lpdivOTPLifetime" runat="server" /></legend>
        <table>
            <tr><td><asp:Label ID="lblSMSOTPTime" runat="server" /></td><td><asp:Label ID="lblSMSOTPTimeHours" runat="server" /> <asp:DropDownList ID="ddlSMSOTPTimeHours" runat="server" /> <asp:Label ID="lblSMSOTPTimeMins" runat="server" /> <asp:DropDownList ID="ddlSMSOTPTimeMins" runat="server" /> <asp:Label ID="lblSMSOTPTimeSecs" runat="server" /> <asp:DropDownList ID="ddlSMSOTPTimeSecs" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblEmailOTPTime" runat="server" /></td><td><asp:Label ID="lblEmailOTPTimeHours" runat="server" /> <asp:DropDownList ID="ddlEmailOTPTimeHours" runat="server" /> <asp:Label ID="lblEmailOTPTimeMins" runat="server" /> <asp:DropDownList ID="ddlEmailOTPTimeMins" runat="server" /> <asp:Label ID="lblEmailOTPTimeSecs" runat="server" /> <asp:DropDownList ID="ddlEmailOTPTimeSecs" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblTempOTPTime" runat="server" /></td><td><asp:Label ID="lblTempOTPTimeHours" runat="server" /> <asp:DropDownList ID="ddlTempOTPTimeHours" runat="server" /> <asp:Label ID="lblTempOTPTimeMin" runat="server" /> <asp:DropDownList ID="ddlTempOTPTimeMins" runat="server" /> <asp:Label ID="lblTempOTPTimeSecs" runat="server" /> <asp:DropDownList ID="ddlTempOTPTimeSecs" runat="server" /></td></tr>
        </table>
    </fieldset>
    <fieldset>
        <legend><asp:Label ID="lpdivFirstFactorAuth" runat="server" /></legend>
        <table>
            <tr><td><asp:Label ID="lblUserAuth" runat="server" /></td><td><asp:DropDownList ID="ddlUserAuthType" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlUserAuthType_SelectedIndexChanged" /></td></tr>
            <tr id="trEndpoint1" runat="server"><td colspan="2"><asp:Label ID="lblUserAuthEndPoint" runat="server" /></td></tr>
            <tr id="trEndpoint2" runat="server"><td colspan="2"><asp:TextBox ID="tbxUserAuthEndPoint" runat="server" Columns="60" />
                <asp:ImageButton ID="ImageCheckAuthDir" runat="server" ImageUrl="images/icons-mini/check.png" AlternateText="Check" OnClick="ImageCheckAuthDir_Click" /></td></tr>
        </table>
    </fieldset>
    <fieldset>
        <legend><asp:Label ID="lpdivFido2Settings" runat="server" /></legend>
        <table>
            <tr><td><asp:Label ID="lblFidoPasswordlessEnabled" runat="server" /></td><td><asp:CheckBox ID="chkFidoPasswordlessEnabled" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblFidoSecondFactorEnabled" runat="server" /></td><td><asp:CheckBox ID="chkFidoSecondFactorEnabled" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblAllowAdminsToActivateFido2Tokens" runat="server" /></td><td><asp:CheckBox ID="chkAllowAdminsToActivateFido2Tokens" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblFido2AllowTemporaryOTP" runat="server" /></td><td><asp:CheckBox ID="chkFido2AllowTemporaryOTP" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblFido2DefaultSendOtpLength" runat="server" /></td><td><asp:DropDownList ID="ddlFido2DefaultSendOtpLength" runat="server" /></td></tr>
        </table>
    </fieldset>
    <fieldset>
        <legend><asp:Label ID="lpdivTokenManagement" runat="server" /></legend>
        <table>
            <tr><td><asp:Label ID="lblAlwaysAllowMobileTokenResets" runat="server" /></td><td><asp:CheckBox ID="chkAlwaysAllowMobileTokenResets" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblDefaultTokenExpirationDays" runat="server" /></td><td><asp:TextBox ID="tbxDefaultTokenExpirationDays" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblDefaultTotpTokenDriftUnits" runat="server" /></td><td><asp:TextBox ID="tbxDefaultTotpTokenDriftUnits" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblMobileProvisioningIssuer" runat="server" /></td><td><asp:TextBox ID="tbxMobileProvisioningIssuer" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblExceedTokenUsesWarningOnly" runat="server" /></td><td><asp:CheckBox ID="chkExceedTokenUsesWarningOnly" runat="server" /></td></tr>
        </table>
    </fieldset>
    <fieldset>
        <legend><asp:Label ID="lpdivUserAuthSettings" runat="server" /></legend>
        <table>
            <tr><td><asp:Label ID="lblAllowLoginEmailName" runat="server" /></td><td><asp:CheckBox ID="chkAllowLoginEmailName" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblAllowLoginSsoName" runat="server" /></td><td><asp:CheckBox ID="chkAllowLoginSsoName" runat="server" /></td></tr>
        </table>
    </fieldset>
    <fieldset>
        <legend><asp:Label ID="lpdivPinManagement" runat="server" /></legend>
        <table>
            <tr><td><asp:Label ID="lblAllowVpnPinReset" runat="server" /></td><td><asp:CheckBox ID="chkAllowVpnPinReset" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblAllowVpnPinAllowAlpha" runat="server" /></td><td><asp:CheckBox ID="chkAllowVpnPinAllowAlpha" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblAllowVpnPinResetPinLength" runat="server" /></td><td><asp:DropDownList ID="ddlAllowVpnPinResetPinLength" runat="server" /></td></tr>
        </table>
    </fieldset>
    <fieldset>
        <legend><asp:Label ID="lpdivPushIvrSettings" runat="server" /></legend>
        <table>
            <tr><td><asp:Label ID="lblCountPushTimeoutsAsRejected" runat="server" /></td><td><asp:CheckBox ID="chkCountPushTimeoutsAsRejected" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblIvrTimeout" runat="server" /></td><td><asp:TextBox ID="tbxIvrTimeout" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblIvrCancelKey" runat="server" /></td><td><asp:TextBox ID="tbxIvrCancelKey" runat="server" /></td></tr>
        </table>
    </fieldset>
    <fieldset>
        <legend><asp:Label ID="lpdivSystemLogSettings" runat="server" /></legend>
        <table>
            <tr><td><asp:Label ID="lblMaxAuditRecordCount" runat="server" /></td><td><asp:TextBox ID="tbxMaxAuditRecordCount" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblMaxAuthenticationHistoryRecordCount" runat="server" /></td><td><asp:TextBox ID="tbxMaxAuthenticationHistoryRecordCount" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblLogEventOtpUsageInOtpTable" runat="server" /></td><td><asp:CheckBox ID="chkLogEventOtpUsageInOtpTable" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblLogSuccessfulApiCheck" runat="server" /></td><td><asp:CheckBox ID="chkLogSuccessfulApiCheck" runat="server" /></td></tr>
        </table>
    </fieldset>
    <fieldset>
        <legend><asp:Label ID="lpdivEventLogSync" runat="server" /></legend>
        <asp:Label ID="lblSpoolTheseEvents" runat="server" /><br />
        <asp:CheckBox ID="chkError" runat="server" />
        <asp:CheckBox ID="chkAction" runat="server" />
        <asp:CheckBox ID="chkWarning" runat="server" />
        <asp:CheckBox ID="chkInfo" runat="server" />
        <asp:CheckBox ID="chkSuccess" runat="server" />
    </fieldset>
    <p>
        <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
        <asp:Button ID="btnClose" runat="server" OnClick="btnAction_Close" />
    </p>
</asp:Content>
