<%@ Page Title="Linux PAM module configuration file" Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="pamconfiguration.aspx.cs" Inherits="VelraVio.pamconfiguration" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h2><asp:Label ID="lblPAMConfigurationFileHeader" runat="server" /></h2>
    <p><asp:HyperLink ID="HyperLink1" runat="server" NavigateUrl="fileconfiguration.aspx" Text="Back" /></p>
    <div id="divPAMConfigurationOptions" runat="server">
        <asp:LinkButton ID="lbCreateButton" runat="server" OnClick="btnCreate_Click" /><br />
        <asp:FileUpload ID="FileUpload1" runat="server" onchange="this.form.submit();" />
    </div>
    <div id="divPAMConfigurationSettings" runat="server" visible="false">
        <fieldset>
            <legend><asp:Label ID="lblPamApplicationKeyHeader" runat="server" /></legend>
            <div id="divNoApiAccessControlKeysFound" runat="server" visible="false">
                <asp:Label ID="lblPamNoValidApplicationKeysFound" runat="server" />
                <asp:HyperLink ID="HyperLink2" runat="server" NavigateUrl="clientdetail.aspx" Text="Application keys" />
            </div>
            <table id="tblApiAccessControlKeys" runat="server">
                <tr><td><asp:Label ID="lblKeyName" runat="server" /></td><td><asp:DropDownList ID="ddlApiAccessControlKey" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlApiAccessControlKey_SelectedIndexChanged" /></td></tr>
                <tr><td><asp:Label ID="lblLoginName" runat="server" /></td><td><asp:TextBox ID="tbxLoginName" runat="server" ReadOnly="true" Columns="50" /></td></tr>
                <tr><td><asp:Label ID="lblLoginKey" runat="server" /></td><td><asp:TextBox ID="tbxLoginKey" runat="server" ReadOnly="true" Columns="50" /></td></tr>
            </table>
        </fieldset>
        <fieldset>
            <legend><asp:Label ID="lblPamAuthenticationServerHeader" runat="server" /></legend>
            <table>
                <tr><td><asp:Label ID="lblHost" runat="server" /></td><td><asp:TextBox ID="tbxHost" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblPort" runat="server" /></td><td><asp:TextBox ID="tbxPort" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblPath" runat="server" /></td><td><asp:TextBox ID="tbxPath" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblCACertFilePath" runat="server" /></td><td><asp:TextBox ID="tbxCACertFilePath" runat="server" Columns="60" /></td></tr>
            </table>
        </fieldset>
        <fieldset>
            <legend><asp:Label ID="lblProxyServerHeader" runat="server" /></legend>
            <table>
                <tr><td><asp:Label ID="lblProxyServer" runat="server" /></td><td><asp:TextBox ID="tbxProxyServer" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblProxyPort" runat="server" /></td><td><asp:TextBox ID="tbxProxyPort" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblProxyUsername" runat="server" /></td><td><asp:TextBox ID="tbxProxyUsername" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblProxyPassword" runat="server" /></td><td><asp:TextBox ID="tbxProxyPassword" runat="server" /></td></tr>
            </table>
        </fieldset>
        <fieldset>
            <legend><asp:Label ID="lblPamAuthenticaionModeHeader" runat="server" /></legend>
            <table>
                <tr><td><asp:Label ID="lblPamAuthenticatioMode" runat="server" /></td><td><asp:DropDownList ID="ddlAuthenticationMode" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlAuthenticationMode_SelectedIndexChanged" /></td></tr>
                <tr id="trFirstFactorPasswordMode" runat="server" visible="false"><td><asp:Label ID="lblFirstFactorPasswordMode" runat="server" Text="Password mode" /></td><td><asp:DropDownList ID="ddlFirstFactorPassworMode" runat="server" /></td></tr>
            </table>
        </fieldset>
        <fieldset>
            <legend><asp:Label ID="lblPamPushAuthenticationHeader" runat="server" /></legend>
            <table>
                <tr><td><asp:Label ID="lblAllowPushAuthentication" runat="server" /></td><td><asp:CheckBox ID="chkboxAllowPushAuthentication" runat="server" AutoPostBack="true" OnCheckedChanged="chkboxAllowPushAuthentication_CheckedChanged" /></td></tr>
                <tr id="trPushAppName" runat="server" visible="false"><td><asp:Label ID="lblPushAppName" runat="server" /></td><td><asp:TextBox ID="tbxPushAppName" runat="server" /></td></tr>
                <tr id="trPushReason" runat="server" visible="false"><td><asp:Label ID="lblPushReason" runat="server" /></td><td><asp:TextBox ID="tbxPushReason" runat="server" /></td></tr>
            </table>
        </fieldset>
        <fieldset>
            <legend><asp:Label ID="lblPamOneTimePasscodeHeader" runat="server" /></legend>
            <table>
                <tr><td><asp:Label ID="lblSendOneTimePasscode" runat="server" /></td><td><asp:CheckBox ID="chkboxSendOneTimePasscode" runat="server" AutoPostBack="true" OnCheckedChanged="chkboxSendOneTimePasscode_CheckedChanged" /></td></tr>
                <tr id="trOneTimePasscodeType" runat="server" visible="false"><td><asp:Label ID="lblOneTimePasscodeType" runat="server" /></td><td><asp:DropDownList ID="ddlOneTimePasscodeType" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlOneTimePasscodeType_SelectedIndexChanged" /></td></tr>
                <tr><td><asp:Label ID="lblDisplayEchoVerificationCode" runat="server" /></td><td><asp:CheckBox ID="chkboxDisplayEchoVerificationCode" runat="server" /></td></tr>
            </table>
        </fieldset>
        <fieldset>
            <legend><asp:Label ID="lblPamCustomPrompts" runat="server" Text="Custom prompts" /></legend>
            <table>
                <tr><td><asp:Label ID="lblPasswordPrompt" runat="server" Text="Password prompt" /></td><td><asp:TextBox ID="tbxPasswordPrompt" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblOtpPrompt" runat="server" Text="Passcode prompt" /></td><td><asp:TextBox ID="tbxOtpPrompt" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblPushPrompt" runat="server" Text="Push prompt" /></td><td><asp:TextBox ID="tbxPushPrompt" runat="server" /></td></tr>
            </table>
        </fieldset>
        <fieldset>
            <legend><asp:Label ID="lblPamMiscellaneousHeader" runat="server" /></legend>
            <table>
                <tr><td><asp:Label ID="lblEnableDebugging" runat="server" /></td><td><asp:CheckBox ID="chkboxEnableDebugging" runat="server" /></td></tr>
                <tr><td><asp:Label ID="lblIncludeComments" runat="server" /></td><td><asp:CheckBox ID="chkboxIncludeComments" runat="server" /></td></tr>
            </table>
        </fieldset>
        <p><asp:Label ID="lblPreview" runat="server" /></p>
        <asp:TextBox ID="tbxPAMConfiguration" runat="server" TextMode="MultiLine" Rows="20" Columns="100" />
        <p>
            <asp:Button ID="btnGenerate" runat="server" OnClick="btnGenerate_Click" />
            <asp:Button ID="btnDownload" runat="server" OnClick="btnDownload_Click" Visible="false" />
            <asp:Button ID="btnCancel" runat="server" OnClick="btnCancel_Click" />
        </p>
    </div>
</asp:Content>
