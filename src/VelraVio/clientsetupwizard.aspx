<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="clientsetupwizard.aspx.cs" Inherits="VelraVio.ClientSetupWizard" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<%@ Register Src="~/Controls/sp/MobileUsageControl.ascx" TagPrefix="sp" TagName="MobileUsageControl" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h2><asp:Label ID="lblPageHeader" runat="server" /></h2>
    <p>
        <asp:HyperLink ID="hplNew" runat="server" NavigateUrl="clientsetupwizard.aspx" Text="New" /> |
        <asp:LinkButton ID="btlSave" runat="server" OnClick="btnAction_Click" /> |
        <asp:LinkButton ID="btlClose" runat="server" OnClick="btnClose_Click" />
    </p>
    <fieldset>
        <legend><asp:Label ID="lblpdivGeneralInfo" runat="server" /></legend>
        <table>
            <tr><td><asp:Label ID="lblDomain_Name" runat="server" /></td><td><asp:TextBox ID="tbxDomain_Name" runat="server" MaxLength="255" /></td></tr>
            <tr><td><asp:Label ID="lblPartner_Name" runat="server" /></td><td><asp:TextBox ID="tbxPartner_Name" runat="server" MaxLength="255" /></td></tr>
            <tr><td><asp:Label ID="lblEncyptionType" runat="server" /></td><td><asp:DropDownList ID="ddlEncryptionType" runat="server" /></td></tr>
        </table>
    </fieldset>
    <fieldset>
        <legend><asp:Label ID="lblpdivUserCredentials" runat="server" /></legend>
        <table>
            <tr><td><asp:Label ID="lblLogin_Name" runat="server" /></td><td><asp:TextBox ID="tbxLogin_NameData" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblLogin_Password" runat="server" /></td><td><asp:TextBox ID="tbxLogin_PasswordData" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblFirst_Name" runat="server" /></td><td><asp:TextBox ID="tbxFirst_NameData" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblLast_Name" runat="server" /></td><td><asp:TextBox ID="tbxLast_NameData" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblEmail" runat="server" /></td><td><asp:TextBox ID="tbxEmailData" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblCellPhone" runat="server" /></td><td><asp:TextBox ID="tbxCellPhone" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblLicenseType" runat="server" /></td><td><asp:DropDownList ID="ddlLicenseType" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblDeviceType" runat="server" /></td>
                <td><asp:DropDownList ID="ddlDeviceType" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlDeviceType_SelectedIndexChanged" /></td></tr>
        </table>
        <sp:MobileUsageControl ID="ucMobileUsage" runat="server" />
    </fieldset>
    <fieldset>
        <legend><asp:Label ID="lbldivApiAccessControlKeys" runat="server" /></legend>
        <asp:CheckBox ID="chkAddApiKey" runat="server" AutoPostBack="true" OnCheckedChanged="chkAddApiKey_CheckedChanged" />
        <asp:Label ID="lblAddApiKey" runat="server" AssociatedControlID="chkAddApiKey" />
        <table id="tblApiPermissionKey" runat="server" visible="false">
            <tr><td><asp:Label ID="lblKeyName" runat="server" /></td><td><asp:TextBox ID="tbxKeyName" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblKeyIdentifier" runat="server" /></td>
                <td><asp:TextBox ID="tbxKeyIdentifier" runat="server" ReadOnly="true" Columns="50" />
                    <span id="btnCopyKeyIdentifier" runat="server" class="copy-button" role="button"></span>
                    <asp:Label ID="lblLoginCopied" runat="server" Text="Copied" style="display:none" /></td></tr>
            <tr><td><asp:Label ID="lblKeyToken" runat="server" /></td>
                <td><asp:TextBox ID="tbxKeyToken" runat="server" ReadOnly="true" Columns="50" />
                    <asp:LinkButton ID="btnKeyToken" runat="server" Text="New" OnClick="btnNewKeyToken_Click" />
                    <span id="btnCopyKeyToken" runat="server" class="copy-button" role="button"></span>
                    <asp:Label ID="lblPasswordCopied" runat="server" Text="Copied" style="display:none" /></td></tr>
            <tr id="trPermissionOptions" runat="server"><td><asp:Label ID="lblAccessPermissions" runat="server" /></td>
                <td><asp:DropDownList ID="ddlAccessPermissions" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlAccessPermissions_SelectedIndexChanged" /></td></tr>
        </table>
        <table id="tblApiPermissionKeyGrid" runat="server" visible="false">
            <tr><td>
                <eo:Grid ID="Grid1" runat="server" KeyField="Permission">
                    <Columns>
                        <eo:CheckBoxColumn DataField="Allowed" Width="40" />
                        <eo:GridColumn DataField="Permission" />
                        <eo:GridColumn DataField="Methods" />
                        <eo:GridColumn DataField="Category" />
                    </Columns>
                </eo:Grid>
            </td></tr>
        </table>
    </fieldset>
    <p>
        <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
        <asp:Button ID="btnClose" runat="server" OnClick="btnClose_Click" />
    </p>
    <div id="divEmailPreview" runat="server">
        <asp:Label ID="lblEmailPreview" runat="server" /><br />
        <asp:TextBox ID="tbxPreview" runat="server" TextMode="MultiLine" Rows="12" Columns="100" ReadOnly="true" /><br />
        <asp:Button ID="btnEditEmailTemplate" runat="server" Text="Edit Email Template" OnClick="btnEditEmailTemplate_Click" />
        <asp:Button ID="btnSendEmailNotification" runat="server" OnClick="btnSendEmailNotification_Click" />
    </div>
</asp:Content>
