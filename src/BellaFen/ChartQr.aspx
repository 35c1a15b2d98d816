<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ChartQr.aspx.cs" Inherits="BellaFen.ChartQr" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
  <title>QR code</title>
  <link id="PageTitleIcon" runat="server" rel="icon" href="" />
</head>
<body>
<form id="form1" runat="server">
  <asp:Image ID="ImgQRCode" runat="server" />
</form>
</body>
</html>
