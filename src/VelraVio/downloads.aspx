<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="downloads.aspx.cs" Inherits="VelraVio.downloads" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <table class="form">
        <tr><td><asp:Label ID="lblAdminGuide" runat="server" /></td><td><asp:HyperLink ID="HyperLink25" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblAdminInstallGuide" runat="server" /></td><td><asp:HyperLink ID="HyperLink27" runat="server" /></td></tr>
        <tr><td><asp:HyperLink ID="HyperLink28" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblCPV2" runat="server" /></td><td><asp:HyperLink ID="HyperLink3" runat="server" /></td></tr>
        <tr><td><asp:HyperLink ID="HyperLink4" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblPAML" runat="server" /></td><td><asp:HyperLink ID="HyperLink16" runat="server" /></td></tr>
        <tr><td><asp:HyperLink ID="HyperLink17" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblPAMM" runat="server" /></td><td><asp:HyperLink ID="HyperLink18" runat="server" /></td></tr>
        <tr><td><asp:HyperLink ID="HyperLink19" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblLDAPGateway" runat="server" /></td><td><asp:HyperLink ID="HyperLink37" runat="server" /></td></tr>
        <tr><td><asp:HyperLink ID="HyperLink38" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblSPRS" runat="server" /></td><td><asp:HyperLink ID="HyperLink31" runat="server" /></td></tr>
        <tr><td><asp:HyperLink ID="HyperLink32" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblFreeRad" runat="server" /></td><td><asp:HyperLink ID="HyperLink14" runat="server" /></td></tr>
        <tr><td><asp:HyperLink ID="HyperLink15" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblMobileApiConn" runat="server" /></td><td><asp:HyperLink ID="HyperLink10" runat="server" /></td></tr>
        <tr><td><asp:HyperLink ID="HyperLink12" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label1" runat="server" /></td></tr>
        <tr><td><asp:HyperLink ID="HyperLink30" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblSaml2Idp" runat="server" /></td><td><asp:HyperLink ID="HyperLink42" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblADFS" runat="server" /></td><td><asp:HyperLink ID="HyperLink5" runat="server" /></td></tr>
        <tr><td><asp:HyperLink ID="HyperLink6" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblO365" runat="server" /></td><td><asp:HyperLink ID="HyperLink26" runat="server" /></td></tr>
        <tr><td><asp:HyperLink ID="HyperLink29" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblOpenIdConnect" runat="server" /></td><td><asp:HyperLink ID="HyperLink13" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblSPDS" runat="server" /></td><td><asp:HyperLink ID="HyperLink35" runat="server" /></td></tr>
        <tr><td><asp:HyperLink ID="HyperLink36" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblSIEM" runat="server" /></td><td><asp:HyperLink ID="HyperLink33" runat="server" /></td></tr>
        <tr><td><asp:HyperLink ID="HyperLink34" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblServicePass" runat="server" /></td><td><asp:HyperLink ID="HyperLink7" runat="server" /></td></tr>
        <tr><td><asp:HyperLink ID="HyperLink9" runat="server" /></td></tr>
        <tr><td><asp:HyperLink ID="HyperLink8" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblSpMobileAuth" runat="server" /></td><td><asp:HyperLink ID="HyperLink22" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblGoogleAuth" runat="server" /></td><td><asp:HyperLink ID="HyperLink20" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblSPDD" runat="server" /></td><td><asp:HyperLink ID="HyperLink1" runat="server" /></td></tr>
        <tr><td><asp:HyperLink ID="HyperLink2" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblSupportSite" runat="server" /></td><td><asp:HyperLink ID="hplSupportSite" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblAPi" runat="server" /></td><td><asp:HyperLink ID="HyperLink21" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblPostman" runat="server" /></td><td><asp:HyperLink ID="HyperLink24" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblSwagger" runat="server" /></td><td><asp:HyperLink ID="HyperLink23" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblApiSampleCore" runat="server" /></td><td><asp:HyperLink ID="HyperLink11" runat="server" /></td></tr>
    </table>
</asp:Content>
