<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="ContactSupport.aspx.cs" Inherits="VelraVio.ContactSupport" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <table class="form">
        <tr><td><asp:Label ID="lblpdivQuickLinks" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblSite" runat="server" /></td><td><asp:HyperLink ID="hplSite" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblHelpDeskEmail" runat="server" /></td><td><asp:HyperLink ID="hplHelpDeskEmail" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblpdivSendMessage" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblProblemArea" runat="server" /></td><td><asp:DropDownList ID="ddlProblemArea" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblPhone" runat="server" /></td><td><asp:TextBox ID="tbxPhone" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblEmail" runat="server" /></td><td><asp:TextBox ID="tbxEmail" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblDescription" runat="server" /></td><td><asp:TextBox ID="tbxDescription" runat="server" TextMode="MultiLine" /></td></tr>
    </table>
    <p><asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" /> <asp:Button ID="btnClose" runat="server" OnClick="btnAction_Close" /></p>
</asp:Content>
