<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="DeviceCheckOtp.aspx.cs" Inherits="VelraVio.DeviceCheckOtp" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <table class="form">
        <tr>
            <td><asp:Label ID="lblPrinted_Serial_Number" runat="server" /></td>
            <td><asp:TextBox ID="lblPrinted_Serial_NumberData" runat="server" ReadOnly="true" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblOTP" runat="server" /></td>
            <td><asp:TextBox ID="tbxOTP" runat="server" autocomplete="off" /></td>
        </tr>
    </table>
    <p>
        <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
        <asp:Button ID="btnActionClose" runat="server" OnClick="btnAction_Close" />
    </p>
</asp:Content>
