<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="ClientCustomizeSso.aspx.cs" Inherits="VelraVio.ClientCustomizeSso" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
<asp:ScriptManager ID="ScriptManager1" runat="server" />
<asp:UpdateProgress ID="UpdateProgress2" runat="server" AssociatedUpdatePanelID="UpdatePanel"><ProgressTemplate>...</ProgressTemplate></asp:UpdateProgress>
<asp:UpdatePanel ID="UpdatePanel" runat="server"><ContentTemplate>
<asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
<h2><asp:Label ID="lblPageHeader" runat="server" /></h2>
<div class="page-actions">
    <asp:LinkButton ID="btlSave" runat="server" OnClick="btnAction_Click" />
    <asp:LinkButton ID="btlClose" runat="server" OnClick="btnAction_Close" />
</div>
<table class="form-table">
    <tr>
        <td><asp:Label ID="lblClient" runat="server" /></td>
        <td><asp:DropDownList ID="ddlClient" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlClient_SelectedIndexChanged" /></td>
    </tr>
</table>
<h3><asp:Label ID="lblpdivSSOSettings" runat="server" /></h3>
<table class="form-table">
    <tr>
        <td><asp:Label ID="lblAllowSSO" runat="server" /></td>
        <td><asp:DropDownList ID="ddlAllowSSO" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblAllowSingleFactor" runat="server" /></td>
        <td><asp:DropDownList ID="ddlAllowSingleFactor" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblAllowChangePassword" runat="server" /></td>
        <td><asp:DropDownList ID="ddlAllowChangePassword" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSOLogoURL" runat="server" /></td>
        <td><asp:TextBox ID="tbxSSOLogoURL" runat="server" Columns="60" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblStartIdp" runat="server" /></td>
        <td><asp:HyperLink ID="btlStartIdp" runat="server" Target="_blank" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblIdpMetaData" runat="server" /></td>
        <td><asp:HyperLink ID="btlIdpMetaData" runat="server" Target="_blank" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSOPublicCert" runat="server" /></td>
        <td>
            <input id="btnShowCert" runat="server" type="button" />
            <asp:Button ID="btnDownloadCert" runat="server" OnClick="btnDownloadCert_Click" />
            <asp:Button ID="btnRenewCert" runat="server" OnClick="btnRenewCert_Click" />
        </td>
    </tr>
    <tr>
        <td><asp:Label ID="lblThumbPrint" runat="server" /></td>
        <td><asp:TextBox ID="tbxThumbPrint" runat="server" ReadOnly="true" Columns="60" /></td>
    </tr>
    <tr>
        <td></td>
        <td>
            <asp:TextBox ID="tbxCert" runat="server" TextMode="MultiLine" ReadOnly="true" Rows="8" Columns="70" style="display:none" />
            <span id="btnCopy" runat="server" class="link-button"></span>
            <asp:Label ID="lblLoginCopied" runat="server" />
        </td>
    </tr>
</table>
<h3><asp:Label ID="lblpdivSecureSSOSettings" runat="server" /></h3>
<table class="form-table">
    <tr>
        <td><asp:Label ID="lblUserAuth" runat="server" /></td>
        <td><asp:DropDownList ID="ddlUserAuthType" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlUserAuthType_SelectedIndexChanged" /></td>
    </tr>
    <tr id="trEndpoint1FA1" runat="server">
        <td><asp:Label ID="lblUserAuthEndPoint" runat="server" /></td>
        <td>
            <asp:TextBox ID="tbxUserAuthEndPoint" runat="server" Columns="60" OnTextChanged="tbxUserAuthEndPoint_TextChanged" />
            <asp:ImageButton ID="ImageCheckAuthDir" runat="server" ImageUrl="~/images/icons-mini/check.png" OnClick="ImageCheckAuthDir_Click" />
        </td>
    </tr>
    <tr id="trEndpoint2FA1" runat="server">
        <td><asp:Label ID="lbl2FAAuthEndPoint" runat="server" /></td>
        <td>
            <asp:TextBox ID="tbx2FAAuthEndPoint" runat="server" Columns="60" OnTextChanged="tbx2FAAuthEndPoint_TextChanged" />
            <asp:ImageButton ID="ImageCheck2FAAuthDir" runat="server" ImageUrl="~/images/icons-mini/check.png" OnClick="ImageCheck2FAAuthDir_Click" />
        </td>
    </tr>
</table>
<h3><asp:Label ID="lblpdivSSOApps" runat="server" /></h3>
<asp:LinkButton ID="hplNewCustomApp" runat="server" OnClick="hplNewCustomApp_Click" />
<eo:Grid ID="GridApps" runat="server" KeyField="Id">
    <Columns>
        <eo:CheckBoxColumn DataField="Enabled" Width="30" />
        <eo:GridColumn DataField="Id" Width="60" DataFormat='<a href="javascript:raisesGridEvent(&#39;Edit&#39;, {0})"><img src="images/icons-mini/edit.png" alt="Edit" /></a> <a href="javascript:raisesGridEvent(&#39;Delete&#39;, {0})"><img src="images/icons-mini/trash_black_white.png" alt="Delete" /></a>' />
        <eo:GridColumn DataField="SSOAppName" />
        <eo:GridColumn DataField="Library" />
        <eo:GridColumn DataField="AppType" />
        <eo:GridColumn DataField="Policies" />
    </Columns>
</eo:Grid>
<eo:ScriptEvent ID="scriptEventCommand" runat="server" OnCommand="scriptEvent_Command" />
<div class="page-buttons">
    <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
    <asp:Button ID="btnClose" runat="server" OnClick="btnAction_Close" />
</div>
<eo:Dialog ID="dlgConfirmCertRenew" runat="server">
    <asp:Image ID="iconurl" runat="server" ImageUrl="~/images/icons-mini/attention.png" />
    <asp:Label ID="lblMessage" runat="server" />
    <div>
        <asp:Button ID="btnConfirm" runat="server" Text="OK" OnClick="btnConfirm_Click" />
        <asp:Button ID="btnCancel" runat="server" Text="Cancel" />
    </div>
</eo:Dialog>
<eo:Dialog ID="dlgDeleteCustomApp" runat="server">
    <asp:Image ID="imgDeleteIcon" runat="server" ImageUrl="~/images/icons-mini/attention.png" />
    <asp:Label ID="lblDeleteMessage" runat="server" />
    <div>
        <asp:Button ID="btnConfirmDelete" runat="server" Text="Delete" OnClick="btnConfirmDelete_Click" />
        <asp:Button ID="btnCancelDelete" runat="server" Text="Cancel" />
    </div>
</eo:Dialog>
</ContentTemplate></asp:UpdatePanel>
</asp:Content>
