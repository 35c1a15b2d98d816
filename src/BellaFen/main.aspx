<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="main.aspx.cs" Inherits="BellaFen.Main" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
  <title></title>
  <link id="PageTitleIcon" runat="server" rel="icon" href="" />
  <link rel="stylesheet" href="styles/site.css" />
  <script type="text/javascript" src="scripts/fido.js"></script>
  <script type="text/javascript" src="scripts/main.js"></script>
</head>
<body>
<form id="form1" runat="server">
  <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePageMethods="true" />
  <div class="left">
    <asp:Label ID="lblLeftContent" runat="server" />
    <asp:Label ID="lblTokenCount" runat="server" />
    <asp:Menu ID="Menu1" runat="server" OnLoad="Menu1_Load" OnMenuItemClick="Menu1_MenuItemClick" />
    <asp:Button ID="btnNew" runat="server" OnClick="btnActionNew_Click" />
    <asp:Button ID="btnNewFidoU2F" runat="server" OnClick="btnActionNewFidoU2F_Click" />
    <asp:Button ID="btnOffline" runat="server" OnClick="btnActionOffLine_Click" />
    <asp:Button ID="btnRefreshTokenList" runat="server" OnClick="btnRefreshTokenList_Click" />
  </div>
  <div class="main">
    <div class="toolbar">
      <asp:Button ID="btnDisable" runat="server" OnClick="btnDisable_Click" />
      <asp:Button ID="btnAction" runat="server" OnClick="btnAction_Click" />
      <asp:Button ID="btnDeleteToken" runat="server" OnClick="btnDeleteToken_Click" />
      <input id="btnEnroll" runat="server" type="button" onclick="enrollFidoKey('main.aspx');" />
      <asp:Button ID="btnDeleteKey" runat="server" OnClick="btnDeleteKey_Click" />
      <asp:Button ID="btnSyncToken" runat="server" OnClick="btnSyncToken_Click" />
      <asp:Button ID="btnChangePassword" runat="server" OnClick="btnChangePassword_Click" />
      <asp:Button ID="btnLogout" runat="server" OnClick="btnLogout_Click" />
    </div>
    <div id="divMessageBar" runat="server">
      <asp:PlaceHolder ID="phErrorMsgBox" runat="server" />
      <div id="divErrorMsgBox" runat="server" visible="false"><asp:Label ID="lblErrorMsgBoxLabel" runat="server" /></div>
    </div>
    <asp:HiddenField ID="hdnTokenIndex" runat="server" />
    <h1><asp:Label ID="lblPageHeader" runat="server" /></h1>
    <table>
      <tr><td><asp:Label ID="lblDeviceType" runat="server" /></td><td><asp:TextBox ID="tbxDeviceType" runat="server" ReadOnly="true" /></td></tr>
      <tr id="trTokenInfo" runat="server"><td><asp:Label ID="lblTokenId" runat="server" /></td><td><asp:TextBox ID="tbxTokenId" runat="server" ReadOnly="true" /></td></tr>
      <tr><td><asp:Label ID="lblOTP_Type" runat="server" /></td><td><asp:TextBox ID="tbxOTP_TypeData" runat="server" ReadOnly="true" /></td></tr>
      <tr id="trFidoInfo" runat="server"><td><asp:Label ID="lblSecretKeyName" runat="server" /></td><td><asp:TextBox ID="tbxSecretKeyName" runat="server" ReadOnly="true" /></td></tr>
      <tr id="trFidoName" runat="server"><td><asp:Label ID="lblFidoTokenName" runat="server" /></td><td><asp:TextBox ID="tbxFidoTokenName" runat="server" ReadOnly="true" /></td></tr>
      <tr><td><asp:Label ID="lblDeviceStatus" runat="server" /></td><td><asp:TextBox ID="tbxDeviceStatusData" runat="server" ReadOnly="true" /></td></tr>
      <tr id="trActivationInfo" runat="server"><td><asp:Label ID="lblActivationStatus" runat="server" /></td><td><asp:TextBox ID="tbxActivationStatus" runat="server" ReadOnly="true" /></td></tr>
    </table>
    <div id="divFidoApps" runat="server">
      <eo:Grid ID="Grid1" runat="server">
        <Columns>
          <eo:GridColumn DataField="Id" />
          <eo:GridColumn DataField="SecurityKeyName" />
          <eo:GridColumn DataField="AppId" />
          <eo:GridColumn DataField="StatusDisplay" />
          <eo:GridColumn DataField="LastUpdateDateFormatted" />
        </Columns>
      </eo:Grid>
      <eo:ScriptEvent ID="scriptEventCommand" runat="server" OnCommand="scriptEvent_Command" />
    </div>
  </div>
  <div class="footer"><asp:Label ID="lblCopy" runat="server" /><asp:Label ID="lblBuild" runat="server" /></div>
  <eo:Dialog ID="DeleteDialog" runat="server">
    <asp:Image ID="iconurl" runat="server" ImageUrl="images/icons-mini/attention.png" />
    <asp:Label ID="lblMessage" runat="server" />
    <asp:Button ID="btnConfirm" runat="server" Text="OK" OnClick="btnConfirm_Click" />
    <asp:Button ID="btnCancel" runat="server" Text="Cancel" />
  </eo:Dialog>
  <eo:Dialog ID="dlgSecurityKeyName" runat="server">
    <asp:Label ID="lblEnterSecurityKeyName" runat="server" Text="Security key name" />
    <asp:TextBox ID="tbxSecurityKeyName" runat="server" />
    <asp:HiddenField ID="hdnFidoTokenId" runat="server" />
    <asp:Button ID="btnSetSecurityKeyName" runat="server" Text="OK" OnClick="btnSetSecurityKeyName_Click" />
  </eo:Dialog>
</form>
</body>
</html>
