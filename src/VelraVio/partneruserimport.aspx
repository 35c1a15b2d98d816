<%@ Page Title="" Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="PartnerUserImport.aspx.cs" Inherits="VelraVio.PartnerUserImport1" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <table class="form">
        <tr>
            <td><asp:Label ID="lblUserImportType" runat="server" /></td>
            <td><asp:DropDownList ID="ddlUserImportType" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlUserImportType_SelectedIndexChanged" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblImportFile" runat="server" /></td>
            <td><asp:FileUpload ID="FileUpload1" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblADEndPoint" runat="server" /></td>
            <td><asp:TextBox ID="tbxADEndPoint" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblADDC" runat="server" /></td>
            <td><asp:TextBox ID="tbxADDC" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblADOU" runat="server" /></td>
            <td><asp:TextBox ID="tbxADOU" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblADUsername" runat="server" /></td>
            <td><asp:TextBox ID="tbxADUsername" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblADPassword" runat="server" /></td>
            <td><asp:TextBox ID="tbxADPassword" runat="server" TextMode="Password" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblFilterHelper" runat="server" /></td>
            <td>
                <asp:DropDownList ID="ddlFilterHelper" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlFilterHelper_SelectedIndexChanged" />
                <asp:Button ID="btnShowGroups" runat="server" OnClick="btnShowGroups_Click" />
            </td>
        </tr>
        <tr>
            <td><asp:Label ID="lblADFilter" runat="server" /></td>
            <td><asp:TextBox ID="tbxADFilter" runat="server" Width="400" /></td>
        </tr>
    </table>
    <div class="form-buttons">
        <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
        <asp:Button ID="btnClose" runat="server" OnClick="btnAction_Close" />
    </div>
</asp:Content>
