<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="duplicate_device.aspx.cs" Inherits="VelraVio.DuplicateDevice" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePartialRendering="false" />
    <asp:UpdatePanel ID="UpdatePanel" runat="server">
        <ContentTemplate>
            <asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
            <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
            <table class="form">
                <tr>
                    <td><asp:Label ID="lblPrinted_Serial_Number" runat="server" /></td>
                    <td><asp:TextBox ID="tbxPrinted_Serial_NumberData" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblPartnerUserName" runat="server" /></td>
                    <td><asp:DropDownList ID="ddlAssigned_Partner_User_IdData" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblSearch" runat="server" Text="Find" /></td>
                    <td>
                        <asp:TextBox ID="tbxUserFilter" runat="server" />
                        <asp:ImageButton ID="btnFilterUsers" runat="server" ImageUrl="images/icons-mini/find.png" AlternateText="Find" OnClick="btnFilterUsers_Click" />
                    </td>
                </tr>
            </table>
            <p>
                <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
                <asp:Button ID="btnActionClose" runat="server" OnClick="btnAction_Close" />
            </p>
        </ContentTemplate>
    </asp:UpdatePanel>
    <asp:UpdateProgress ID="UpdateProgress2" runat="server" AssociatedUpdatePanelID="UpdatePanel"><ProgressTemplate>Working...</ProgressTemplate></asp:UpdateProgress>
</asp:Content>
