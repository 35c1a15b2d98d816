<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="AuditList.aspx.cs" Inherits="VelraVio.AuditList" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
<asp:ScriptManager ID="ScriptManager1" runat="server" />
<asp:UpdateProgress ID="UpdateProgress2" runat="server" AssociatedUpdatePanelID="UpdatePanel"><ProgressTemplate>...</ProgressTemplate></asp:UpdateProgress>
<asp:UpdatePanel ID="UpdatePanel" runat="server"><ContentTemplate>
<asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
<h2><asp:Label ID="lblPageHeader" runat="server" /></h2>
<table class="form-table">
    <tr id="trAdmin" runat="server">
        <td><asp:Label ID="lblClient" runat="server" /></td>
        <td><asp:DropDownList ID="ddlClient" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlClient_SelectedIndexChanged" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblUserFilter" runat="server" /></td>
        <td>
            <asp:DropDownList ID="ddlFilterComparator" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlFilterComparator_SelectedIndexChanged" />
            <asp:TextBox ID="tbxUserFilter" runat="server" Columns="30" />
            <asp:ImageButton ID="btnFilterUsers" runat="server" ImageUrl="~/images/icons-mini/check.png" OnClick="btnFilterUsers_Click" />
            <asp:CheckBox ID="cbIncludeSsoIdentity" runat="server" AutoPostBack="true" OnCheckedChanged="cbIncludeSsoIdentity_CheckedChanged" />
        </td>
    </tr>
    <tr>
        <td><asp:Label ID="lblAction" runat="server" /></td>
        <td><asp:DropDownList ID="ddlAction" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlAction_SelectedIndexChanged" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSeverity" runat="server" /></td>
        <td><asp:DropDownList ID="ddlSeverity" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlSeverity_SelectedIndexChanged" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblApiKey" runat="server" /></td>
        <td><asp:DropDownList ID="ddlApiKey" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlApiKey_SelectedIndexChanged" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblIpAddress" runat="server" /></td>
        <td><asp:DropDownList ID="ddlIpAddress" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlIpAddress_SelectedIndexChanged" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblStartDate" runat="server" /></td>
        <td>
            <eo:DatePicker ID="dtPickerStart" runat="server" AutoPostBack="true" OnSelectionChanged="dtPickerStart_SelectionChanged" />
            <asp:Label ID="lblEndDate" runat="server" />
            <eo:DatePicker ID="dtPickerEnd" runat="server" AutoPostBack="true" OnSelectionChanged="dtPickerEnd_SelectionChanged" />
        </td>
    </tr>
    <tr>
        <td><asp:Label ID="lblPageSize" runat="server" /></td>
        <td><asp:DropDownList ID="ddlPageSize" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlPageSize_SelectedIndexChanged" /></td>
    </tr>
</table>
<div class="page-actions">
    <asp:Button ID="btlDeleteCheckItems" runat="server" OnClick="btlDeleteCheckItems_Click" />
    <asp:Button ID="btnEmptyLog" runat="server" Text="Delete all" OnClick="btnEmptyLog_Click" />
    <asp:Button ID="btnResetFilters" runat="server" OnClick="btnResetFilters_Click" />
    <a href="javascript:ExportLog()">CSV</a>
</div>
<eo:Grid ID="Grid1" runat="server" KeyField="Id">
    <Columns>
        <eo:CheckBoxColumn Width="30" />
        <eo:GridColumn DataField="SeverityDisplay" Width="80" />
        <eo:GridColumn DataField="FullName" />
        <eo:GridColumn DataField="LoginName" />
        <eo:GridColumn DataField="SsoIdentity" />
        <eo:GridColumn DataField="AdjustedDate" />
        <eo:GridColumn DataField="ActionDisplay" />
        <eo:GridColumn DataField="Result" />
        <eo:GridColumn DataField="ResultCode" />
        <eo:GridColumn DataField="IPv4" />
        <eo:GridColumn DataField="IPv6" />
        <eo:GridColumn DataField="ApiKeyName" />
        <eo:GridColumn DataField="RequestData" />
    </Columns>
</eo:Grid>
<eo:Dialog ID="Dialog1" runat="server">
    <asp:Image ID="iconurl" runat="server" ImageUrl="~/images/icons-mini/attention.png" />
    <asp:Label ID="lblMessage" runat="server" />
    <div>
        <asp:Button ID="btnConfirm" runat="server" Text="Delete" OnClick="btnConfirm_Click" />
        <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
    </div>
</eo:Dialog>
</ContentTemplate></asp:UpdatePanel>
</asp:Content>
