<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="DeviceAssign.aspx.cs" Inherits="VelraVio.DeviceAssign" %>
<%@ Register Assembly="AjaxControlToolkit" Namespace="AjaxControlToolkit" TagPrefix="ajaxToolkit" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePartialRendering="false" />
    <asp:UpdatePanel ID="UpdatePanel" runat="server">
        <ContentTemplate>
            <asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
            <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
            <table class="form">
                <tr>
                    <td><asp:Label ID="lblPrinted_Serial_Number" runat="server" /></td>
                    <td><asp:TextBox ID="tbxPrinted_Serial_NumberData" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblAssignedUser" runat="server" /></td>
                    <td>
                        <asp:TextBox ID="tbxAssignedUser" runat="server" />
                        <ajaxToolkit:AutoCompleteExtender ID="autoCompleteExtenderAssignedUser" runat="server" TargetControlID="tbxAssignedUser" ServiceMethod="SearchUsers" CompletionSetCount="20" />
                    </td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblAllowReassignment" runat="server" /></td>
                    <td><asp:CheckBox ID="chkAllowReassignment" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblEnableDevice" runat="server" /></td>
                    <td><asp:CheckBox ID="chkEnableDevice" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblEmailTokenActivation" runat="server" /></td>
                    <td><asp:CheckBox ID="chkEmailTokenActivation" runat="server" AutoPostBack="true" OnCheckedChanged="chkEmailTokenActivation_CheckedChanged" /></td>
                </tr>
                <tr id="trEmailTemplate" runat="server">
                    <td><asp:Label ID="lblEmailTemplate" runat="server" /></td>
                    <td><asp:DropDownList ID="ddlEmailTemplate" runat="server" /></td>
                </tr>
            </table>
            <p>
                <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
                <asp:Button ID="btnCheck" runat="server" OnClick="btnAction_Check" />
                <asp:Button ID="btnActionClose" runat="server" OnClick="btnAction_Close" />
            </p>
        </ContentTemplate>
    </asp:UpdatePanel>
    <asp:UpdateProgress ID="UpdateProgress2" runat="server" AssociatedUpdatePanelID="UpdatePanel"><ProgressTemplate>Working...</ProgressTemplate></asp:UpdateProgress>
</asp:Content>
