<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="Users.ascx.cs" Inherits="VelraVio.Users" %>
<div id="divUsersUserControl" runat="server" class="dashboard-widget">
    <input type="hidden" id="hfUsersChart" runat="server" />
    <span id="lblChartHeader" runat="server"></span>
    <asp:DropDownList ID="ddlUsersChartType" runat="server" OnSelectedIndexChanged="ddlUsersChartType_SelectedIndexChanged" AutoPostBack="true" />
    <div id="divNoDataFound" runat="server" visible="false"><span id="lblNoDataFound" runat="server"></span></div>
    <div id="divUsersChart" runat="server" class="dashboard-chart"></div>
    <div id="divUsersClassic" runat="server">
        <table>
            <tr><td><asp:Label ID="lblLicensed" runat="server" /> <asp:Label ID="lblLicensedUsers" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblTotalCount" runat="server" /> <asp:Label ID="lblDescNewUsersCount" runat="server" /> <asp:Label ID="lblNewUsersCount" runat="server" /> <asp:Label ID="lblDescDisabledUsersCount" runat="server" /> <asp:Label ID="lblDisabledUsersCount" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblThisWeek" runat="server" /> <asp:Label ID="lblDescNewUsersThisWeek" runat="server" /> <asp:Label ID="lblNewUsersThisWeek" runat="server" /> <asp:Label ID="lblDescDisabledUsersThisWeek" runat="server" /> <asp:Label ID="lblDisabledUsersThisWeek" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblLastWeek" runat="server" /> <asp:Label ID="lblDescNewUsersLastWeek" runat="server" /> <asp:Label ID="lblNewUsersLastWeek" runat="server" /> <asp:Label ID="lblDescDisabledUsersLastWeek" runat="server" /> <asp:Label ID="lblDisabledUsersLastWeek" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblThisMonth" runat="server" /> <asp:Label ID="lblDescNewUsersThisMonth" runat="server" /> <asp:Label ID="lblNewUsersThisMonth" runat="server" /> <asp:Label ID="lblDescDisabledUsersThisMonth" runat="server" /> <asp:Label ID="lblDisabledUsersThisMonth" runat="server" /></td></tr>
        </table>
    </div>
</div>
