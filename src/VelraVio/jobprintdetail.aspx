<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="jobprintdetail.aspx.cs" Inherits="VelraVio.JobPrintDetail" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <table class="form">
        <tr>
            <td><asp:Label ID="lblClient" runat="server" /></td>
            <td><asp:DropDownList ID="ddlClientData" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlClientData_SelectedIndexChanged" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblDescription" runat="server" /></td>
            <td>
                <asp:TextBox ID="tbxDescriptionData" runat="server" />
                <asp:RequiredFieldValidator ID="vldDescription" runat="server" ControlToValidate="tbxDescriptionData" EnableClientScript="false" />
            </td>
        </tr>
        <tr>
            <td><asp:Label ID="lblJobType" runat="server" /></td>
            <td><asp:TextBox ID="tbxJobType" runat="server" ReadOnly="true" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblJobStatus" runat="server" /></td>
            <td><asp:TextBox ID="tbxJobStatus" runat="server" ReadOnly="true" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblUnits" runat="server" /></td>
            <td>
                <asp:TextBox ID="tbxUnits" runat="server" />
                <asp:RequiredFieldValidator ID="vldUnits" runat="server" ControlToValidate="tbxUnits" EnableClientScript="false" />
            </td>
        </tr>
        <tr>
            <td><asp:Label ID="lblSerialNumber" runat="server" /></td>
            <td><asp:TextBox ID="tbxSerialNumber" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblCreated_On" runat="server" /></td>
            <td><asp:TextBox ID="tbxCreated_OnData" runat="server" ReadOnly="true" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblLast_Updated" runat="server" /></td>
            <td><asp:TextBox ID="tbxLast_UpdatedData" runat="server" ReadOnly="true" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblLast_Updated_By" runat="server" /></td>
            <td><asp:TextBox ID="tbxLast_Updated_ByData" runat="server" ReadOnly="true" /></td>
        </tr>
    </table>
    <p>
        <asp:Button ID="btnAction" runat="server" Visible="false" OnClick="btnAction_Click" />
        <asp:Button ID="btnActionPrint" runat="server" Visible="false" OnClick="btnActionPrint_Click" />
        <asp:Button ID="btnActionClose" runat="server" CausesValidation="false" OnClick="btnAction_Close" />
    </p>
</asp:Content>
