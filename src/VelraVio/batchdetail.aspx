<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="BatchDetail.aspx.cs" Inherits="VelraVio.BatchDetail" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePartialRendering="false" />
    <asp:UpdatePanel ID="UpdatePanel" runat="server">
        <ContentTemplate>
            <asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
            <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
            <p>
                <asp:HyperLink ID="hplNewBatch" runat="server" NavigateUrl="batchdetail.aspx?Id=-1" Text="New batch" />
                <asp:LinkButton ID="btlSave" runat="server" OnClick="btnAction_Click" />
                <asp:LinkButton ID="btlClose" runat="server" OnClick="btnAction_Close" />
            </p>
            <table class="form">
                <tr>
                    <td><asp:Label ID="lblClient" runat="server" /></td>
                    <td><asp:DropDownList ID="ddlClientData" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlClientData_SelectedIndexChanged" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblDescription" runat="server" /></td>
                    <td><asp:TextBox ID="tbxDescriptionData" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblComments" runat="server" /></td>
                    <td><asp:TextBox ID="tbxCommentsData" runat="server" TextMode="MultiLine" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblBatch_Total" runat="server" /></td>
                    <td><asp:TextBox ID="tbxBatch_TotalData" runat="server" ReadOnly="true" /></td>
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
                <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
                <asp:Button ID="btnActionClose" runat="server" OnClick="btnAction_Close" />
            </p>
            <h2><asp:Label ID="lblGroupHeaderDevice" runat="server" /></h2>
            <p>
                <asp:LinkButton ID="hplNew" runat="server" OnClick="hplNew_Click" /> |
                <asp:LinkButton ID="hplDeleteSelected" runat="server" OnClick="hplDeleteSelected_Click" />
            </p>
            <eo:Grid ID="Grid1" runat="server" KeyField="Id" CssClass="grid">
                <Columns>
                    <eo:CheckBoxColumn />
                    <eo:GridColumn DataField="Id" />
                    <eo:GridColumn DataField="Printed Serial Number" />
                    <eo:GridColumn DataField="Token Alias" />
                    <eo:GridColumn DataField="StatusDisplay" />
                    <eo:GridColumn DataField="DeviceTypeDisplay" />
                    <eo:GridColumn DataField="Last OTP Validation" />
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
