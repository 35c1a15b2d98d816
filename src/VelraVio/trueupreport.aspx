<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="trueupreport.aspx.cs" Inherits="VelraVio.trueupreport" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <table class="form">
        <tr><td><asp:Label ID="Label2" runat="server" /></td></tr>
        <tr><td><div id="divTrueUpReportGenerator" runat="server"></div></td></tr>
        <tr><td><asp:Label ID="lblAccountSelectionHeader" runat="server" /></td><td><table><tr id="trAdmin" runat="server"><td></td></tr></table></td></tr>
        <tr><td><asp:Label ID="lblClient" runat="server" /></td><td><asp:DropDownList ID="ddlClient" runat="server" OnSelectedIndexChanged="ddlClient_SelectedIndexChanged" AutoPostBack="true" /></td></tr>
        <tr><td><asp:Label ID="lblAccountDetails" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblMaxUsersLicensed" runat="server" /></td><td><asp:TextBox ID="tbxMaxUsersLicensed" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblAccountExpiration" runat="server" /></td><td><eo:DatePicker ID="dtPickerStart" runat="server" OnSelectionChanged="dtPickerStart_SelectionChanged" AutoPostBack="true" /></td></tr>
        <tr><td><asp:Label ID="lblReportOptions" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblIncludeNewUsers" runat="server" /></td><td><asp:CheckBox ID="chkIncludeNewUsers" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblIncludeExistingUsers" runat="server" /></td><td><asp:CheckBox ID="chkIncludeExistingUsers" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblIncludeDisabledUsers" runat="server" /></td><td><asp:CheckBox ID="chkIncludeDisabledUsers" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label1" runat="server" /></td></tr>
        <tr><td><asp:TextBox ID="tbxMonthlyFee" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblColumnOptions" runat="server" /></td><td><table id="tblColumnOptions" runat="server"><tr><td></td></tr></table></td></tr>
        <tr><td><asp:Label ID="lblIncludeLoginName" runat="server" /></td><td><asp:CheckBox ID="chkIncludeLoginName" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblIncludeUserRole" runat="server" /></td><td><asp:CheckBox ID="chkIncludeUserRole" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblIncludeCreatedDate" runat="server" /></td><td><asp:CheckBox ID="chkIncludeCreatedDate" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblIncludeLastLoginDate" runat="server" /></td><td><asp:CheckBox ID="chkIncludeLastLoginDate" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblIncludeUsername" runat="server" /></td><td><asp:CheckBox ID="chkIncludeUsername" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblIncludeDisabledDate" runat="server" /></td><td><asp:CheckBox ID="chkIncludeDisabledDate" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblIncludeProratedMonths" runat="server" /></td><td><asp:CheckBox ID="chkIncludeProratedMonths" runat="server" /></td></tr>
    </table>
    <p><asp:Button ID="btnDownload" runat="server" OnClick="btnDownload_Click" /></p>
</asp:Content>
