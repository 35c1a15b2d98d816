<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="ClientSsoRoleDetail.aspx.cs" Inherits="VelraVio.ClientSsoRoleDetail" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
<h2><asp:Label ID="lblPageHeader" runat="server" /></h2>
<div class="page-actions">
    <asp:HyperLink ID="hplNew" runat="server" NavigateUrl="clientssoroledetail.aspx?Id=-1" Text="New" />
    <asp:LinkButton ID="btlSave" runat="server" OnClick="btnAction_Click" />
    <asp:LinkButton ID="btlClose" runat="server" OnClick="btnAction_Close" />
</div>
<h3><asp:Label ID="lblpdivRoleSettings" runat="server" /></h3>
<table class="form-table">
    <tr>
        <td><asp:Label ID="lblRole_Name" runat="server" /></td>
        <td><asp:TextBox ID="tbxRole_NameData" runat="server" Columns="50" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblDescription" runat="server" /></td>
        <td><asp:TextBox ID="tbxDescription" runat="server" TextMode="MultiLine" Rows="3" Columns="60" /></td>
    </tr>
</table>
<h3><asp:Label ID="lblpdivRoleUsers" runat="server" /></h3>
<eo:Grid ID="Grid1" runat="server" KeyField="Id">
    <Columns>
        <eo:CheckBoxColumn DataField="Checked" Width="30" />
        <eo:GridColumn DataField="FullName" />
        <eo:GridColumn DataField="LoginName" />
        <eo:GridColumn DataField="Status" />
    </Columns>
</eo:Grid>
<div class="page-buttons">
    <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
    <asp:Button ID="btnClose" runat="server" OnClick="btnAction_Close" />
</div>
</asp:Content>
