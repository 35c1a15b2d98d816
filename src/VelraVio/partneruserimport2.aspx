<%@ Page Title="" Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="partneruserimport2.cs" Inherits="VelraVio.PartnerUserImport2" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <asp:Panel ID="pnlAdFilterInfo" runat="server" Visible="false">
        <asp:Label ID="lblAdFilterInfo" runat="server" />
    </asp:Panel>
    <h2><asp:Label ID="lblpdivImportSampleData" runat="server" /></h2>
    <eo:Grid ID="Grid1" runat="server" KeyField="id" CssClass="grid">
        <Columns>
            <eo:CheckBoxColumn />
        </Columns>
    </eo:Grid>
    <h2><asp:Label ID="lblpdivImportMapFields" runat="server" /></h2>
    <table class="form">
        <asp:PlaceHolder ID="dynamicform" runat="server" />
    </table>
    <div class="form-buttons">
        <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
        <asp:Button ID="btnClose" runat="server" OnClick="btnAction_Close" />
    </div>
</asp:Content>
