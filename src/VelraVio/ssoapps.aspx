<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="SSOAppList.aspx.cs" Inherits="VelraVio.SsoAppList" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
<h2><asp:Label ID="lblPageHeader" runat="server" /></h2>
<div class="page-actions">
    <asp:LinkButton ID="hplNewCustomApp" runat="server" OnClick="hplNewCustomApp_Click" />
    <asp:LinkButton ID="btlClose" runat="server" Text="Close" OnClick="btnAction_Close" />
</div>
<eo:Grid ID="GridApps" runat="server" KeyField="Id">
    <Columns>
        <eo:GridColumn DataField="Id" Width="60" />
        <eo:GridColumn DataField="SSOAppName" />
        <eo:GridColumn DataField="AppType" />
    </Columns>
</eo:Grid>
<eo:ScriptEvent ID="scriptEventCommand" runat="server" OnCommand="scriptEvent_Command" />
<eo:Dialog ID="Dialog1" runat="server">
    <asp:Image ID="iconurl" runat="server" ImageUrl="~/images/icons-mini/attention.png" />
    <asp:Label ID="lblMessage" runat="server" />
    <div>
        <asp:Button ID="btnConfirm" runat="server" Text="Delete" OnClick="btnConfirm_Click" />
        <asp:Button ID="btnCancel" runat="server" Text="Cancel" />
    </div>
</eo:Dialog>
</asp:Content>
