<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="AuthenticationsByApiKeyAndIp.ascx.cs" Inherits="VelraVio.AuthenticationsByApiKeyAndIp" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<div id="divAuthenticationsByApiKeyAndIpUserControl" runat="server" class="dashboard-widget">
    <input type="hidden" id="hfAuthenticationsByApiKeyAndIpChart" runat="server" />
    <span id="lblChartHeader" runat="server"></span>
    <asp:DropDownList ID="ddlAuthenticationsByApiKeyAndIpChartType" runat="server" OnSelectedIndexChanged="ddlAuthenticationsByApiKeyAndIpChartType_SelectedIndexChanged" AutoPostBack="true" />
    <asp:Label ID="lblStartDate" runat="server" />
    <eo:DatePicker AutoPostBack="true" ID="dtPickerStart" runat="server" />
    <asp:Label ID="lblEndDate" runat="server" />
    <eo:DatePicker AutoPostBack="true" ID="dtPickerEnd" runat="server" />
    <asp:Label ID="lblApiKey" runat="server" />
    <asp:DropDownList ID="ddlApiKey" runat="server" />
    <asp:Label ID="lblIpAddress" runat="server" />
    <asp:DropDownList ID="ddlIpAddress" runat="server" />
    <asp:Button ID="btnFilter" runat="server" OnClick="btnFilter_Click" />
    <asp:Button ID="btnClearFilters" runat="server" OnClick="btnClearFilters_Click" />
    <asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
    <div id="divNoDataFound" runat="server" visible="false"><span id="lblNoDataFound" runat="server"></span></div>
    <div id="divAuthenticationsByApiKeyAndIpChart" runat="server" class="dashboard-chart"></div>
</div>
