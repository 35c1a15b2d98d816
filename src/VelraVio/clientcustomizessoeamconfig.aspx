<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="ClientCustomizeSsoEamConfig.aspx.cs" Inherits="VelraVio.ClientCustomizeSsoEamConfig" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
<asp:ScriptManager ID="ScriptManager1" runat="server" />
<asp:UpdateProgress ID="UpdateProgress2" runat="server" AssociatedUpdatePanelID="UpdatePanel"><ProgressTemplate>...</ProgressTemplate></asp:UpdateProgress>
<asp:UpdatePanel ID="UpdatePanel" runat="server"><ContentTemplate>
<asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
<h2><asp:Label ID="lblPageHeader" runat="server" /></h2>
<div class="page-actions">
    <asp:LinkButton ID="btlSave" runat="server" Text="Save" OnClick="btnAction_Click" />
    <asp:LinkButton ID="btlClose" runat="server" Text="Close" OnClientClick="window.location.href='clientcustomizesso.aspx'; return false;" />
</div>
<h3><asp:Label ID="lblpdivEamSettings" runat="server" /></h3>
<table class="form-table">
    <tr>
        <td><asp:Label ID="lblEnabled" runat="server" /></td>
        <td><asp:DropDownList ID="ddlEnabled" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblClientId" runat="server" /></td>
        <td><asp:TextBox ID="tbxClientId" runat="server" Columns="50" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblCloudEnvironment" runat="server" /></td>
        <td><asp:DropDownList ID="ddlCloudEnvironment" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlCloudEnvironment_SelectedIndexChanged" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblConfigUrl" runat="server" /></td>
        <td>
            <asp:TextBox ID="tbxConfigUrl" runat="server" Columns="90" />
            <asp:Image ID="imgConfigUrlHelp" runat="server" ImageUrl="~/images/icons-mini/outline_info_black_24dp.png" />
        </td>
    </tr>
    <tr>
        <td><asp:Label ID="lblRedirectUris" runat="server" /></td>
        <td><asp:TextBox ID="tbxRedirectUris" runat="server" Columns="90" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblAcr" runat="server" /></td>
        <td><asp:DropDownList ID="ddlAcr" runat="server" /></td>
    </tr>
    <tr>
        <td></td>
        <td><asp:Label ID="lblLastUpdated" runat="server" /></td>
    </tr>
</table>
<div class="page-buttons">
    <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
    <asp:Button ID="btnClose" runat="server" OnClientClick="window.location.href='clientcustomizesso.aspx'; return false;" />
</div>
<eo:Dialog ID="dlgConfigUrlHelp" runat="server">
    <asp:Label ID="lblConfigUrlHelp" runat="server" Text="Entra's OpenID configuration address of your tenant: https://login.microsoftonline.com/YOUR-TENANT-ID/v2.0/.well-known/openid-configuration" />
    <asp:Image ID="imgConfigUrlHelpScreenshot" runat="server" ImageUrl="~/images/icons-mini/outline_info_black_24dp.png" />
    <div><asp:Button ID="btnCloseConfigUrlHelp" runat="server" Text="Close" /></div>
</eo:Dialog>
</ContentTemplate></asp:UpdatePanel>
</asp:Content>
