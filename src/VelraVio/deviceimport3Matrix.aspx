<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="deviceimport3matrix.aspx.cs" Inherits="VelraVio.Deviceimport3Matrix" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <table class="form">
        <tr>
            <td><asp:Label ID="lblClient" runat="server" /></td>
            <td><asp:DropDownList ID="ddlClientData" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblManufacturer" runat="server" /></td>
            <td><asp:DropDownList ID="ddlManufacturerData" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblOTP_Length" runat="server" /></td>
            <td><asp:DropDownList ID="ddlOTP_LengthData" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblTokenAlias" runat="server" Text="Token alias" /></td>
            <td><asp:TextBox ID="tbxTokenAlias" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblAddtionalComments" runat="server" /></td>
            <td><asp:TextBox ID="tbxAddtionalComments" runat="server" TextMode="MultiLine" /></td>
        </tr>
    </table>
    <p>
        <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
        <asp:Button ID="btnClose" runat="server" OnClick="btnAction_Close" />
    </p>
</asp:Content>
