<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="DeviceImport4.aspx.cs" Inherits="VelraVio.DeviceImport4" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <h2><asp:Label ID="lblpdivImportSummary" runat="server" /></h2>
    <table class="form">
        <tr><td><asp:Label ID="lblStatus" runat="server" /></td><td><asp:Label ID="lblStatusData" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblFileName" runat="server" /></td><td><asp:Label ID="lblFileNameData" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblTotalRecords" runat="server" /></td><td><asp:Label ID="lblTotalRecordsData" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblTotalDeviceRecords" runat="server" /></td><td><asp:Label ID="lblTotalDeviceRecordsData" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblDeviceRecordsAdded" runat="server" /></td><td><asp:Label ID="lblDeviceRecordsAddedData" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblDeviceRecordsWithErrors" runat="server" /></td><td><asp:Label ID="lblDeviceRecordsWithErrorsData" runat="server" /></td></tr>
    </table>
    <h2><asp:Label ID="lblErorListHeader" runat="server" /></h2>
    <table class="import-log">
        <asp:PlaceHolder ID="ErrorMap" runat="server" />
    </table>
    <p><asp:Button ID="btnClose" runat="server" OnClick="btnAction_Close" /></p>
</asp:Content>
