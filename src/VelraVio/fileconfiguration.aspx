<%@ Page Title="Integration configuration files" Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="fileconfiguration.aspx.cs" Inherits="VelraVio.fileconfiguration" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h2><asp:Label ID="lblPageHeader" runat="server" /></h2>
    <p><asp:HyperLink ID="hplBack" runat="server" NavigateUrl="clientdetail.aspx" Text="Back" /></p>
    <fieldset>
            <legend><asp:Label ID="lblFileConfigurationSettingsHeader" runat="server" /></legend>
            <table>
                <tr><td><asp:Label ID="lblFileType" runat="server" /></td><td><asp:DropDownList ID="ddlFileType" runat="server" /></td></tr>
            </table>
        </fieldset>
    <p><asp:Button ID="btnChoose" runat="server" OnClick="btnChoose_Click" /></p>
</asp:Content>
