<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="joblist.aspx.cs" Inherits="VelraVio.JobList" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <p><asp:HyperLink ID="hplNew" runat="server" NavigateUrl="jobprintdetail.aspx" Text="New print job" /></p>
    <p><asp:Label ID="lblClient" runat="server" /> <asp:DropDownList ID="ddlClient" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlClient_SelectedIndexChanged" /></p>
</asp:Content>
