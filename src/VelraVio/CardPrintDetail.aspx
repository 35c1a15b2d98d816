<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="CardPrintDetail.aspx.cs" Inherits="VelraVio.CardPrintDetail" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <p>
        <asp:Label ID="lblSerialNumber" runat="server" />
        <asp:TextBox ID="tbxSerialNumber" runat="server" ReadOnly="true" />
    </p>
    <p>
        <asp:Button ID="btnAction" runat="server" OnClick="btnActionPrint_Click" />
        <asp:Button ID="btnActionClose" runat="server" OnClick="btnAction_Close" />
    </p>
</asp:Content>
