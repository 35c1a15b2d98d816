<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="clientlist.aspx.cs" Inherits="VelraVio.ClientList" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" />
    <asp:UpdateProgress ID="UpdateProgress2" runat="server" AssociatedUpdatePanelID="UpdatePanel">
        <ProgressTemplate>Loading...</ProgressTemplate>
    </asp:UpdateProgress>
    <asp:UpdatePanel ID="UpdatePanel" runat="server">
        <ContentTemplate>
            <asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
            <h2><asp:Label ID="lblPageHeader" runat="server" /></h2>
            <p>
                <asp:HyperLink ID="hplWizard" runat="server" NavigateUrl="clientsetupwizard.aspx" /> |
                <asp:HyperLink ID="hplBroadcast" runat="server" NavigateUrl="broadcastmessage.aspx" /> |
                <asp:LinkButton ID="hplDeleteSelected" runat="server" OnClick="hplDeleteSelected_Click" />
            </p>
            <p>
                <asp:Label ID="lblUserFilter" runat="server" AssociatedControlID="tbxUserFilter" />
                <asp:TextBox ID="tbxUserFilter" runat="server" AutoPostBack="true" OnTextChanged="tbxUserFilter_TextChanged" />
                <asp:ImageButton ID="btnFilterUsers" runat="server" ImageUrl="images/icons-mini/search.png" AlternateText="Filter" OnClick="btnFilterUsers_Click" />
            </p>
            <eo:Grid ID="Grid1" runat="server" KeyField="Id" PageSize="25">
                <Columns>
                    <eo:CheckBoxColumn Width="30" />
                    <eo:GridColumn DataField="Id" Width="110" />
                    <eo:GridColumn DataField="Partner Name" />
                    <eo:GridColumn DataField="Domain Name" />
                    <eo:GridColumn DataField="License Type" />
                    <eo:GridColumn DataField="Last Updated" />
                </Columns>
            </eo:Grid>
            <eo:ScriptEvent ID="scriptEventCommand" runat="server" OnCommand="scriptEvent_Command" />
            <eo:Dialog ID="Dialog1" runat="server">
                <asp:Image ID="iconurl" runat="server" ImageUrl="images/icons-mini/attention.png" AlternateText="" />
                <asp:Label ID="lblMessage" runat="server" />
                <p>
                    <asp:Button ID="btnConfirm" runat="server" Text="OK" OnClick="btnConfirm_Click" />
                    <asp:Button ID="btnCancel" runat="server" Text="Cancel" />
                </p>
            </eo:Dialog>
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
