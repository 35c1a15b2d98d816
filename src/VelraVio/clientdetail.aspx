<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="ClientDetail.aspx.cs" Inherits="VelraVio.ClientDetail" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" />
    <asp:UpdateProgress ID="UpdateProgress2" runat="server" AssociatedUpdatePanelID="UpdatePanel">
        <ProgressTemplate>Loading...</ProgressTemplate>
    </asp:UpdateProgress>
    <asp:UpdatePanel ID="UpdatePanel" runat="server">
        <ContentTemplate>
            <asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
            <h2><asp:Label ID="lblPageHeader" runat="server" /></h2>
            <p>
                <asp:LinkButton ID="btlSave" runat="server" OnClick="btnAction_Click" /> |
                <asp:LinkButton ID="btlClose" runat="server" OnClick="btnClose_Click" />
            </p>
            <fieldset>
                <legend><asp:Label ID="lblpdivGeneralInfo" runat="server" /></legend>
                <table>
                    <tr><td><asp:Label ID="lblDomain_Name" runat="server" /></td><td><asp:TextBox ID="tbxDomain_Name" runat="server" MaxLength="255" /></td></tr>
                    <tr><td><asp:Label ID="lblPartner_Name" runat="server" /></td><td><asp:TextBox ID="tbxPartner_Name" runat="server" MaxLength="255" /></td></tr>
                    <tr><td><asp:Label ID="lblPrintedSerialNumberPrefix" runat="server" /></td><td><asp:TextBox ID="tbxPrintedSerialNumberPrefixData" runat="server" MaxLength="20" /></td></tr>
                    <tr><td><asp:Label ID="lblEncyptionType" runat="server" /></td><td><asp:DropDownList ID="ddlEncryptionType" runat="server" /></td></tr>
                </table>
            </fieldset>
            <fieldset>
                <legend><asp:Label ID="lblpdivLoginCredentials" runat="server" /></legend>
                <p>
                    <asp:HyperLink ID="hlpNewApiKey" runat="server" NavigateUrl="javascript:raisesGridEvent('New', -1);" /> |
                    <asp:LinkButton ID="hplDeleteSelected" runat="server" OnClick="hplDeleteSelected_Click" />
                </p>
                <eo:Grid ID="Grid1" runat="server" KeyField="Id">
                    <Columns>
                        <eo:CheckBoxColumn Width="30" />
                        <eo:GridColumn DataField="Id" Width="80" />
                        <eo:GridColumn DataField="Description" />
                        <eo:GridColumn DataField="Access Login" />
                        <eo:GridColumn DataField="Last Accessed Date" />
                    </Columns>
                </eo:Grid>
                <eo:ScriptEvent ID="scriptEventCommand" runat="server" OnCommand="scriptEvent_Command" />
            </fieldset>
            <fieldset>
                <legend><asp:Label ID="lblpdivLicenseKey" runat="server" /><asp:Label ID="labelpdivLicenseType" runat="server" /></legend>
                <table>
                    <tr><td><asp:Label ID="lblLicenseKey" runat="server" /></td><td><asp:TextBox ID="tbxLicenseKey" runat="server" TextMode="MultiLine" Rows="6" Columns="80" ReadOnly="true" /></td></tr>
                    <tr><td><asp:Label ID="lblLicenseType" runat="server" /></td><td><asp:DropDownList ID="ddlLicenseType" runat="server" /></td></tr>
                </table>
            </fieldset>
            <fieldset>
                <legend><asp:Label ID="lblpdivIPAuthentication" runat="server" /></legend>
                <asp:CheckBox ID="chkPerformIPValidate" runat="server" AutoPostBack="true" OnCheckedChanged="chkPerformIPValidate_CheckedChanged" /><br />
                <asp:TextBox ID="tbxServerIPAddress" runat="server" TextMode="MultiLine" Rows="5" Columns="40" />
            </fieldset>
            <fieldset>
                <legend><asp:Label ID="lblpdivPortal2faMethods" runat="server" /></legend>
                <asp:CheckBox ID="chkboxSendOtpSms" runat="server" /><br />
                <asp:CheckBox ID="chkboxSendOtpEmail" runat="server" OnCheckedChanged="chkboxSendOtpEmail_CheckedChanged" /><br />
                <asp:CheckBox ID="chkboxSendOtpVoice" runat="server" /><br />
                <asp:CheckBox ID="chkboxPushSmsQuestion" runat="server" /><br />
                <asp:CheckBox ID="chkboxPushAppQuestion" runat="server" /><br />
                <asp:CheckBox ID="chkboxPushVoice" runat="server" />
            </fieldset>
            <fieldset>
                <legend><asp:Label ID="lblpdivStatus" runat="server" /></legend>
                <table>
                    <tr><td><asp:Label ID="lblLast_Updated" runat="server" /></td><td><asp:TextBox ID="tbxLast_Updated" runat="server" ReadOnly="true" /></td></tr>
                    <tr><td><asp:Label ID="lblLast_Updated_By" runat="server" /></td><td><asp:TextBox ID="tbxLast_Updated_By" runat="server" ReadOnly="true" /></td></tr>
                </table>
            </fieldset>
            <p>
                <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
                <asp:Button ID="btnClose" runat="server" OnClick="btnClose_Click" />
            </p>
            <eo:Dialog ID="dialogDelete" runat="server">
                <asp:Image ID="iconurl" runat="server" ImageUrl="images/icons-mini/attention.png" AlternateText="" />
                <asp:Label ID="lblMessage" runat="server" />
                <p><asp:Label ID="lblConsequencesMessage" runat="server" /></p>
                <p>
                    <asp:Button ID="btnConfirm" runat="server" Text="OK" OnClick="btnConfirm_Click" />
                    <asp:Button ID="btnCancel" runat="server" Text="Cancel" />
                </p>
            </eo:Dialog>
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
