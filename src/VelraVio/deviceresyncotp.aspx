<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="deviceresyncotp.aspx.cs" Inherits="VelraVio.deviceresyncotp" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePartialRendering="false" />
    <asp:UpdatePanel ID="UpdatePanel" runat="server">
        <ContentTemplate>
            <asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
            <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
            <table class="form">
                <tr>
                    <td><asp:Label ID="lblPrinted_Serial_Number" runat="server" /></td>
                    <td><asp:TextBox ID="lblPrinted_Serial_NumberData" runat="server" ReadOnly="true" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblNext_Counter" runat="server" /></td>
                    <td><asp:TextBox ID="tbxNext_CounterData" runat="server" ReadOnly="true" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblOTP" runat="server" /></td>
                    <td><asp:TextBox ID="tbxOTP" runat="server" autocomplete="off" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblWindowSize" runat="server" /></td>
                    <td><asp:TextBox ID="tbxWindowSize" runat="server" /></td>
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
