<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="SystemAlerts.ascx.cs" Inherits="VelraVio.SystemAlerts" %>
<div id="divSystemAlertsUserControl" runat="server" class="dashboard-widget">
    <input type="hidden" id="hfSystemAlertsChart" runat="server" />
    <span id="lblChartHeader" runat="server"></span>
    <asp:DropDownList ID="ddlSystemAlertsChartType" runat="server" OnSelectedIndexChanged="ddlSystemAlertsChartType_SelectedIndexChanged" AutoPostBack="true" />
    <div id="divNoDataFound" runat="server" visible="false"><span id="lblNoDataFound" runat="server"></span></div>
    <div id="divSystemAlertsChart" runat="server" class="dashboard-chart"></div>
    <div id="divSystemAlertsClassic" runat="server">
        <table>
            <tr><td><asp:Label ID="lblThisWeek" runat="server" /> <asp:Image ID="imgActionRequiredThisWeek" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblDescActionRequiredThisWeek" runat="server" /> <asp:HyperLink ID="hlActionRequiredThisWeek" runat="server" /> <asp:Image ID="imgSevereItemsThisWeek" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblDescSevereItemsThisWeek" runat="server" /> <asp:HyperLink ID="hlSevereItemsThisWeek" runat="server" /> <asp:Image ID="imgWarningThisWeek" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblDescWarningThisWeek" runat="server" /> <asp:HyperLink ID="hlWarningThisWeek" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblLastWeek" runat="server" /> <asp:Image ID="imgActionRequiredLastWeek" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblDescActionRequiredLastWeek" runat="server" /> <asp:HyperLink ID="hlActionRequiredLastWeek" runat="server" /> <asp:Image ID="imgSevereItemsLastWeek" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblDescSevereItemsLastWeek" runat="server" /> <asp:HyperLink ID="hlSevereItemsLastWeek" runat="server" /> <asp:Image ID="imgWarningLastWeek" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblDescWarningLastWeek" runat="server" /> <asp:HyperLink ID="hlWarningLastWeek" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblThisMonth" runat="server" /> <asp:Image ID="imgActionRequiredThisMonth" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblDescActionRequiredThisMonth" runat="server" /> <asp:HyperLink ID="hlActionRequiredThisMonth" runat="server" /> <asp:Image ID="imgSevereItemsThisMonth" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblDescSevereItemsThisMonth" runat="server" /> <asp:HyperLink ID="hlSevereItemsThisMonth" runat="server" /> <asp:Image ID="imgWarningThisMonth" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblDescWarningThisMonth" runat="server" /> <asp:HyperLink ID="hlWarningThisMonth" runat="server" /></td></tr>
        </table>
    </div>
</div>
