<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="ClientCustomizeSsoOidcAppDetail.aspx.cs" Inherits="VelraVio.ClientCustomizeSsoOidcAppDetail" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
<asp:ScriptManager ID="ScriptManager1" runat="server" />
<asp:UpdateProgress ID="UpdateProgress2" runat="server" AssociatedUpdatePanelID="UpdatePanel"><ProgressTemplate>...</ProgressTemplate></asp:UpdateProgress>
<asp:UpdatePanel ID="UpdatePanel" runat="server"><ContentTemplate>
<asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
<h2><asp:Label ID="lblPageHeader" runat="server" /></h2>
<div class="page-actions">
    <asp:LinkButton ID="btlSave" runat="server" OnClick="btnAction_Click" />
    <asp:LinkButton ID="btlDuplicate" runat="server" OnClick="btnDuplicate_Click" />
    <asp:LinkButton ID="btlClose" runat="server" OnClick="btnAction_Close" />
</div>
<h3><asp:Label ID="lblpdivClientSettings" runat="server" /></h3>
<table class="form-table">
    <tr>
        <td><asp:Label ID="lblClientId" runat="server" Text="Client id:" /></td>
        <td>
            <asp:TextBox ID="tbxClientId" runat="server" Columns="50" />
            <asp:Button ID="btnImportClientMetadata" runat="server" OnClick="btnImportClientMetadata_Click" />
        </td>
    </tr>
    <tr>
        <td><asp:Label ID="lblClientName" runat="server" /></td>
        <td><asp:TextBox ID="tbxClientName" runat="server" Columns="50" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblClientType" runat="server" /></td>
        <td>
            <asp:RadioButtonList ID="rblClientType" runat="server" RepeatDirection="Horizontal" AutoPostBack="true" OnSelectedIndexChanged="rblClientType_SelectedIndexChanged">
                <asp:ListItem Value="Confidential" Text="Confidential" Selected="True" />
                <asp:ListItem Value="Public" Text="Public" />
            </asp:RadioButtonList>
        </td>
    </tr>
    <tr>
        <td><asp:Label ID="lblRedirectUris" runat="server" /></td>
        <td>
            <asp:TextBox ID="tbxRedirectUris" runat="server" TextMode="MultiLine" Rows="3" Columns="60" />
            <asp:Label ID="lblRedirectUrisHint" runat="server" Text="One URI a line (https; http only for localhost)." />
        </td>
    </tr>
    <tr>
        <td><asp:Label ID="lblPostLogoutUris" runat="server" /></td>
        <td>
            <asp:TextBox ID="tbxPostLogoutUris" runat="server" TextMode="MultiLine" Rows="3" Columns="60" />
            <asp:Label ID="lblPostLogoutUrisHint" runat="server" Text="One URI a line." />
        </td>
    </tr>
    <tr>
        <td><asp:Label ID="lblBackchannelLogoutUri" runat="server" Text="Back-channel logout URI:" /></td>
        <td><asp:TextBox ID="tbxBackchannelLogoutUri" runat="server" Columns="60" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblFrontchannelLogoutUri" runat="server" Text="Front-channel logout URI:" /></td>
        <td><asp:TextBox ID="tbxFrontchannelLogoutUri" runat="server" Columns="60" /></td>
    </tr>
</table>
<h3><asp:Label ID="lblpdivScopesGrants" runat="server" /></h3>
<table class="form-table">
    <tr>
        <td><asp:Label ID="lblAllowedScopes" runat="server" /></td>
        <td>
            <asp:CheckBoxList ID="cblAllowedScopes" runat="server" RepeatDirection="Horizontal">
                <asp:ListItem Value="openid" Text="openid" Selected="True" />
                <asp:ListItem Value="profile" Text="profile" />
                <asp:ListItem Value="email" Text="email" />
                <asp:ListItem Value="phone" Text="phone" />
                <asp:ListItem Value="offline_access" Text="offline_access" />
            </asp:CheckBoxList>
        </td>
    </tr>
    <tr>
        <td><asp:Label ID="lblCustomScopes" runat="server" /></td>
        <td>
            <asp:TextBox ID="tbxCustomScopes" runat="server" Columns="60" />
            <asp:Label ID="lblCustomScopesHint" runat="server" Text="Separated by spaces." />
        </td>
    </tr>
    <tr>
        <td><asp:Label ID="lblAllowedGrants" runat="server" /></td>
        <td>
            <asp:CheckBoxList ID="cblAllowedGrants" runat="server" RepeatDirection="Horizontal">
                <asp:ListItem Value="authorization_code" Text="authorization_code" Selected="True" />
                <asp:ListItem Value="refresh_token" Text="refresh_token" />
            </asp:CheckBoxList>
        </td>
    </tr>
</table>
<h3><asp:Label ID="lblpdivOptions" runat="server" /></h3>
<table class="form-table">
    <tr>
        <td><asp:Label ID="lblRequirePkce" runat="server" /></td>
        <td><asp:CheckBox ID="chkRequirePkce" runat="server" Checked="true" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblRequireConsent" runat="server" /></td>
        <td><asp:CheckBox ID="chkRequireConsent" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblAccessLifetime" runat="server" /></td>
        <td><asp:TextBox ID="tbxAccessLifetime" runat="server" Columns="10" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblIdLifetime" runat="server" /></td>
        <td><asp:TextBox ID="tbxIdLifetime" runat="server" Columns="10" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblRefreshLifetime" runat="server" /></td>
        <td><asp:TextBox ID="tbxRefreshLifetime" runat="server" Columns="10" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblAbsoluteSession" runat="server" /></td>
        <td><asp:TextBox ID="tbxAbsoluteSession" runat="server" Columns="10" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblAcrMultiFactor" runat="server" /></td>
        <td><asp:TextBox ID="tbxAcrMultiFactor" runat="server" Columns="50" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblAcrSingleFactor" runat="server" /></td>
        <td><asp:TextBox ID="tbxAcrSingleFactor" runat="server" Columns="50" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblOverrideRequestAcr" runat="server" /></td>
        <td><asp:CheckBox ID="chkOverrideRequestAcr" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblIpWhitelist" runat="server" /></td>
        <td><asp:TextBox ID="tbxIpWhitelist" runat="server" TextMode="MultiLine" Rows="3" Columns="40" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblFapiMode" runat="server" /></td>
        <td><asp:CheckBox ID="chkFapiMode" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblEnabled" runat="server" /></td>
        <td><asp:DropDownList ID="ddlEnabled" runat="server" /></td>
    </tr>
</table>
<div id="divSecretSeparator" runat="server"><h3><asp:Label ID="lblpdivSecret" runat="server" /></h3></div>
<table id="tblSecret" runat="server" class="form-table">
    <tr>
        <td><asp:Label ID="lblSecretStatus" runat="server" /></td>
        <td><asp:Label ID="lblSecretStatusValue" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblNewSecret" runat="server" /></td>
        <td>
            <asp:Panel ID="pnlNewSecret" runat="server" Visible="false">
                <asp:TextBox ID="tbxNewSecret" runat="server" ReadOnly="true" Columns="50" />
                <span id="btnCopySecret" runat="server" class="link-button"></span>
                <asp:Label ID="lblSecretCopied" runat="server" />
            </asp:Panel>
        </td>
    </tr>
    <tr>
        <td></td>
        <td>
            <asp:Button ID="btnGenerateSecret" runat="server" OnClick="btnGenerateSecret_Click" />
            <asp:Button ID="btnClearSecret" runat="server" OnClick="btnClearSecret_Click" />
        </td>
    </tr>
</table>
<div class="page-buttons">
    <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
    <asp:Button ID="btnClose" runat="server" OnClick="btnAction_Close" />
</div>
</ContentTemplate></asp:UpdatePanel>
<eo:Dialog ID="dlgImportClientMetadata" runat="server">
    <asp:UpdatePanel ID="UpdatePanelImport" runat="server"><ContentTemplate>
        <asp:Label ID="lblImportFile" runat="server" Text="Client metadata (JSON):" />
        <asp:FileUpload ID="fupClientMetadata" runat="server" />
        <div>
            <asp:Button ID="btnConfirmImport" runat="server" Text="Import" OnClick="btnConfirmImport_Click" />
            <asp:Button ID="btnCancelImport" runat="server" Text="Cancel" />
        </div>
    </ContentTemplate>
    <Triggers><asp:PostBackTrigger ControlID="btnConfirmImport" /></Triggers></asp:UpdatePanel>
</eo:Dialog>
<eo:Dialog ID="dlgDuplicateClient" runat="server">
    <asp:UpdatePanel ID="UpdatePanelDuplicate" runat="server"><ContentTemplate>
        <asp:PlaceHolder ID="phErrorMsgBoxDuplicate" runat="server" />
        <asp:Label ID="lblDuplicateClientId" runat="server" Text="New client id:" />
        <asp:TextBox ID="tbxDuplicateClientId" runat="server" Columns="50" />
        <div>
            <asp:Button ID="btnConfirmDuplicate" runat="server" Text="Duplicate" OnClick="btnConfirmDuplicate_Click" />
            <asp:Button ID="btnCancelDuplicate" runat="server" Text="Cancel" />
        </div>
    </ContentTemplate></asp:UpdatePanel>
</eo:Dialog>
</asp:Content>
