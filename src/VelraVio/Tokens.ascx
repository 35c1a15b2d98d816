<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="Tokens.ascx.cs" Inherits="VelraVio.Tokens" %>
<div id="divTokensUserControl" runat="server" class="dashboard-widget">
    <input type="hidden" id="hfTokensChart" runat="server" />
    <span id="lblChartHeader" runat="server"></span>
    <asp:DropDownList ID="ddlTokensChartType" runat="server" OnSelectedIndexChanged="ddlTokensChartType_SelectedIndexChanged" AutoPostBack="true" />
    <div id="divNoDataFound" runat="server" visible="false"><span id="lblNoDataFound" runat="server"></span></div>
    <div id="divTokensStatusChart" runat="server" class="dashboard-chart"></div>
    <div id="divTokensCountChart" runat="server" class="dashboard-chart"></div>
    <div id="divTokensClassic" runat="server">
        <table>
            <tr><td><asp:Label ID="lblEnabled" runat="server" /> <asp:Image ID="imgEnabledCount" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblEnabledCount" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblDisabled" runat="server" /> <asp:Image ID="imgDisabledCount" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblDisabledCount" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblNew" runat="server" /> <asp:Image ID="imgNewCount" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblNewCount" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblMobileTokens" runat="server" /> <asp:Image ID="imgMobileTokensCount" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblMobileTokensCount" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblHardTokens" runat="server" /> <asp:Image ID="imgHardTokensCount" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblHardTokensCount" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblDesktopTokens" runat="server" /> <asp:Image ID="imgDesktopTokensCount" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblDesktopTokensCount" runat="server" /></td></tr>
            <tr><td><asp:Label ID="lblSecurityKeyRings" runat="server" /> <asp:Image ID="imgSecurityKeyRingsCount" runat="server" ImageUrl="images/icons-mini/blank.png" /> <asp:Label ID="lblSecurityKeyRingsCount" runat="server" /></td></tr>
        </table>
    </div>
</div>
