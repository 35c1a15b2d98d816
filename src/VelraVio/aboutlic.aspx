<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="AboutLic.aspx.cs" Inherits="VelraVio.AboutLic" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <table class="form">
        <tr><td><asp:Label ID="lblNewLicense" runat="server" /></td><td><asp:TextBox ID="tbxLicenseData" runat="server" TextMode="MultiLine" /></td></tr>
        <tr><td><asp:Label ID="pdivLicDetails" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblStatus" runat="server" /></td><td><asp:Label ID="tbxStatus" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblLicenseVersion" runat="server" /></td><td><asp:Label ID="tbxLicenseVersion" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblLicenseHosted" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblLicenseType" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblSSOAlllowed" runat="server" /></td><td><asp:CheckBox ID="cbxSSOAlllowed" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblCommunity" runat="server" /></td><td><asp:CheckBox ID="cbxCommunity" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblMaxUsers" runat="server" /></td><td><asp:Label ID="tbxMaxUsers" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblExpirationDate" runat="server" /></td><td><asp:Label ID="tbxExpirationDate" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblUsage" runat="server" /></td><td><asp:Label ID="tbxUsage" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblUserData" runat="server" /></td><td><asp:Label ID="tbxUserData" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblCurrentHost" runat="server" /></td><td><asp:Label ID="tbxCurrentHost" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblJsonDetailsTitle" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblJsonEdition" runat="server" /></td><td><asp:Label ID="tbxJsonEdition" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblJsonProductVersion" runat="server" /></td><td><asp:Label ID="tbxJsonProductVersion" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblJsonMaxTokens" runat="server" /></td><td><asp:Label ID="tbxJsonMaxTokens" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblJsonComponents" runat="server" /></td><td><asp:Label ID="tbxJsonComponents" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblJsonPlatforms" runat="server" /></td><td><asp:Label ID="tbxJsonPlatforms" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblJsonCompanyName" runat="server" /></td><td><asp:Label ID="tbxJsonCompanyName" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblJsonContact" runat="server" /></td><td><asp:Label ID="tbxJsonContact" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblJsonEmail" runat="server" /></td><td><asp:Label ID="tbxJsonEmail" runat="server" /></td></tr>
    </table>
    <p><asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" /> <asp:Button ID="btnSave" runat="server" OnClick="btnAction_Save" /> <asp:Button ID="btnActionClose" runat="server" OnClick="btnAction_Close" /></p>
</asp:Content>
