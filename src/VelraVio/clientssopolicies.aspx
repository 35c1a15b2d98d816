<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="ClientSsoPolicies.aspx.cs" Inherits="VelraVio.ClientSsoPolicies" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
<asp:ScriptManager ID="ScriptManager1" runat="server" />
<asp:UpdateProgress ID="UpdateProgress2" runat="server" AssociatedUpdatePanelID="UpdatePanel"><ProgressTemplate>...</ProgressTemplate></asp:UpdateProgress>
<asp:UpdatePanel ID="UpdatePanel" runat="server"><ContentTemplate>
<asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
<h2><asp:Label ID="lblPageHeader" runat="server" /></h2>
<div class="page-actions">
    <asp:HyperLink ID="hplNew" runat="server" NavigateUrl="clientssopolicydetail.aspx?Id=-1" />
    <asp:LinkButton ID="hplDeleteSelected" runat="server" OnClick="hplDeleteSelected_Click" />
</div>
<eo:Grid ID="Grid1" runat="server" KeyField="Id">
    <Columns>
        <eo:CheckBoxColumn Width="30" />
        <eo:GridColumn DataField="Id" Width="90" />
        <eo:GridColumn DataField="PolicyName" />
        <eo:GridColumn DataField="Enforcement" />
    </Columns>
</eo:Grid>
<eo:ScriptEvent ID="scriptEventCommand" runat="server" OnCommand="scriptEvent_Command" />
<eo:Dialog ID="Dialog1" runat="server">
    <asp:Image ID="iconurl" runat="server" ImageUrl="~/images/icons-mini/attention.png" />
    <asp:Label ID="lblMessage" runat="server" />
    <div>
        <asp:Button ID="btnConfirm" runat="server" Text="Delete" OnClick="btnConfirm_Click" />
        <asp:Button ID="btnCancel" runat="server" Text="Cancel" />
    </div>
</eo:Dialog>
</ContentTemplate></asp:UpdatePanel>
</asp:Content>
