<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="DeviceList.aspx.cs" Inherits="VelraVio.DeviceList" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePartialRendering="false" />
    <asp:UpdatePanel ID="UpdatePanel" runat="server">
        <ContentTemplate>
            <asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
            <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
            <p>
                <asp:HyperLink ID="hplNew" runat="server" /> |
                <asp:HyperLink ID="hplAssignDevices" runat="server" /> |
                <asp:LinkButton ID="hplDeleteSelected" runat="server" OnClick="hplDeleteSelected_Click" />
            </p>
            <table class="filters">
                <tr id="trAdmin" runat="server">
                    <td><asp:Label ID="lblClient" runat="server" /></td>
                    <td><asp:DropDownList ID="ddlClient" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlClient_SelectedIndexChanged" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblBatch" runat="server" /></td>
                    <td><asp:DropDownList ID="ddlBatch" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlBatch_SelectedIndexChanged" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblType" runat="server" /></td>
                    <td><asp:DropDownList ID="ddlType" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlType_SelectedIndexChanged" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblStatus" runat="server" /></td>
                    <td><asp:DropDownList ID="ddlStatus" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlStatus_SelectedIndexChanged" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblDeviceStatus" runat="server" /></td>
                    <td><asp:DropDownList ID="ddlDeviceStatus" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlDeviceStatus_SelectedIndexChanged" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblSerialNumber" runat="server" /></td>
                    <td>
                        <asp:DropDownList ID="ddlSerialNumberFilterComparator" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlSerialNumberFilterComparator_SelectedIndexChanged" />
                        <asp:TextBox ID="tbxSerialNumber" runat="server" />
                        <asp:ImageButton ID="btnFindSerial" runat="server" ImageUrl="images/icons-mini/find.png" AlternateText="Find" OnClick="btnFindSerial_Click" />
                    </td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblAssignedUser" runat="server" /></td>
                    <td>
                        <asp:DropDownList ID="ddlUserFilterComparator" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlUserFilterComparator_SelectedIndexChanged" />
                        <asp:TextBox ID="tbxAssignedUser" runat="server" />
                        <asp:ImageButton ID="btnFindUser" runat="server" ImageUrl="images/icons-mini/find.png" AlternateText="Find" OnClick="btnFindUser_Click" />
                    </td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblPageSize" runat="server" /></td>
                    <td><asp:DropDownList ID="ddlPageSize" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlPageSize_SelectedIndexChanged" /></td>
                </tr>
            </table>
            <eo:Grid ID="Grid1" runat="server" KeyField="Id" CssClass="grid">
                <Columns>
                    <eo:CheckBoxColumn />
                    <eo:GridColumn DataField="Id" DataFormat='<a href="#" onclick="raisesGridEvent(&#39;Edit&#39;, {0}); return false;" title="Edit"><img src="images/icons-mini/edit.png" alt="Edit" /></a> <a href="#" onclick="raisesGridEvent(&#39;CheckOtp&#39;, {0}); return false;" title="Check a code"><img src="images/icons-mini/check.png" alt="Check a code" /></a> <a href="#" onclick="raisesGridEvent(&#39;Sync&#39;, {0}); return false;" title="Resynchronise"><img src="images/icons-mini/sync_token.png" alt="Resynchronise" /></a> <a href="#" onclick="raisesGridEvent(&#39;Delete&#39;, {0}); return false;" title="Delete"><img src="images/icons-mini/trash_black_white.png" alt="Delete" /></a>' />
                    <eo:GridColumn DataField="Printed Serial Number" />
                    <eo:GridColumn DataField="Token Alias" />
                    <eo:GridColumn DataField="StatusDisplay" />
                    <eo:GridColumn DataField="DeviceTypeDisplay" />
                    <eo:GridColumn DataField="FullName" />
                    <eo:GridColumn DataField="Last OTP Validation" />
                    <eo:GridColumn DataField="Push Provision Date" />
                    <eo:GridColumn DataField="OTPTypeDisplay" />
                    <eo:GridColumn DataField="OTP Length" />
                </Columns>
            </eo:Grid>
            <eo:ScriptEvent ID="scriptEventCommand" runat="server" OnCommand="scriptEvent_Command" />
            <eo:Dialog ID="Dialog1" runat="server">
                <asp:Image ID="iconurl" runat="server" ImageUrl="images/icons-mini/attention.png" />
                <asp:Label ID="lblMessage" runat="server" />
                <p>
                    <asp:Button ID="btnConfirm" runat="server" Text="Delete" OnClick="btnConfirm_Click" />
                    <asp:Button ID="btnCancel" runat="server" Text="Cancel" />
                </p>
            </eo:Dialog>
        </ContentTemplate>
    </asp:UpdatePanel>
    <asp:UpdateProgress ID="UpdateProgress2" runat="server" AssociatedUpdatePanelID="UpdatePanel"><ProgressTemplate>Working...</ProgressTemplate></asp:UpdateProgress>
</asp:Content>
