<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="LicenseMonitorTest.aspx.cs" Inherits="VelraVio.Diagnostics.LicenseMonitorTest" %>
<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<head>
    <meta charset="utf-8" />
    <title>License monitor test</title>
    <style type="text/css">
        body { font-family: Arial, Helvetica, sans-serif; font-size: 13px; }
        .ok { color: #229954; } .warn { color: #d68910; } .err { color: #c0392b; }
        pre { background: #f4f4f4; padding: 8px; }
    </style>
</head>
<body>
<form id="form1" runat="server">
<asp:Panel ID="pnlDenied" runat="server" Visible="false">
    <p>This diagnostic page is for a super admin on the server itself.</p>
</asp:Panel>
<asp:Panel ID="pnlContent" runat="server">
    <h2>License monitor</h2>
    <table>
        <tr><td>License file read:</td><td><asp:Label ID="lblLicenseRead" runat="server" /></td></tr>
        <tr><td>License error:</td><td><asp:Label ID="lblLicenseError" runat="server" /></td></tr>
        <tr><td>Has expiration date:</td><td><asp:Label ID="lblHasExpiration" runat="server" /></td></tr>
        <tr><td>Expiration date:</td><td><asp:Label ID="lblExpirationDate" runat="server" /></td></tr>
        <tr><td>Days until expiration:</td><td><asp:Label ID="lblDaysUntil" runat="server" /></td></tr>
        <tr><td>Would notify:</td><td><asp:Label ID="lblShouldNotify" runat="server" /></td></tr>
        <tr><td>Sent today:</td><td><asp:Label ID="lblSentToday" runat="server" /></td></tr>
        <tr><td>Hosted install:</td><td><asp:Label ID="lblHosted" runat="server" /></td></tr>
        <tr><td>Max users:</td><td><asp:Label ID="lblMaxUsers" runat="server" /></td></tr>
    </table>
    <h3><asp:Label ID="lblAdminGridHeader" runat="server" /></h3>
    <asp:GridView ID="gvAdmins" runat="server" AutoGenerateColumns="false">
        <Columns>
            <asp:BoundField DataField="LoginName" HeaderText="Login name" />
            <asp:BoundField DataField="Email" HeaderText="E-mail" />
            <asp:BoundField DataField="PartnerId" HeaderText="Partner Id" />
            <asp:BoundField DataField="Role" HeaderText="Role" />
            <asp:BoundField DataField="HasEmail" HeaderText="Receives mail" HtmlEncode="false" />
        </Columns>
    </asp:GridView>
    <asp:Panel ID="pnlTenantLicenses" runat="server" Visible="false">
        <h3>Tenant licenses</h3>
        <asp:GridView ID="gvTenants" runat="server" AutoGenerateColumns="false">
            <Columns>
                <asp:BoundField DataField="PartnerId" HeaderText="Partner Id" />
                <asp:BoundField DataField="ExpirationDate" HeaderText="Expires" />
                <asp:BoundField DataField="DaysDisplay" HeaderText="Days" HtmlEncode="false" />
                <asp:BoundField DataField="MaxUsers" HeaderText="Max users" />
                <asp:BoundField DataField="WillNotify" HeaderText="Would notify" HtmlEncode="false" />
                <asp:BoundField DataField="SentToday" HeaderText="Sent today" HtmlEncode="false" />
            </Columns>
        </asp:GridView>
    </asp:Panel>
    <h3>Run the check</h3>
    <table>
        <tr><td>Days override:</td><td><asp:TextBox ID="txtDaysOverride" runat="server" Columns="6" /></td></tr>
        <tr><td>Expiration date override (yyyy-MM-dd):</td><td><asp:TextBox ID="txtExpirationDateOverride" runat="server" Columns="12" /></td></tr>
        <tr>
            <td>Install type override:</td>
            <td>
                <asp:DropDownList ID="ddlInstallTypeOverride" runat="server">
                    <asp:ListItem Value="" Text="(from the license)" />
                    <asp:ListItem Value="hosted" Text="Hosted" />
                    <asp:ListItem Value="nonhosted" Text="Not hosted" />
                </asp:DropDownList>
            </td>
        </tr>
        <tr><td></td><td><asp:CheckBox ID="chkSkipSentToday" runat="server" Text="Skip the sent-today check" /></td></tr>
        <tr><td></td><td><asp:CheckBox ID="chkDryRun" runat="server" Text="Dry run (send no mail)" Checked="true" /></td></tr>
    </table>
    <asp:Button ID="btnRunCheck" runat="server" Text="Run check" OnClick="btnRunCheck_Click" />
    <asp:Button ID="btnRunAsync" runat="server" Text="Run the timer callback" OnClick="btnRunAsync_Click" />
    <asp:Button ID="btnRefresh" runat="server" Text="Refresh" OnClick="btnRefresh_Click" />
    <h3>Today's notification records</h3>
    <asp:GridView ID="gvDedupRecords" runat="server" AutoGenerateColumns="false">
        <Columns>
            <asp:BoundField DataField="AuditId" HeaderText="Audit Id" />
            <asp:BoundField DataField="PartnerIdDisplay" HeaderText="Partner Id" HtmlEncode="false" />
            <asp:BoundField DataField="DaysValue" HeaderText="Days" />
            <asp:BoundField DataField="RecordedAt" HeaderText="Recorded" />
            <asp:BoundField DataField="ResultSnippet" HeaderText="Result" />
        </Columns>
    </asp:GridView>
    <div>
        Seed a record:
        <asp:DropDownList ID="ddlSeedDays" runat="server">
            <asp:ListItem Value="90" Text="90 days" />
            <asp:ListItem Value="60" Text="60 days" />
            <asp:ListItem Value="30" Text="30 days" />
            <asp:ListItem Value="14" Text="14 days" />
            <asp:ListItem Value="7" Text="7 days" />
            <asp:ListItem Value="3" Text="3 days" />
            <asp:ListItem Value="1" Text="1 day" />
        </asp:DropDownList>
        <asp:DropDownList ID="ddlSeedPartnerId" runat="server">
            <asp:ListItem Value="-1" Text="System-wide (Partner Id NULL)" />
        </asp:DropDownList>
        <asp:Button ID="btnSeedDedup" runat="server" Text="Seed" OnClick="btnSeedDedup_Click" />
        <asp:Button ID="btnClearDedup" runat="server" Text="Clear today's records" OnClick="btnClearDedup_Click" />
    </div>
    <pre><asp:Literal ID="litResult" runat="server" /></pre>
</asp:Panel>
</form>
</body>
</html>
