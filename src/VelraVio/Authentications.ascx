<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="Authentications.ascx.cs" Inherits="VelraVio.Authentications" %>
<div id="divAuthenticationsUserControl" runat="server" class="dashboard-widget">
    <input type="hidden" id="hfAuthenticationsChart" runat="server" />
    <span id="lblChartHeader" runat="server"></span>
    <asp:DropDownList ID="ddlAuthenticationsChartType" runat="server" OnSelectedIndexChanged="ddlAuthenticationsChartType_SelectedIndexChanged" AutoPostBack="true" />
    <div id="divNoDataFound" runat="server" visible="false"><span id="lblNoDataFound" runat="server"></span></div>
    <div id="divAuthenticationsChart" runat="server" class="dashboard-chart"></div>
    <div id="divAuthenticationsClassic" runat="server">
        <table>
            <tr><td><asp:Label ID="lblThisWeek" runat="server" /> <asp:Image ID="imgSuccessfulThisWeek" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblDescSuccessThisWeek" runat="server" /> <asp:Label ID="lblSuccessfulThisWeek" runat="server" /> <asp:Image ID="imgFailedThisWeek" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblDescFailedThisWeek" runat="server" /> <asp:Label ID="lblFailedThisWeek" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblLastWeek" runat="server" /> <asp:Image ID="imgSuccessfulLastWeek" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblDescSuccessLastWeek" runat="server" /> <asp:Label ID="lblSuccessfulLastWeek" runat="server" /> <asp:Image ID="imgFailedLastWeek" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblDescFailedLastWeek" runat="server" /> <asp:Label ID="lblFailedLastWeek" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblThisMonth" runat="server" /> <asp:Image ID="imgSuccessfulThisMonth" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblDescSuccessThisMonth" runat="server" /> <asp:Label ID="lblSuccessfulThisMonth" runat="server" /> <asp:Image ID="imgFailedThisMonth" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblDescFailedThisMonth" runat="server" /> <asp:Label ID="lblFailedThisMonth" runat="server" /></td></tr>
        </table>
    </div>
</div>
