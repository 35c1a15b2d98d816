<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="BroadcastMessage.aspx.cs" Inherits="VelraVio.BroadcastMessage" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <table class="form">
        <tr><td><asp:Label ID="lblEmailFormat" runat="server" /></td><td><asp:DropDownList ID="ddlEmailFormat" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblSubject" runat="server" /></td><td><asp:TextBox ID="tbxSubject" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblDescription" runat="server" /></td><td><asp:TextBox ID="tbxDescription" runat="server" TextMode="MultiLine" /></td></tr>
        <tr><td><asp:Label ID="lblDistributionList" runat="server" /></td><td><asp:TextBox ID="tbxDistributionList" runat="server" TextMode="MultiLine" /></td></tr>
    </table>
    <p><asp:Button ID="btnCopy" runat="server" /> <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" /> <asp:Button ID="btnClose" runat="server" OnClick="btnAction_Close" /></p>
</asp:Content>
