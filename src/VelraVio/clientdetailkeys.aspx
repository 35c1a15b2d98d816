<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="ClientDetailKeys.aspx.cs" Inherits="VelraVio.ClientDetailKeys" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
    <h2><asp:Label ID="lblPageHeader" runat="server" /></h2>
    <p>
        <asp:LinkButton ID="btlSave" runat="server" OnClick="btnAction_Click" /> |
        <asp:LinkButton ID="btlClose" runat="server" OnClick="btnClose_Click" />
    </p>
    <fieldset>
        <legend><asp:Label ID="lblpdivLoginCredentials" runat="server" /></legend>
        <table>
            <tr><td><asp:Label ID="lblKeyName" runat="server" /></td><td><asp:TextBox ID="tbxKeyName" runat="server" MaxLength="255" /></td></tr>
            <tr>
                <td><asp:Label ID="lblAuth_Server_Login_Name" runat="server" /></td>
                <td>
                    <asp:TextBox ID="tbxAuth_Server_Login_Name" runat="server" ReadOnly="true" Columns="50" />
                    <span id="btnCopyLoginName" runat="server" class="copy-button" role="button"></span>
                    <asp:Label ID="lblLoginCopied" runat="server" Text="Copied" style="display:none" />
                </td>
            </tr>
            <tr>
                <td><asp:Label ID="lblAuth_Server_Login_Password" runat="server" /></td>
                <td>
                    <asp:TextBox ID="tbxAuth_Server_Login_Password" runat="server" ReadOnly="true" Columns="50" />
                    <asp:LinkButton ID="btnNewPassword" runat="server" OnClick="btnNewPassword_Click" />
                    <span id="btnCopyLoginPass" runat="server" class="copy-button" role="button"></span>
                    <asp:Label ID="lblPasswordCopied" runat="server" Text="Copied" style="display:none" />
                </td>
            </tr>
            <tr><td><asp:Label ID="lblCreatedDate" runat="server" /></td><td><asp:TextBox ID="tbxCreatedDate" runat="server" ReadOnly="true" /></td></tr>
            <tr><td><asp:Label ID="lblLastAccessedDate" runat="server" /></td><td><asp:TextBox ID="tbxLastAccessedDate" runat="server" ReadOnly="true" /></td></tr>
            <tr><td><asp:Label ID="lblLastAccessedFrom" runat="server" /></td><td><asp:TextBox ID="tbxLastAccessedFrom" runat="server" ReadOnly="true" /></td></tr>
        </table>
    </fieldset>
    <fieldset>
        <legend><asp:Label ID="lblpdivAccessRights" runat="server" /></legend>
        <table>
            <tr id="trPermissionOptions" runat="server" visible="false">
                <td><asp:Label ID="lblAccessPermissions" runat="server" /></td>
                <td><asp:DropDownList ID="ddlAccessPermissions" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlAccessPermissions_SelectedIndexChanged" /></td>
            </tr>
        </table>
        <eo:Grid ID="Grid1" runat="server" KeyField="Permission">
            <Columns>
                <eo:CheckBoxColumn DataField="Allowed" Width="40" />
                <eo:GridColumn DataField="Permission" />
                <eo:GridColumn DataField="Methods" />
                <eo:GridColumn DataField="Category" />
            </Columns>
        </eo:Grid>
    </fieldset>
    <p>
        <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
        <asp:Button ID="btnClose" runat="server" OnClick="btnClose_Click" />
    </p>
</asp:Content>
