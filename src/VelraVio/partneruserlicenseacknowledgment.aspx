<%@ Page Title="" Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="partneruserlicenseacknowledgment.aspx.cs" Inherits="VelraVio.partneruserlicenseacknowledgment" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <table class="filters">
        <tr>
            <td><asp:Label ID="lblClient" runat="server" /></td>
            <td><asp:DropDownList ID="ddlClient" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlClient_SelectedIndexChanged" /></td>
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
            <eo:GridColumn DataField="PartnerName" />
            <eo:GridColumn DataField="UserName" />
            <eo:GridColumn DataField="LoginName" />
            <eo:GridColumn DataField="AcknowledgeDate" />
            <eo:GridColumn DataField="ExpiresDate" />
        </Columns>
    </eo:Grid>
</asp:Content>
