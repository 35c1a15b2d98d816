<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="DeviceTempOtp.aspx.cs" Inherits="VelraVio.DeviceTempOtp" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePartialRendering="false" />
    <asp:UpdatePanel ID="UpdatePanel" runat="server">
        <ContentTemplate>
            <asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
            <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
            <p>
                <asp:Label ID="lblValidFor" runat="server" />
                <asp:DropDownList ID="ddlTempOTPTimeHours" runat="server" /> <asp:Label ID="lblTempOTPTimeHours" runat="server" />
                <asp:DropDownList ID="ddlTempOTPTimeMins" runat="server" /> <asp:Label ID="lblTempOTPTimeMinutes" runat="server" />
                <asp:DropDownList ID="ddlTempOTPTimeSecs" runat="server" /> <asp:Label ID="lblTempOTPTimeSecs" runat="server" />
            </p>
            <p>
                <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
                <asp:Button ID="btnActionClose" runat="server" OnClick="btnAction_Close" />
                <asp:HiddenField ID="hdnTempOtp" runat="server" />
                <button id="btnCopyOtp" runat="server" type="button" style="display:none" onclick="copyTempOtp(); return false;"></button>
            </p>
            <script type="text/javascript">
                // copies the temporary code of the hidden field and says so
                function copyTempOtp() {
                    navigator.clipboard.writeText(document.getElementById('<%= hdnTempOtp.ClientID %>').value);
                    toastSuccess('<%= CopiedToastMessage %>');
                }
            </script>
        </ContentTemplate>
    </asp:UpdatePanel>
    <asp:UpdateProgress ID="UpdateProgress2" runat="server" AssociatedUpdatePanelID="UpdatePanel"><ProgressTemplate>Working...</ProgressTemplate></asp:UpdateProgress>
</asp:Content>
