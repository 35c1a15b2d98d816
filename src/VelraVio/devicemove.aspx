<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="DeviceMove.cs" Inherits="VelraVio.DeviceMove" %>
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
                    <td><asp:Label ID="lblPrinted_Serial_NumberData" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblSourceTenant" runat="server" /></td>
                    <td><asp:Label ID="lblSourceTenantData" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblDestinationTenant" runat="server" /></td>
                    <td><asp:DropDownList ID="ddlDestinationTenant" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlDestinationTenant_SelectedIndexChanged" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblAssignedUser" runat="server" /></td>
                    <td>
                        <asp:TextBox ID="tbxAssignedUser" runat="server" />
                        <ajaxToolkit:AutoCompleteExtender ID="autoCompleteExtenderAssignedUser" runat="server" TargetControlID="tbxAssignedUser" ServiceMethod="SearchUsers" CompletionSetCount="20" />
                    </td>
                </tr>
            </table>
            <p>
                <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
                <asp:Button ID="btnActionClose" runat="server" OnClick="btnAction_Close" />
            </p>
        </ContentTemplate>
    </asp:UpdatePanel>
    <asp:UpdateProgress ID="UpdateProgress2" runat="server" AssociatedUpdatePanelID="UpdatePanel"><ProgressTemplate>Working...</ProgressTemplate></asp:UpdateProgress>
</asp:Content>
