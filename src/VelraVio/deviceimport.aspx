<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="deviceimport1.aspx.cs" Inherits="VelraVio.DeviceImport1" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <table class="form">
        <tr>
            <td><asp:Label ID="lblImportFile" runat="server" /></td>
            <td><asp:FileUpload ID="FileUpload1" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblImportFileFormat" runat="server" /></td>
            <td><asp:DropDownList ID="ddlImportFormat" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblImportFileEncryption" runat="server" /></td>
            <td><asp:DropDownList ID="ddlEncryption" runat="server" /></td>
        </tr>
    </table>
    <p>
        <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
        <asp:Button ID="btnClose" runat="server" OnClick="btnAction_Close" />
    </p>
</asp:Content>
