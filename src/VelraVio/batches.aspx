<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="BatcheList.aspx.cs" Inherits="VelraVio.BatcheList" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <p>
        <asp:HyperLink ID="hplNew" runat="server" NavigateUrl="batchdetail.aspx?Id=-1" Text="New batch" /> |
        <asp:LinkButton ID="hplDeleteSelected" runat="server" OnClick="hplDeleteSelected_Click" />
    </p>
    <p><asp:Label ID="lblClient" runat="server" /> <asp:DropDownList ID="ddlClient" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlClient_SelectedIndexChanged" /></p>
    <eo:Grid ID="Grid1" runat="server" KeyField="Id" CssClass="grid">
        <Columns>
            <eo:CheckBoxColumn />
            <eo:GridColumn DataField="Id" />
            <eo:GridColumn DataField="Description" />
            <eo:GridColumn DataField="DeviceCount" />
            <eo:GridColumn DataField="Created On" />
            <eo:GridColumn DataField="Last Updated" />
            <eo:GridColumn DataField="LastUpdatedBy" />
        </Columns>
    </eo:Grid>
    <eo:ScriptEvent ID="scriptEventCommand" runat="server" OnCommand="scriptEvent_Command" />
    <eo:Dialog ID="Dialog1" runat="server">
        <asp:Image ID="iconurl" runat="server" ImageUrl="images/icons-mini/attention.png" />
        <asp:Label ID="lblMessage" runat="server" />
        <p>
            <asp:Button ID="btnConfirm" runat="server" Text="Delete" OnClick="btnConfirm_Click" />
            <asp:Button ID="btnCancel" runat="server" Text="Cancel" />
        </p>
    </eo:Dialog>
</asp:Content>
