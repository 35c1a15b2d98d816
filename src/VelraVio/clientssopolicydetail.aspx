<%@ Page Language="C#" MasterPageFile="~/Site2.Master" AutoEventWireup="true" CodeBehind="ClientSsoPolicydDetail.aspx.cs" Inherits="VelraVio.ClientSsoPolicydDetail" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
<asp:ScriptManager ID="ScriptManager1" runat="server" />
<asp:UpdateProgress ID="UpdateProgress2" runat="server" AssociatedUpdatePanelID="UpdatePanel"><ProgressTemplate>...</ProgressTemplate></asp:UpdateProgress>
<asp:UpdatePanel ID="UpdatePanel" runat="server"><ContentTemplate>
<asp:PlaceHolder ID="phErrorMsgBoxLocal" runat="server" />
<h2><asp:Label ID="lblPageHeader" runat="server" /></h2>
<div class="page-actions">
    <asp:HyperLink ID="hplNew" runat="server" NavigateUrl="clientssopolicydetail.aspx?Id=-1" />
    <asp:LinkButton ID="btlSave" runat="server" OnClick="btnAction_Click" />
    <asp:LinkButton ID="btlClose" runat="server" OnClick="btnAction_Close" />
</div>
<h3><asp:Label ID="lblpdivPolicySettings" runat="server" /></h3>
<table class="form-table">
    <tr>
        <td><asp:Label ID="lblPolicy_Name" runat="server" /></td>
        <td><asp:TextBox ID="tbxPolicy_NameData" runat="server" Columns="50" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSSO_Policy_Enforment" runat="server" /></td>
        <td><asp:DropDownList ID="ddlSSO_Policy_Enforment" runat="server" /></td>
    </tr>
</table>
<h3><asp:Label ID="lblpdivAccessRestrictions" runat="server" /></h3>
<table class="form-table">
    <tr>
        <th><asp:Label ID="lblDay" runat="server" /></th>
        <th><asp:Label ID="lblAccessType" runat="server" /></th>
        <th><asp:Label ID="lblStartTime" runat="server" /></th>
        <th><asp:Label ID="lblEndTime" runat="server" /></th>
    </tr>
    <tr>
        <td><asp:Label ID="lblMonday_Start_Time" runat="server" /></td>
        <td><asp:DropDownList ID="ddlMonday_Access_Type" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlMonday_Access_Type_SelectedIndexChanged" /></td>
        <td><asp:DropDownList ID="ddlMonday_Start_Time_HH" runat="server" /> : <asp:DropDownList ID="ddlMonday_Start_Time_MM" runat="server" /> <asp:DropDownList ID="ddlMonday_Start_Time_AMPM" runat="server" /></td>
        <td><asp:DropDownList ID="ddlMonday_End_Time_HH" runat="server" /> : <asp:DropDownList ID="ddlMonday_End_Time_MM" runat="server" /> <asp:DropDownList ID="ddlMonday_End_Time_AMPM" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblTuesday_Start_Time" runat="server" /></td>
        <td><asp:DropDownList ID="ddlTuesday_Access_Type" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlTuesday_Access_Type_SelectedIndexChanged" /></td>
        <td><asp:DropDownList ID="ddlTuesday_Start_Time_HH" runat="server" /> : <asp:DropDownList ID="ddlTuesday_Start_Time_MM" runat="server" /> <asp:DropDownList ID="ddlTuesday_Start_Time_AMPM" runat="server" /></td>
        <td><asp:DropDownList ID="ddlTuesday_End_Time_HH" runat="server" /> : <asp:DropDownList ID="ddlTuesday_End_Time_MM" runat="server" /> <asp:DropDownList ID="ddlTuesday_End_Time_AMPM" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblWednesday_Start_Time" runat="server" /></td>
        <td><asp:DropDownList ID="ddlWednesday_Access_Type" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlWednesday_Access_Type_SelectedIndexChanged" /></td>
        <td><asp:DropDownList ID="ddlWednesday_Start_Time_HH" runat="server" /> : <asp:DropDownList ID="ddlWednesday_Start_Time_MM" runat="server" /> <asp:DropDownList ID="ddlWednesday_Start_Time_AMPM" runat="server" /></td>
        <td><asp:DropDownList ID="ddlWednesday_End_Time_HH" runat="server" /> : <asp:DropDownList ID="ddlWednesday_End_Time_MM" runat="server" /> <asp:DropDownList ID="ddlWednesday_End_Time_AMPM" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblThursday_Start_Time" runat="server" /></td>
        <td><asp:DropDownList ID="ddlThursday_Access_Type" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlThursday_Access_Type_SelectedIndexChanged" /></td>
        <td><asp:DropDownList ID="ddlThursday_Start_Time_HH" runat="server" /> : <asp:DropDownList ID="ddlThursday_Start_Time_MM" runat="server" /> <asp:DropDownList ID="ddlThursday_Start_Time_AMPM" runat="server" /></td>
        <td><asp:DropDownList ID="ddlThursday_End_Time_HH" runat="server" /> : <asp:DropDownList ID="ddlThursday_End_Time_MM" runat="server" /> <asp:DropDownList ID="ddlThursday_End_Time_AMPM" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblFriday_Start_Time" runat="server" /></td>
        <td><asp:DropDownList ID="ddlFriday_Access_Type" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlFriday_Access_Type_SelectedIndexChanged" /></td>
        <td><asp:DropDownList ID="ddlFriday_Start_Time_HH" runat="server" /> : <asp:DropDownList ID="ddlFriday_Start_Time_MM" runat="server" /> <asp:DropDownList ID="ddlFriday_Start_Time_AMPM" runat="server" /></td>
        <td><asp:DropDownList ID="ddlFriday_End_Time_HH" runat="server" /> : <asp:DropDownList ID="ddlFriday_End_Time_MM" runat="server" /> <asp:DropDownList ID="ddlFriday_End_Time_AMPM" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSaturday_Start_Time" runat="server" /></td>
        <td><asp:DropDownList ID="ddlSaturday_Access_Type" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlSaturday_Access_Type_SelectedIndexChanged" /></td>
        <td><asp:DropDownList ID="ddlSaturday_Start_Time_HH" runat="server" /> : <asp:DropDownList ID="ddlSaturday_Start_Time_MM" runat="server" /> <asp:DropDownList ID="ddlSaturday_Start_Time_AMPM" runat="server" /></td>
        <td><asp:DropDownList ID="ddlSaturday_End_Time_HH" runat="server" /> : <asp:DropDownList ID="ddlSaturday_End_Time_MM" runat="server" /> <asp:DropDownList ID="ddlSaturday_End_Time_AMPM" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="lblSunday_Start_Time" runat="server" /></td>
        <td><asp:DropDownList ID="ddlSunday_Access_Type" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlSunday_Access_Type_SelectedIndexChanged" /></td>
        <td><asp:DropDownList ID="ddlSunday_Start_Time_HH" runat="server" /> : <asp:DropDownList ID="ddlSunday_Start_Time_MM" runat="server" /> <asp:DropDownList ID="ddlSunday_Start_Time_AMPM" runat="server" /></td>
        <td><asp:DropDownList ID="ddlSunday_End_Time_HH" runat="server" /> : <asp:DropDownList ID="ddlSunday_End_Time_MM" runat="server" /> <asp:DropDownList ID="ddlSunday_End_Time_AMPM" runat="server" /></td>
    </tr>
</table>
<h3><asp:Label ID="lblpagedividerIPRestrictictions" runat="server" /></h3>
<div>
    <asp:CheckBox ID="chkNoAddress" runat="server" />
    <asp:TextBox ID="tbxServerIPAddress" runat="server" Columns="60" />
</div>
<h3><asp:Label ID="lblpdivAppRestrictions" runat="server" /></h3>
<table class="form-table">
    <tr>
        <td style="vertical-align:top">
            <eo:Grid ID="GridApps" runat="server" KeyField="Id">
                <Columns>
                    <eo:CheckBoxColumn DataField="Checked" Width="30" />
                    <eo:GridColumn DataField="SSOAppName" />
                </Columns>
            </eo:Grid>
        </td>
        <td style="vertical-align:top">
            <eo:Grid ID="Grid1" runat="server" KeyField="Id">
                <Columns>
                    <eo:CheckBoxColumn DataField="Checked" Width="30" />
                    <eo:GridColumn DataField="Name" />
                </Columns>
            </eo:Grid>
        </td>
    </tr>
</table>
<div class="page-buttons">
    <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
    <asp:Button ID="btnClose" runat="server" OnClick="btnAction_Close" />
</div>
</ContentTemplate></asp:UpdatePanel>
</asp:Content>
