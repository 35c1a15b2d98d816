<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="ClientCustomizeU2f.aspx.cs" Inherits="VelraVio.ClientCustomizeU2f" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <p><asp:LinkButton ID="btlClose" runat="server" Text="Close" OnClick="btlClose_Click" /></p>
    <p><asp:Label ID="lblClient" runat="server" /> <asp:DropDownList ID="ddlClient" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlClient_SelectedIndexChanged" /></p>
    <p>
        <asp:Label ID="lblAppId" runat="server" />
        <asp:DropDownList ID="ddlAppId" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlAPpId_SelectedIndexChanged" />
        <asp:Button ID="btnDelete" runat="server" OnClick="btnDelete_Click" />
    </p>
    <p>
        <asp:TextBox ID="tbxNewAppId" runat="server" />
        <asp:Button ID="btnNew" runat="server" OnClick="btnNew_Click" />
    </p>
    <eo:Grid ID="Grid1" runat="server" CssClass="grid">
        <Columns>
            <eo:GridColumn />
            <eo:TextBoxColumn DataField="Facet App" />
        </Columns>
    </eo:Grid>
    <eo:ScriptEvent ID="scriptEventCommand" runat="server" OnCommand="scriptEvent_Command" />
    <p><asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" /></p>
</asp:Content>
