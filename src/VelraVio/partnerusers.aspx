<%@ Page Title="" Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="partneruser.aspx.cs" Inherits="VelraVio.PartnerUserList" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" />
    <asp:UpdateProgress ID="UpdateProgress1" runat="server" AssociatedUpdatePanelID="UpdatePanel"><ProgressTemplate>...</ProgressTemplate></asp:UpdateProgress>
    <asp:UpdatePanel ID="UpdatePanel" runat="server">
        <ContentTemplate>
            <asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
            <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
            <div class="page-actions">
                <asp:HyperLink ID="hplNew" runat="server" NavigateUrl="javascript:raisesGridEvent('New', '-1');" />
                <asp:LinkButton ID="hplDeleteSelected" runat="server" OnClick="hplDeleteSelected_Click" />
            </div>
            <table class="filters">
                <tr id="trAdmin" runat="server">
                    <td><asp:Label ID="lblClient" runat="server" /></td>
                    <td><asp:DropDownList ID="ddlClient" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlClient_SelectedIndexChanged" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblRoleFilter" runat="server" /></td>
                    <td><asp:DropDownList ID="ddlRoleFilter" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlFilterRole_SelectedIndexChanged" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblVIPFilter" runat="server" /></td>
                    <td><asp:CheckBox ID="chkboxVIPFilter" runat="server" AutoPostBack="true" OnCheckedChanged="chkboxVIPFilter_CheckedChanged" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblUserFilter" runat="server" /></td>
                    <td>
                        <asp:DropDownList ID="ddlFilterComparator" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlFilterComparator_SelectedIndexChanged" />
                        <asp:TextBox ID="tbxUserFilter" runat="server" />
                        <asp:ImageButton ID="btnFilterUsers" runat="server" ImageUrl="images/icons-mini/search.png" AlternateText="Filter" OnClick="btnFilterUsers_Click" />
                    </td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblPageSize" runat="server" /></td>
                    <td><asp:DropDownList ID="ddlPageSize" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlPageSize_SelectedIndexChanged" /></td>
                </tr>
            </table>
            <eo:Grid ID="Grid1" runat="server" KeyField="Id" CssClass="grid">
                <Columns>
                    <eo:CheckBoxColumn />
                    <eo:GridColumn DataField="Id" />
                    <eo:GridColumn DataField="RoleName" />
                    <eo:GridColumn DataField="FullName" />
                    <eo:GridColumn DataField="Login Name" />
                    <eo:GridColumn DataField="Status" />
                    <eo:GridColumn DataField="AdjustedDisabledDate" />
                    <eo:GridColumn DataField="VIP" />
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
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
