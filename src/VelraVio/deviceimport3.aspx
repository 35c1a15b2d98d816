<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="deviceimport3.aspx.cs" Inherits="VelraVio.deviceimport3" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <table class="form">
        <tr>
            <td><asp:Label ID="lblClient" runat="server" /></td>
            <td><asp:DropDownList ID="ddlClientData" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblManufacturer" runat="server" /></td>
            <td><asp:DropDownList ID="ddlManufacturerData" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblDevice_Type" runat="server" /></td>
            <td><asp:DropDownList ID="ddlDevice_TypeData" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlDevice_TypeData_SelectedIndexChanged" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblOTP_Type" runat="server" /></td>
            <td><asp:DropDownList ID="ddlOTP_TypeData" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlOTP_TypeData_SelectedIndexChanged" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblOTP_HmacSha" runat="server" /></td>
            <td><asp:DropDownList ID="ddlOTP_HmacSha" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblOTP_Length" runat="server" /></td>
            <td><asp:DropDownList ID="ddlOTP_LengthData" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblOTP_Window_Size" runat="server" /></td>
            <td><asp:TextBox ID="tbxOTP_Window_SizeData" runat="server" /></td>
        </tr>
        <tr id="trDrift" runat="server">
            <td><asp:Label ID="lblOTP_Drift" runat="server" /></td>
            <td><asp:TextBox ID="tbxOTP_Drift" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblDeviceStatus" runat="server" /></td>
            <td><asp:DropDownList ID="ddlDeviceStatusData" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblTokenAlias" runat="server" Text="Token alias" /></td>
            <td><asp:TextBox ID="tbxTokenAlias" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblAddtionalComments" runat="server" /></td>
            <td><asp:TextBox ID="tbxAddtionalComments" runat="server" TextMode="MultiLine" /></td>
        </tr>
    </table>
    <p>
        <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
        <asp:Button ID="btnClose" runat="server" OnClick="btnAction_Close" />
    </p>
</asp:Content>
