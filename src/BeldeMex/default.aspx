<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="_default.aspx.cs" Inherits="BeldeMex._default" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
  <title></title>
  <link id="PageTitleIcon" runat="server" rel="icon" href="" />
  <script type="text/javascript" src="scripts/sso.js"></script>
</head>
<body>
<form id="form1" runat="server">
  <img id="ssologo" runat="server" src="images/blank.png" alt="" />
  <div id="divMessageBar" runat="server"><asp:PlaceHolder ID="phErrorMsgBox" runat="server" /></div>
  <eo:Grid ID="Grid1" runat="server">
    <Columns>
      <eo:GridColumn DataField="PartnerSSOAppsSSOAppId" DataFormat="&lt;a href=&quot;javascript:raisesGridEvent('Start',{0})&quot;&gt;Start&lt;/a&gt;" />
      <eo:GridColumn DataField="StatusDisplay" />
      <eo:GridColumn DataField="PartnerSSOAppsSSOAppName" />
    </Columns>
  </eo:Grid>
  <eo:ScriptEvent ID="scriptEventCommand" runat="server" OnCommand="scriptEvent_Command" />
  <asp:Button ID="btnLogoff" runat="server" OnClick="btnLogoff_Click" />
  <asp:Button ID="btnChangePassword" runat="server" OnClick="btnChangePassword_Click" />
  <div><asp:Label ID="lblCopy" runat="server" /></div>
</form>
</body>
</html>
