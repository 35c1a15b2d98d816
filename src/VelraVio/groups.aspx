<%@ Page Title="" Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="GroupList.aspx.cs" Inherits="VelraVio.GroupList" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <div class="page-actions">
        <asp:HyperLink ID="hplNew" runat="server" NavigateUrl="javascript:raisesGridEvent('New', '-1');" Text="New" />
        <asp:LinkButton ID="hplDeleteSelected" runat="server" OnClick="hplDeleteSelected_Click" />
        <asp:LinkButton ID="btlClose" runat="server" OnClick="btnAction_Close" />
    </div>
    <table class="filters">
        <tr>
            <td><asp:Label ID="lblClient" runat="server" /></td>
            <td><asp:DropDownList ID="ddlClient" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlClient_SelectedIndexChanged" /></td>
        </tr>
    </table>
    <eo:Grid ID="Grid1" runat="server" KeyField="Id" CssClass="grid">
        <Columns>
            <eo:CheckBoxColumn />
            <eo:GridColumn DataField="Id" />
            <eo:GridColumn DataField="Group Name" />
            <eo:GridColumn DataField="Description" />
            <eo:GridColumn DataField="UserCount" />
        </Columns>
    </eo:Grid>
    <eo:ScriptEvent ID="scriptEventCommand" runat="server" OnCommand="scriptEvent_Command" />
    <eo:Dialog ID="Dialog1" runat="server">
        <asp:Image ID="iconurl" runat="server" ImageUrl="images/icons-mini/attention.png" />
        <asp:Label ID="lblMessage" runat="server" />
        <div>
            <asp:Button ID="btnConfirm" runat="server" Text="Delete" OnClick="btnConfirm_Click" />
            <asp:Button ID="btnCancel" runat="server" Text="Cancel" />
        </div>
    </eo:Dialog>
</asp:Content>
