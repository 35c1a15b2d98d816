<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="home.aspx.cs" Inherits="VelraVio.Home" %>
<%@ Register Src="~/Authentications.ascx" TagPrefix="uc" TagName="Authentications" %>
<%@ Register Src="~/AuthenticationsByApiKeyAndIp.ascx" TagPrefix="uc" TagName="AuthenticationsByApiKeyAndIp" %>
<%@ Register Src="~/AuthenticationsByDateRangeDaily.ascx" TagPrefix="uc" TagName="AuthenticationsByDateRangeDaily" %>
<%@ Register Src="~/AuthenticationsByDateRangeWeekly.ascx" TagPrefix="uc" TagName="AuthenticationsByDateRangeWeekly" %>
<%@ Register Src="~/AuthenticationsByDateRangeMonthly.ascx" TagPrefix="uc" TagName="AuthenticationsByDateRangeMonthly" %>
<%@ Register Src="~/SystemAlerts.ascx" TagPrefix="uc" TagName="SystemAlerts" %>
<%@ Register Src="~/Tokens.ascx" TagPrefix="uc" TagName="Tokens" %>
<%@ Register Src="~/Users.ascx" TagPrefix="uc" TagName="Users" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePartialRendering="false" />
    <asp:UpdateProgress ID="UpdateProgress2" runat="server"><ProgressTemplate>...</ProgressTemplate></asp:UpdateProgress>
    <asp:UpdatePanel ID="UpdatePanel" runat="server">
        <ContentTemplate>
            <table class="filters">
                <tr id="trAdmin" runat="server">
                    <td><asp:Label ID="lblClient" runat="server" /></td>
                    <td><asp:DropDownList ID="ddlClient" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlClient_SelectedIndexChanged" /></td>
                </tr>
            </table>
            <p><asp:Button ID="btnSaveChartType" runat="server" OnClick="btnSaveChartType_Click" /></p>
            <div class="dashboard">
                <div id="divAuthentications" runat="server" visible="false">
                    <asp:UpdatePanel ID="AuthenticationsPanel" runat="server"><ContentTemplate>
                        <uc:Authentications ID="AuthenticationsDashboardControl" runat="server" />
                    </ContentTemplate></asp:UpdatePanel>
                </div>
                <div id="divSystemAlerts" runat="server" visible="false">
                    <asp:UpdatePanel ID="SystemAlertsUpdatePanel" runat="server"><ContentTemplate>
                        <uc:SystemAlerts ID="SystemAlertsDashboardControl" runat="server" />
                    </ContentTemplate></asp:UpdatePanel>
                </div>
                <div id="divTokens" runat="server" visible="false">
                    <asp:UpdatePanel ID="TokensUpdatePanel" runat="server"><ContentTemplate>
                        <uc:Tokens ID="TokensDashboardControl" runat="server" />
                    </ContentTemplate></asp:UpdatePanel>
                </div>
                <div id="divUsers" runat="server" visible="false">
                    <asp:UpdatePanel ID="UsersUpdatePanel" runat="server"><ContentTemplate>
                        <uc:Users ID="UsersDashboardControl" runat="server" />
                    </ContentTemplate></asp:UpdatePanel>
                </div>
                <div id="divAuthenticationsByDateRangeDaily" runat="server" visible="false">
                    <asp:UpdatePanel ID="AuthenticationsByDateRangeDailyPanel" runat="server"><ContentTemplate>
                        <uc:AuthenticationsByDateRangeDaily ID="AuthenticationsByDateRangeDailyDashboardControl" runat="server" />
                    </ContentTemplate></asp:UpdatePanel>
                </div>
                <div id="divAuthenticationsByDateRangeWeekly" runat="server" visible="false">
                    <asp:UpdatePanel ID="AuthenticationsByDateRangeWeeklyPanel" runat="server"><ContentTemplate>
                        <uc:AuthenticationsByDateRangeWeekly ID="AuthenticationsByDateRangeWeeklyDashboardControl" runat="server" />
                    </ContentTemplate></asp:UpdatePanel>
                </div>
                <div id="divAuthenticationsByDateRangeMonthly" runat="server" visible="false">
                    <asp:UpdatePanel ID="AuthenticationsByDateRangeMonthlyPanel" runat="server"><ContentTemplate>
                        <uc:AuthenticationsByDateRangeMonthly ID="AuthenticationsByDateRangeMonthlyDashboardControl" runat="server" />
                    </ContentTemplate></asp:UpdatePanel>
                </div>
                <div id="divAuthenticationsByApiKeyAndIp" runat="server" visible="false">
                    <asp:UpdatePanel ID="AuthenticationsByApiKeyAndIpPanel" runat="server"><ContentTemplate>
                        <uc:AuthenticationsByApiKeyAndIp ID="AuthenticationsByApiKeyAndIpDashboardControl" runat="server" />
                    </ContentTemplate></asp:UpdatePanel>
                </div>
            </div>
        </ContentTemplate>
    </asp:UpdatePanel>
    <script type="text/javascript">
        // The widgets' charts: each hidden field ...Chart holds the JSON of one view model or a list of them.
        document.addEventListener('DOMContentLoaded', function () { if (!<%= DisableCharts() ? "true" : "false" %>) { DrawCharts(); } });
    </script>
</asp:Content>
