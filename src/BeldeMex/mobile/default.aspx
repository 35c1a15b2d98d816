<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="default.aspx.cs" Inherits="BeldeMex.mobile._default" %>
<%@ Register Assembly="EO.Web" Namespace="EO.Web" TagPrefix="eo" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
  <title></title>
  <meta name="viewport" content="width=device-width, initial-scale=1" />
  <link id="Link1" runat="server" rel="stylesheet" href="" />
  <link id="PageTitleIcon" runat="server" rel="icon" href="" />
  <script type="text/javascript" src="../scripts/sso.js"></script>
</head>
<body>
<form id="form1" runat="server">
  <img id="ssologo" runat="server" src="../images/blank.png" alt="" />
  <div id="divMessageBar" runat="server"><asp:PlaceHolder ID="phErrorMsgBox" runat="server" /></div>
  <eo:Grid ID="Grid1" runat="server">
    <Columns>
      <eo:GridColumn DataField="PartnerSSOAppsId" />
      <eo:GridColumn DataField="StatusDisplay" />
      <eo:GridColumn DataField="PartnerSSOAppsSSOAppName" />
    </Columns>
  </eo:Grid>
  <eo:ScriptEvent ID="scriptEventCommand" runat="server" OnCommand="scriptEvent_Command" />
  <div><asp:Label ID="lblCopy" runat="server" /></div>
</form>
</body>
</html>
