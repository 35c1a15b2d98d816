<%@ Page Title="" Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="PartnerUserImport4.aspx.cs" Inherits="VelraVio.PartnerUserImport4" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <h2><asp:Label ID="lblpdivImportSummary" runat="server" /></h2>
    <table class="form">
        <tr><td><asp:Label ID="lblStartTime" runat="server" /></td><td><asp:Label ID="lblStartTimeData" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblEndTime" runat="server" /></td><td><asp:Label ID="lblEndTimeData" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblFileName" runat="server" /></td><td><asp:Label ID="lblFileNameData" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblTotalRecords" runat="server" /></td><td><asp:Label ID="lblTotalRecordsData" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblUserRecordsAdded" runat="server" /></td><td><asp:Label ID="lblUserRecordsAddedData" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblUserRecordsUpdated" runat="server" /></td><td><asp:Label ID="lblUserRecordsUpdatedData" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblUserRecordsWithErrors" runat="server" /></td><td><asp:Label ID="lblUserRecordsWithErrorsData" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblEmailErrorCount" runat="server" /></td><td><asp:Label ID="lblEmailErrorCountData" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblEmailMissingCount" runat="server" /></td><td><asp:Label ID="lblEmailMissingCountData" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lbllEmailSuccessCount" runat="server" /></td><td><asp:Label ID="lbllEmailSuccessCountData" runat="server" /></td></tr>
    </table>
    <div class="form-buttons">
        <asp:Button ID="btnClose" runat="server" OnClick="btnAction_Close" />
    </div>
    <h2><asp:Label ID="lblErorListHeader" runat="server" /></h2>
    <table class="import-log">
        <asp:PlaceHolder ID="ErrorMap" runat="server" />
    </table>
</asp:Content>
