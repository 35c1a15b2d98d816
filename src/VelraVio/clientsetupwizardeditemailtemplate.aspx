<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="clientsetupwizardeditemailtemplate.aspx.cs" Inherits="VelraVio.Clientsetupwizardeditemailtemplate" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h2><asp:Label ID="lblPageHeader" runat="server" /></h2>
    <p><asp:HyperLink ID="hplBack" runat="server" NavigateUrl="clientsetupwizard.aspx" /></p>
    <fieldset>
        <legend><asp:Label ID="lblLicenseTypeHeader" runat="server" /></legend>
        <asp:Label ID="lblLicenseType" runat="server" />
        <asp:DropDownList ID="ddlLicenseType" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlLicenseType_SelectedIndexChanged" />
    </fieldset>
    <p><asp:Label ID="lblSubject" runat="server" /><br /><asp:TextBox ID="tbxSubject" runat="server" Columns="100" /></p>
    <p><asp:Label ID="lblBody" runat="server" /><br /><asp:TextBox ID="tbxBody" runat="server" TextMode="MultiLine" Rows="16" Columns="100" /></p>
    <p>
        <asp:Button ID="btnSave" runat="server" OnClick="btnSave_Click" />
        <asp:Button ID="btnCancel" runat="server" OnClick="btnCancel_Click" />
    </p>
</asp:Content>
