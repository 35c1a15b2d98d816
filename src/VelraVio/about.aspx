<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="About.aspx.cs" Inherits="VelraVio.About" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <table class="form">
        <tr><td><asp:Label ID="lblImportFileFormat" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblVersion" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblLicensePath" runat="server" /></td><td><asp:Label ID="tbxLicensePath" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblLicenseFileName" runat="server" /></td><td><asp:Label ID="tbxLicenseFileName" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblStatus" runat="server" /></td><td><asp:Label ID="tbxStatus" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblLicenseVersion" runat="server" /></td><td><asp:Label ID="tbxLicenseVersion" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblLicenseHosted" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblLicenseType" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblCommunity" runat="server" /></td><td><asp:CheckBox ID="cbxCommunity" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblMaxUsers" runat="server" /></td><td><asp:Label ID="tbxMaxUsers" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblActiveUsers" runat="server" /></td><td><asp:Label ID="tbxActiveUsers" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblExpirationDate" runat="server" /></td><td><asp:Label ID="tbxExpirationDate" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblUsage" runat="server" /></td><td><asp:Label ID="tbxUsage" runat="server" /></td></tr>
        <tr><td><asp:TextBox ID="tbxUserData" runat="server" TextMode="MultiLine" /></td></tr>
        <tr><td><asp:HyperLink ID="lblSite" runat="server" /></td></tr>
    </table>
</asp:Content>
