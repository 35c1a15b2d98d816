<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="DeviceDetail.aspx.cs" Inherits="VelraVio.DeviceDetail" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <asp:PlaceHolder ID="phDeviceLinks" runat="server">
        <p>
            <asp:LinkButton ID="hplCheckOtp" runat="server" CommandName="devicecheckotp.aspx" CommandArgument="FilterDeviceCheckReturnPage" OnCommand="hplDevicePage_Command" />
            <asp:LinkButton ID="hplResync" runat="server" CommandName="deviceresyncotp.aspx" CommandArgument="FilterDeviceSyncReturnPage" OnCommand="hplDevicePage_Command" />
            <asp:LinkButton ID="hplTempOtp" runat="server" CommandName="devicetempotp.aspx" CommandArgument="FilterDeviceTempOtpReturnPage" OnCommand="hplDevicePage_Command" />
            <asp:LinkButton ID="hplAssign" runat="server" CommandName="deviceassign.aspx" CommandArgument="FilterDeviceAssignReturnPage" OnCommand="hplDevicePage_Command" />
            <asp:LinkButton ID="hplMove" runat="server" CommandName="devicemove.aspx" CommandArgument="FilterDeviceMoveReturnPage" OnCommand="hplDevicePage_Command" />
            <asp:LinkButton ID="hplDuplicate" runat="server" CommandName="duplicate_device.aspx" OnCommand="hplDevicePage_Command" />
            <asp:LinkButton ID="hplCardPrint" runat="server" CommandName="CardPrintDetail.aspx" OnCommand="hplDevicePage_Command" />
        </p>
    </asp:PlaceHolder>
    <table class="form">
        <tr>
            <td><asp:Label ID="lblPrinted_Serial_Number" runat="server" /></td>
            <td><asp:TextBox ID="tbxPrinted_Serial_NumberData" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblDevice_Type" runat="server" /></td>
            <td><asp:DropDownList ID="ddlDevice_TypeData" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblOTP_Type" runat="server" /></td>
            <td><asp:DropDownList ID="ddlOTP_TypeData" runat="server" AutoPostBack="true" /></td>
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
        <tr id="trSecretKey" runat="server">
            <td><asp:Label ID="lblSecretKey" runat="server" /></td>
            <td><asp:TextBox ID="tbxSecretKeyData" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblDeviceStatus" runat="server" /></td>
            <td><asp:DropDownList ID="ddlDeviceStatusData" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblPartnerUserName" runat="server" /></td>
            <td><asp:DropDownList ID="ddlAssigned_Partner_User_IdData" runat="server" /></td>
        </tr>
    </table>
    <p>
        <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
        <asp:Button ID="btnActionClose" runat="server" OnClick="btnAction_Close" />
    </p>
</asp:Content>
