<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="ClientCustomizeSsoPartnerAppDetail.aspx.cs" Inherits="VelraVio.ClientCustomizeSsoPartnerAppDetail" %>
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
<h3><asp:Label ID="lblpdivIdpSettings" runat="server" /></h3>
<table class="form-table">
    <tr>
        <td><asp:Label ID="lblSSO_App_Name" runat="server" Text="Application name:" /></td>
        <td>
            <asp:TextBox ID="tbxSSO_App_Name" runat="server" Columns="50" Enabled="false" />
            <asp:HyperLink ID="lnkSaml2Help" runat="server" Target="_blank" Visible="false" />
        </td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSOIdPIssuer" runat="server" /></td>
        <td><asp:TextBox ID="tbxSSOIdPIssuer" runat="server" Columns="60" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSO_Subject_Type" runat="server" /></td>
        <td><asp:DropDownList ID="ddlSSO_Subject_Type" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSO_Subject_Source" runat="server" /></td>
        <td><asp:DropDownList ID="ddlSSO_Subject_Source" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSO_Assertion_Valid_For" runat="server" /></td>
        <td>
            <asp:DropDownList ID="ddl_Time_Span_DD" runat="server" /> <asp:Label ID="lblAssertionTimeDays" runat="server" />
            <asp:DropDownList ID="ddl_Time_Span_HH" runat="server" /> <asp:Label ID="lblAssertionTimeHours" runat="server" />
            <asp:DropDownList ID="ddl_Time_Span_MM" runat="server" /> <asp:Label ID="lblAssertionTimeMinutes" runat="server" />
            <asp:DropDownList ID="ddl_Time_Span_SS" runat="server" /> <asp:Label ID="lblAssertionTimeSeconds" runat="server" />
        </td>
    </tr>
</table>
<h3><asp:Label ID="lblpdivSPSettings" runat="server" /></h3>
<div>
    <asp:Button ID="btnImportMetaData" runat="server" OnClick="btnImportMetaData_Click" />
    <asp:Button ID="btnUploadMetaData" runat="server" OnClick="btnUploadMetaData_Click" />
</div>
<table class="form-table">
    <tr>
        <td><asp:Label ID="lblSSO_SP_Issuer" runat="server" /></td>
        <td><asp:TextBox ID="tbxSSO_SP_Issuer" runat="server" Columns="60" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSO_Assertion_Consumer_Service_URL" runat="server" /></td>
        <td><asp:TextBox ID="tbxlSSO_Assertion_Consumer_Service_URL" runat="server" Columns="60" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSO_Audience_URI" runat="server" /></td>
        <td><asp:TextBox ID="tbxSSO_Audience_URI" runat="server" Columns="60" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSO_Start_Options" runat="server" /></td>
        <td><asp:DropDownList ID="ddlblSSO_Start_Options" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSO_SP_Login_URL" runat="server" /></td>
        <td><asp:TextBox ID="tbxSSO_SP_Login_URL" runat="server" Columns="60" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSO_SP_Logout_URL" runat="server" /></td>
        <td><asp:TextBox ID="tbxSSO_SP_Logout_URL" runat="server" Columns="60" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSPLogoutBinding" runat="server" /></td>
        <td><asp:DropDownList ID="ddlblSSO_Logout_Binding" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSPLogoutReguiresSignedRequests" runat="server" /></td>
        <td><asp:CheckBox ID="chkSPLogoutReguiresSignedRequests" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSPSignLogoutResponse" runat="server" /></td>
        <td><asp:CheckBox ID="chkSPSignLogoutResponse" runat="server" /></td>
    </tr>
</table>
<h3><asp:Label ID="lblpdivAttributeSettings" runat="server" /></h3>
<eo:Grid ID="GridApps" runat="server">
    <Columns>
        <eo:GridColumn Width="30" />
        <eo:TextBoxColumn DataField="name" />
        <eo:TextBoxColumn DataField="value" />
    </Columns>
</eo:Grid>
<eo:ScriptEvent ID="scriptEventCommand" runat="server" OnCommand="scriptEvent_Command" />
<div class="page-buttons">
    <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
    <asp:Button ID="btnClose" runat="server" OnClick="btnAction_Close" />
</div>
<eo:Dialog ID="dlgImportSPMeta" runat="server">
    <asp:Image ID="imgMessageIcon" runat="server" ImageUrl="~/images/icons-mini/attention.png" />
    <asp:Label ID="lblMessage" runat="server" Text="Read the service provider's metadata from its address." />
    <div>
        <asp:Label ID="lblSPMetaDataUrl" runat="server" />
        <asp:TextBox ID="tbxSPMetaDataUrl" runat="server" Columns="60" />
        <asp:Button ID="btnVerifyMetaData" runat="server" OnClick="btnVerifyMetaData_Click" />
        <asp:Image ID="imgVerifyIcon" runat="server" ImageUrl="~/images/icons-mini/ok.png" Visible="false" />
    </div>
    <div><asp:CheckBox ID="chkUseMetaDataUrlAppName" runat="server" Text="Use the application name of the metadata" /></div>
    <div>
        <asp:Button ID="btnConfirm" runat="server" Enabled="false" OnClick="btnConfirm_Click" />
        <asp:Button ID="btnCancel" runat="server" Text="Cancel" />
    </div>
</eo:Dialog>
</ContentTemplate></asp:UpdatePanel>
<eo:Dialog ID="dlgUpdateSPMeta" runat="server">
    <asp:UpdatePanel ID="UpdatePanel1" runat="server"><ContentTemplate>
        <asp:Image ID="imgMessageIconUpload" runat="server" ImageUrl="~/images/icons-mini/attention.png" />
        <asp:Label ID="lblMessageUpload" runat="server" Text="Upload the service provider's metadata file (XML)." />
        <div>
            <asp:Label ID="lblSPMetaDataUploadFile" runat="server" Text="Metadata file:" />
            <asp:FileUpload ID="FileUpload1" runat="server" />
            <asp:Image ID="imgVerifyIconUpload" runat="server" ImageUrl="~/images/icons-mini/ok.png" Visible="false" />
        </div>
        <div><asp:CheckBox ID="chkUseMetaDataUploadAppName" runat="server" Text="Use the application name of the metadata" /></div>
        <div>
            <asp:Button ID="btnConfirmUpload" runat="server" OnClick="btnConfirmUpload_Click" />
            <asp:Button ID="btnCancelUpload" runat="server" Text="Cancel" />
        </div>
    </ContentTemplate>
    <Triggers><asp:PostBackTrigger ControlID="btnConfirmUpload" /></Triggers></asp:UpdatePanel>
</eo:Dialog>
</asp:Content>
