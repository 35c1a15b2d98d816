<%@ Page Title="" Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="PartnerUserDetailReadOnly.aspx.cs" Inherits="VelraVio.PartnerUserDetailReadOnly" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" />
    <asp:UpdateProgress ID="UpdateProgress2" runat="server" AssociatedUpdatePanelID="UpdatePanel"><ProgressTemplate>...</ProgressTemplate></asp:UpdateProgress>
    <asp:UpdatePanel ID="UpdatePanel" runat="server">
        <ContentTemplate>
            <asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
            <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
            <div class="page-actions">
                <asp:LinkButton ID="btlSave" runat="server" OnClick="btnAction_Click" />
                <asp:LinkButton ID="btlClose" runat="server" OnClick="btnAction_Close" />
                <asp:LinkButton ID="btlSendLoginEmail" runat="server" OnClick="btlSendLoginEmail_Click" />
                <asp:LinkButton ID="btlVpnPinRest" runat="server" OnClick="btlVpnPinRest_Click" />
            </div>
            <h2><asp:Label ID="lblpdivLoginCredentials" runat="server" /></h2>
            <table class="form">
                <tr>
                    <td><asp:Label ID="lblLogin_Name" runat="server" /></td>
                    <td><asp:TextBox ID="tbxLogin_NameData" runat="server" ReadOnly="true" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblLogin_Password" runat="server" /></td>
                    <td>
                        <asp:TextBox ID="tbxLogin_PasswordData" runat="server" />
                        <asp:ImageButton ID="btnNewPassword" runat="server" ImageUrl="images/icons-mini/sync_token.png" AlternateText="New password" OnClick="btnNewPassword_Click" />
                    </td>
                </tr>
            </table>
            <h2><asp:Label ID="lblpdivUserCredential" runat="server" /></h2>
            <table class="form">
                <tr>
                    <td><asp:Label ID="lblFirst_Name" runat="server" /></td>
                    <td><asp:TextBox ID="tbxFirst_NameData" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblLast_Name" runat="server" /></td>
                    <td><asp:TextBox ID="tbxLast_NameData" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblPrimaryEmail" runat="server" /></td>
                    <td><asp:TextBox ID="tbxEmailData" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblAlternateEmail" runat="server" /></td>
                    <td><asp:TextBox ID="tbxAlternateEmail" runat="server" ReadOnly="true" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblUserAddedOnDate" runat="server" /></td>
                    <td><asp:TextBox ID="tbxUserAddedOnDate" runat="server" ReadOnly="true" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblCellPhone" runat="server" /></td>
                    <td>
                        <asp:TextBox ID="tbxCellPhone" runat="server" />
                        <asp:LinkButton ID="btlTestSms" runat="server" OnClick="btlTestSms_Click" />
                        <asp:LinkButton ID="btlTestCall" runat="server" OnClick="btlTestCall_Click" />
                    </td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblSSOFederationName" runat="server" /></td>
                    <td><asp:TextBox ID="tbxSSOFederationName" runat="server" ReadOnly="true" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblBypassMFA" runat="server" /></td>
                    <td><asp:CheckBox ID="chkboxBypassMFA" runat="server" Enabled="false" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblVIP" runat="server" /></td>
                    <td><asp:CheckBox ID="chkboxVIP" runat="server" Enabled="false" /></td>
                </tr>
            </table>
            <h2><asp:Label ID="lblpdivUserStatus" runat="server" /></h2>
            <table class="form">
                <tr>
                    <td><asp:Label ID="lblStatus" runat="server" /></td>
                    <td><asp:DropDownList ID="ddlStatus" runat="server" /></td>
                </tr>
            </table>
            <div class="form-buttons">
                <asp:Button ID="btnClose" runat="server" OnClick="btnAction_Close" />
            </div>
            <h2><asp:Label ID="lblGroupHeaderUser" runat="server" /></h2>
            <div class="page-actions">
                <asp:LinkButton ID="hplNew" runat="server" OnClick="hplNew_Click" />
            </div>
            <eo:Grid ID="Grid1" runat="server" KeyField="Id" CssClass="grid">
                <Columns>
                    <eo:CheckBoxColumn />
                    <eo:GridColumn DataField="Id" />
                    <eo:GridColumn DataField="Printed Serial Number" />
                    <eo:GridColumn DataField="Token Alias" />
                    <eo:GridColumn DataField="Id" />
                    <eo:GridColumn DataField="StatusDisplay" />
                    <eo:GridColumn DataField="DeviceTypeDisplay" />
                    <eo:GridColumn DataField="Last OTP Validation" />
                    <eo:GridColumn DataField="OTP Length" />
                </Columns>
            </eo:Grid>
            <eo:ScriptEvent ID="scriptEventCommand" runat="server" OnCommand="scriptEvent_Command" />
            <h2><asp:Label ID="lblHistory" runat="server" /></h2>
            <eo:Grid ID="grdAuthenticationHistory" runat="server" CssClass="grid">
                <Columns>
                    <eo:GridColumn DataField="Severity" />
                    <eo:GridColumn DataField="Date" />
                    <eo:GridColumn DataField="MethodName" />
                    <eo:GridColumn DataField="Action" />
                    <eo:GridColumn DataField="Result" />
                    <eo:GridColumn DataField="ResultCode" />
                    <eo:GridColumn DataField="PrintedSerialNumber" />
                    <eo:GridColumn DataField="IpAddress" />
                    <eo:GridColumn DataField="ApiKeyName" />
                </Columns>
            </eo:Grid>
            <eo:Dialog ID="Dialog1" runat="server">
                <asp:Image ID="iconurl" runat="server" ImageUrl="images/icons-mini/attention.png" />
                <asp:Label ID="lblMessage" runat="server" />
                <div>
                    <asp:Button ID="btnConfirm" runat="server" Text="Delete" OnClick="btnConfirm_Click" />
                    <asp:Button ID="btnCancel" runat="server" Text="Cancel" />
                </div>
            </eo:Dialog>
            <eo:Dialog ID="dlgSendLoginEmail" runat="server">
                <asp:Label ID="lblSendEmailMessage" runat="server" Text="Send the sign-in e-mail to the user?" />
                <div>
                    <asp:Label ID="lblEnrollTemplate" runat="server" />
                    <asp:DropDownList ID="ddlEnrollTemplate" runat="server" />
                </div>
                <div>
                    <asp:Button ID="btnConfirmSendEmail" runat="server" Text="Send" OnClick="btnConfirmSendEmail_Click" />
                    <asp:Button ID="btnCancelSendEmail" runat="server" Text="Cancel" />
                </div>
            </eo:Dialog>
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
