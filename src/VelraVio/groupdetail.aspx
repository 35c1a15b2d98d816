<%@ Page Title="" Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="groupdetail.aspx.cs" Inherits="VelraVio.GroupDetail" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" />
    <asp:UpdatePanel ID="UpdatePanel" runat="server">
        <ContentTemplate>
            <asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
            <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
            <div class="page-actions">
                <asp:HyperLink ID="hplNewGroup" runat="server" NavigateUrl="groupdetail.aspx?Id=-1" />
                <asp:LinkButton ID="btlSave" runat="server" OnClick="btnAction_Click" />
                <asp:LinkButton ID="btlClose" runat="server" OnClick="btnAction_Close" />
            </div>
            <table class="form">
                <tr>
                    <td><asp:Label ID="lblGroupName" runat="server" /></td>
                    <td><asp:TextBox ID="tbxGroupName" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblDescription" runat="server" /></td>
                    <td><asp:TextBox ID="tbxDescriptionData" runat="server" TextMode="MultiLine" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblActiveDirectoryGroup" runat="server" /></td>
                    <td><asp:TextBox ID="tbxActiveDirectoryGroup" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblActiveDirectoryEndPoint" runat="server" /></td>
                    <td><asp:TextBox ID="tbxActiveDirectoryEndPoint" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblBatch_Total" runat="server" /></td>
                    <td><asp:TextBox ID="tbxBatch_TotalData" runat="server" ReadOnly="true" /></td>
                </tr>
            </table>
            <div class="form-buttons">
                <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
                <asp:Button ID="btnActionClose" runat="server" OnClick="btnAction_Close" />
                <asp:Button ID="btnAdSync" runat="server" OnClick="btnAdSync_Click" />
            </div>
            <h2><asp:Label ID="lblGroupHeaderDevice" runat="server" /></h2>
            <table class="filters">
                <tr>
                    <td><asp:Label ID="lblAssignedUser" runat="server" /></td>
                    <td>
                        <asp:DropDownList ID="ddlUserFilterComparator" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlUserFilterComparator_SelectedIndexChanged" />
                        <asp:TextBox ID="tbxAssignedUser" runat="server" />
                        <asp:ImageButton ID="btnFindUser" runat="server" ImageUrl="images/icons-mini/search.png" AlternateText="Find" OnClick="btnFindUser_Click" />
                    </td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblOnlyShowMembersOfThisGroup" runat="server" /></td>
                    <td><asp:CheckBox ID="chkOnlyShowMembers" runat="server" AutoPostBack="true" OnCheckedChanged="chkOnlyShowMembers_CheckedChanged" /></td>
                </tr>
            </table>
            <eo:Grid ID="GridApps" runat="server" KeyField="Id" CssClass="grid">
                <Columns>
                    <eo:CheckBoxColumn DataField="Member" />
                    <eo:GridColumn DataField="Login Name" />
                    <eo:GridColumn DataField="FullName" />
                    <eo:GridColumn DataField="Status" />
                </Columns>
            </eo:Grid>
            <eo:ScriptEvent ID="scriptEvent1" runat="server" OnCommand="scriptEvent_Command" />
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
