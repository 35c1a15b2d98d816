<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="ssoappdetail.aspx.cs" Inherits="VelraVio.SsoAppDetail" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
<h2><asp:Label ID="lblPageHeader" runat="server" /></h2>
<div class="page-actions">
    <asp:LinkButton ID="btlSave" runat="server" OnClick="btnAction_Click" />
    <asp:LinkButton ID="btlClose" runat="server" OnClick="btnAction_Close" />
</div>
<h3><asp:Label ID="lblpdivIdpSettings" runat="server" /></h3>
<table class="form-table">
    <tr>
        <td><asp:Label ID="lblSSO_App_Name" runat="server" Text="Application name:" /></td>
        <td><asp:TextBox ID="tbxSSO_App_Name" runat="server" Columns="50" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSOIdPIssuer" runat="server" /></td>
        <td><asp:TextBox ID="tbxSSOIdPIssuer" runat="server" Columns="60" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSO_Subject_Type" runat="server" /></td>
        <td><asp:DropDownList ID="ddlSSO_Subject_Type" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSO_Subject_Source" runat="server" /></td>
        <td><asp:DropDownList ID="ddlSSO_Subject_Source" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSO_Assertion_Valid_For" runat="server" /></td>
        <td>
            <asp:DropDownList ID="ddl_Time_Span_DD" runat="server" /> <asp:Label ID="lblAssertionTimeDays" runat="server" />
            <asp:DropDownList ID="ddl_Time_Span_HH" runat="server" /> <asp:Label ID="lblAssertionTimeHours" runat="server" />
            <asp:DropDownList ID="ddl_Time_Span_MM" runat="server" /> <asp:Label ID="lblAssertionTimeMinutes" runat="server" />
            <asp:DropDownList ID="ddl_Time_Span_SS" runat="server" /> <asp:Label ID="lblAssertionTimeSeconds" runat="server" />
        </td>
    </tr>
</table>
<h3><asp:Label ID="lblpdivSPSettings" runat="server" /></h3>
<table class="form-table">
    <tr>
        <td><asp:Label ID="lblSSO_SP_Issuer" runat="server" /></td>
        <td><asp:TextBox ID="tbxSSO_SP_Issuer" runat="server" Columns="60" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSO_Assertion_Consumer_Service_URL" runat="server" /></td>
        <td><asp:TextBox ID="tbxlSSO_Assertion_Consumer_Service_URL" runat="server" Columns="60" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSO_Audience_URI" runat="server" /></td>
        <td><asp:TextBox ID="tbxSSO_Audience_URI" runat="server" Columns="60" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSO_Start_Options" runat="server" /></td>
        <td><asp:DropDownList ID="ddlblSSO_Start_Options" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSO_SP_Login_URL" runat="server" /></td>
        <td><asp:TextBox ID="tbxSSO_SP_Login_URL" runat="server" Columns="60" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSO_SP_Logout_URL" runat="server" /></td>
        <td><asp:TextBox ID="tbxSSO_SP_Logout_URL" runat="server" Columns="60" /></td>
    </tr>
</table>
<h3><asp:Label ID="lblpdivAttributeSettings" runat="server" /></h3>
<eo:Grid ID="GridApps" runat="server">
    <Columns>
        <eo:GridColumn Width="30" />
        <eo:TextBoxColumn DataField="name" />
        <eo:TextBoxColumn DataField="value" />
    </Columns>
</eo:Grid>
<eo:ScriptEvent ID="scriptEventCommand" runat="server" OnCommand="scriptEvent_Command" />
<div class="page-buttons">
    <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
    <asp:Button ID="btnClose" runat="server" OnClick="btnAction_Close" />
</div>
</asp:Content>
