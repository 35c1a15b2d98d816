<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="ManageDashboard.aspx.cs" Inherits="VelraVio.ManageDashboard" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePartialRendering="false" />
    <asp:UpdateProgress ID="UpdateProgress2" runat="server"><ProgressTemplate>...</ProgressTemplate></asp:UpdateProgress>
    <asp:UpdatePanel ID="UpdatePanel" runat="server">
        <ContentTemplate>
            <asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
            <h1><asp:Label ID="lblManagePermissions" runat="server" /></h1>
            <eo:Grid ID="Grid1" runat="server" KeyField="Id" CssClass="grid">
                <Columns>
                    <eo:CheckBoxColumn DataField="Include" />
                    <eo:GridColumn DataField="Name" />
                    <eo:GridColumn DataField="Description" />
                </Columns>
            </eo:Grid>
            <p>
                <asp:Button ID="btnSave" runat="server" OnClick="btnSave_Click" />
                <asp:Button ID="btnClose" runat="server" OnClick="btnClose_Click" />
            </p>
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
