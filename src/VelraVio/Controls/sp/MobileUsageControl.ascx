<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="MobileUsageControl.ascx.cs" Inherits="VelraVio.Controls.sp.MobileUsageControl" %>
<div class="mobile-usage">
    <asp:Label ID="lblMobileUsage" runat="server" />
    <asp:CheckBox ID="cbOath" runat="server" AutoPostBack="true" OnCheckedChanged="cbOath_Clicked" />
    <asp:CheckBox ID="cbPush" runat="server" AutoPostBack="true" OnCheckedChanged="cbPush_Clicked" />
    <asp:CheckBox ID="cbPushFido" runat="server" AutoPostBack="true" OnCheckedChanged="cbPushFido_Clicked" />
    <asp:CheckBox ID="cbPasswordless" runat="server" AutoPostBack="true" OnCheckedChanged="cbPasswordless_Clicked" />
    <asp:CheckBox ID="cbRequireCredentials" runat="server" />
</div>
