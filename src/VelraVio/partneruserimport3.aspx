<%@ Page Title="" Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="partneruserimport3.aspx.cs" Inherits="VelraVio.PartnerUserImport3" %>
<%@ Register Src="~/Controls/sp/MobileUsageControl.ascx" TagPrefix="uc" TagName="MobileUsage" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <table class="form">
        <tr>
            <td><asp:Label ID="lblClient" runat="server" /></td>
            <td><asp:DropDownList ID="ddlClientData" runat="server" /></td>
        </tr>
    </table>
    <h2><asp:Label ID="lblpdivNoDevices" runat="server" /></h2>
    <table class="form">
        <tr>
            <td><asp:Label ID="lblDevice_Type" runat="server" /></td>
            <td><asp:DropDownList ID="ddlDevice_TypeData" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlDevice_TypeData_SelectedIndexChanged" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblOTP_Type" runat="server" /></td>
            <td><asp:DropDownList ID="ddlOTP_TypeData" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblOTP_Length" runat="server" /></td>
            <td><asp:DropDownList ID="ddlOTP_LengthData" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblOTP_Window_Size" runat="server" /></td>
            <td><asp:TextBox ID="tbxOTP_Window_SizeData" runat="server" /></td>
        </tr>
    </table>
    <uc:MobileUsage ID="ucMobileUsage" runat="server" />
    <table class="form">
        <tr>
            <td><asp:Label ID="lblGroup" runat="server" /></td>
            <td>
                <asp:DropDownList ID="ddlGroups" runat="server" />
                <asp:CheckBox ID="chkCreateGroup" runat="server" AutoPostBack="true" OnCheckedChanged="chkCreateGroup_CheckedChanged" />
                <asp:TextBox ID="tbxNewGroup" runat="server" Enabled="false" />
            </td>
        </tr>
    </table>
    <h2><asp:Label ID="lblpdivUserNotifications" runat="server" /></h2>
    <div><asp:CheckBox ID="chkSendNotification" runat="server" AutoPostBack="true" OnCheckedChanged="chkSendNotification_CheckedChanged" /></div>
    <div><asp:CheckBox ID="chkSendUserAccountInfo" runat="server" AutoPostBack="true" OnCheckedChanged="chkSendUserAccountInfo_CheckedChanged" /></div>
    <asp:Panel ID="pnlUserActivationTemplate" runat="server">
        <asp:Label ID="lblUserActivationTemplate" runat="server" />
        <asp:DropDownList ID="ddlUserActivationTemplate" runat="server" />
    </asp:Panel>
    <div><asp:CheckBox ID="chkSendDeviceActivationInfo" runat="server" AutoPostBack="true" OnCheckedChanged="chkSendDeviceActivationInfo_CheckedChanged" /></div>
    <asp:Panel ID="pnlDeviceActivationTemplate" runat="server">
        <asp:Label ID="lblDeviceActivationTemplate" runat="server" />
        <asp:DropDownList ID="ddlDeviceActivationTemplate" runat="server" />
    </asp:Panel>
    <div>
        <asp:Label ID="lblDeliveryMethod" runat="server" />
        <asp:DropDownList ID="ddlDeliveryMethod" runat="server" />
    </div>
    <asp:Panel ID="pnlDuplicateWarning" runat="server" Visible="false">
        <asp:Label ID="lblDuplicateWarning" runat="server" />
    </asp:Panel>
    <h2><asp:Label ID="lblpdivOptions" runat="server" /></h2>
    <div><asp:CheckBox ID="chkMergeDuplicateUsers" runat="server" AutoPostBack="true" OnCheckedChanged="chkMergeDuplicateUsers_CheckedChanged1" /></div>
    <div><asp:CheckBox ID="chkCommitWithErrors" runat="server" /></div>
    <div class="form-buttons">
        <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
        <asp:Button ID="btnClose" runat="server" OnClick="btnAction_Close" />
    </div>
</asp:Content>
