<%@ Page Title="ADFS MFA adapter configuration file" Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="adfsconfiguration.aspx.cs" Inherits="VelraVio.adfsconfiguration" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h2><asp:Label ID="lblPageHeader" runat="server" /></h2>
    <p><asp:HyperLink ID="HyperLink1" runat="server" NavigateUrl="fileconfiguration.aspx" Text="Back" /></p>
    <div id="divADFSConfigurationOptions" runat="server">
        <asp:LinkButton ID="LinkButton1" runat="server" OnClick="btnCreate_Click" /><br />
        <asp:FileUpload ID="FileUpload1" runat="server" onchange="this.form.submit();" />
    </div>
    <div id="divADFSConfigurationSettings" runat="server" visible="false">
        <fieldset>
            <legend><asp:Label ID="lblADFSConfigurationSettingsHeader" runat="server" /></legend>
            <table>
                <tr><td><asp:Label ID="lblAuthServerUrl" runat="server" /></td><td><asp:TextBox ID="tbxAuthServerUrl" runat="server" Columns="60" /></td></tr>
                <tr><td><asp:Label ID="lblWaitForPush" runat="server" /></td><td><asp:CheckBox ID="chkboxWaitForPushResponse" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblTraceOn" runat="server" /></td><td><asp:CheckBox ID="chkboxTrace" runat="server" /> <asp:Label ID="lblTraceOnWarning" runat="server" Text="Trace files may hold user names." /></td></tr>
                <tr><td><asp:Label ID="lblSyleLioUseUpn" runat="server" /></td><td><asp:CheckBox ID="chkboxSyleLioUseUpn" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblSyleLioUseVerifyMethod" runat="server" /></td><td><asp:CheckBox ID="chkboxSyleLioUseVerifyMethod" runat="server" /></td></tr>
            </table>
        </fieldset>
        <fieldset>
            <legend><asp:Label ID="lblSecurtitySettingsHeader" runat="server" /></legend>
            <table>
                <tr><td><asp:Label ID="lblPushAppName" runat="server" /></td><td><asp:TextBox ID="tbxPushAppName" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblPushAuthenticationReason" runat="server" /></td><td><asp:TextBox ID="tbxPushAuthenticationReason" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblAllowSMS" runat="server" /></td><td><asp:CheckBox ID="chkboxAllowSMS" runat="server" AutoPostBack="true" OnCheckedChanged="chkboxPermission_CheckedChanged" /></td></tr>
                <tr><td><asp:Label ID="lblAllowPushSMS" runat="server" /></td><td><asp:CheckBox ID="chkboxAllowPushSMS" runat="server" AutoPostBack="true" OnCheckedChanged="chkboxPermission_CheckedChanged" /></td></tr>
                <tr><td><asp:Label ID="lblAllowEmail" runat="server" /></td><td><asp:CheckBox ID="chkboxAllowEmail" runat="server" AutoPostBack="true" OnCheckedChanged="chkboxPermission_CheckedChanged" /></td></tr>
                <tr><td><asp:Label ID="lblAllowPushApp" runat="server" /></td><td><asp:CheckBox ID="chkboxAllowPushApp" runat="server" AutoPostBack="true" OnCheckedChanged="chkboxPermission_CheckedChanged" /></td></tr>
                <tr><td><asp:Label ID="lblAllowCall" runat="server" /></td><td><asp:CheckBox ID="chkboxAllowCall" runat="server" AutoPostBack="true" OnCheckedChanged="chkboxPermission_CheckedChanged" /></td></tr>
                <tr><td><asp:Label ID="lblAllowPushCall" runat="server" /></td><td><asp:CheckBox ID="chkboxAllowPushVoice" runat="server" AutoPostBack="true" OnCheckedChanged="chkboxPermission_CheckedChanged" /></td></tr>
                <tr><td><asp:Label ID="lblAllowOtp" runat="server" /></td><td><asp:CheckBox ID="chkboxAllowOtp" runat="server" AutoPostBack="true" OnCheckedChanged="chkboxPermission_CheckedChanged" /></td></tr>
            </table>
        </fieldset>
        <fieldset>
            <legend><asp:Label ID="lblUserInterfaceSettings" runat="server" /></legend>
            <table>
                <tr><td><asp:Label ID="lblSecureCookieName" runat="server" /></td><td><asp:TextBox ID="tbxSecureCookieName" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblDoNotShowCookieName" runat="server" /></td><td><asp:TextBox ID="tbxDoNotShowCookieName" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblSessionDays" runat="server" /></td><td><asp:TextBox ID="tbxSessionDays" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblDoNotShowDays" runat="server" /></td><td><asp:TextBox ID="tbxDoNotShowDays" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblGenericErrorText" runat="server" /></td><td><asp:TextBox ID="tbxGenericErrorText" runat="server" Columns="60" /></td></tr>
                <tr><td><asp:Label ID="lblMRDDNSText" runat="server" /></td><td><asp:TextBox ID="tbxRMDDNSText" runat="server" Columns="60" /></td></tr>
                <tr><td><asp:Label ID="lblRMDDNSButtonText" runat="server" /></td><td><asp:TextBox ID="tbxRMDDNSButtonText" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblRememberMyDeviceText" runat="server" /></td><td><asp:TextBox ID="tbxRememberMyDeviceText" runat="server" Columns="60" /></td></tr>
                <tr><td><asp:Label ID="lblDoNotShowAgainText" runat="server" /></td><td><asp:TextBox ID="tbxDoNotShowAgainText" runat="server" Columns="60" /></td></tr>
                <tr><td><asp:Label ID="lblSupportText" runat="server" /></td><td><asp:TextBox ID="tbxSupportText" runat="server" Columns="60" /></td></tr>
                <tr><td><asp:Label ID="lblNoValidAuthenticationMethodsText" runat="server" /></td><td><asp:TextBox ID="tbxNoValidAuthenticationMethodsText" runat="server" Columns="60" /></td></tr>
            </table>
        </fieldset>
        <fieldset>
            <legend><asp:Label ID="lblApiAccessControlKeysHeader" runat="server" /></legend>
            <div id="divNoApiAccessControlKeysFound" runat="server" visible="false">
                <asp:Label ID="lblNoApiAccessControlKeysFound" runat="server" />
                <asp:HyperLink ID="HyperLink2" runat="server" NavigateUrl="clientdetail.aspx" Text="Application keys" />
            </div>
            <table id="tblApiAccessControlKeys" runat="server">
                <tr><td><asp:Label ID="lblKeyName" runat="server" /></td><td><asp:DropDownList ID="ddlApiAccessControlKey" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlApiAccessControlKey_SelectedIndexChanged" /></td></tr>
                <tr><td><asp:Label ID="lblLoginName" runat="server" /></td><td><asp:TextBox ID="tbxLoginName" runat="server" ReadOnly="true" Columns="50" /></td></tr>
                <tr><td><asp:Label ID="lblLoginKey" runat="server" /></td><td><asp:TextBox ID="tbxLoginKey" runat="server" ReadOnly="true" Columns="50" /></td></tr>
            </table>
        </fieldset>
        <fieldset>
            <legend><asp:Label ID="lblMiscellaneousSettings" runat="server" /></legend>
            <table>
                <tr><td><asp:Label ID="lblAutoStartMethod" runat="server" /></td><td><asp:DropDownList ID="ddlAutoStartMethod" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblAuthenticationMode" runat="server" /></td><td><asp:DropDownList ID="ddlAuthenticationMode" runat="server" /></td></tr>
            </table>
        </fieldset>
        <p><asp:Label ID="lblPreview" runat="server" /></p>
        <asp:TextBox ID="tbxADFSConfiguration" runat="server" TextMode="MultiLine" Rows="20" Columns="100" />
        <p>
            <asp:Button ID="btnGenerate" runat="server" OnClick="btnGenerate_Click" />
            <asp:Button ID="btnDownload" runat="server" OnClick="btnDownload_Click" Visible="false" />
            <asp:Button ID="btnCancel" runat="server" OnClick="btnCancel_Click" />
        </p>
    </div>
</asp:Content>
