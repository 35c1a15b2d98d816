<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="deviceimport2.cs" Inherits="VelraVio.DeviceImport2" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <h2><asp:Label ID="lblpdivImportSampleData" runat="server" /></h2>
    <table class="import-sample">
        <asp:PlaceHolder ID="dynamicformheader" runat="server" />
    </table>
    <p><asp:CheckBox ID="chkFileHasHeaderRecord" runat="server" /> <asp:Label ID="lblFileHasHeaderRecord" runat="server" /></p>
    <h2><asp:Label ID="lblpdivImportMapFields" runat="server" /></h2>
    <table class="import-map">
        <asp:PlaceHolder ID="dynamicform" runat="server" />
    </table>
    <p>
        <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
        <asp:Button ID="btnClose" runat="server" OnClick="btnAction_Close" />
    </p>
</asp:Content>
