<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="AuthenticationsByDateRangeWeekly.ascx.cs" Inherits="VelraVio.AuthenticationsByDateRangeWeekly" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<div id="divAuthenticationsByDateRangeWeeklyUserControl" runat="server" class="dashboard-widget">
    <input type="hidden" id="hfAuthenticationsByDateRangeWeeklyChart" runat="server" />
    <span id="lblChartHeader" runat="server"></span>
    <asp:DropDownList ID="ddlAuthenticationsByDateRangeWeeklyChartType" runat="server" OnSelectedIndexChanged="ddlAuthenticationsByDateRangeWeeklyChartType_SelectedIndexChanged" AutoPostBack="true" />
    <asp:Label ID="lblStartDate" runat="server" />
    <eo:DatePicker AutoPostBack="true" ID="dtPickerStart" runat="server" />
    <asp:Label ID="lblEndDate" runat="server" />
    <eo:DatePicker AutoPostBack="true" ID="dtPickerEnd" runat="server" />
    <asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
    <div id="divNoDataFound" runat="server" visible="false"><span id="lblNoDataFound" runat="server"></span></div>
    <div id="divAuthenticationsByDateRangeWeeklyChart" runat="server" class="dashboard-chart"></div>
</div>
