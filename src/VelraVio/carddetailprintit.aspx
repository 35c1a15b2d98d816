<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="CardDetailPrintIt.aspx.cs" Inherits="VelraVio.CardDetailPrintIt" %>
<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<head id="Head1" runat="server">
    <meta charset="utf-8" />
    <title></title>
    <link rel="stylesheet" href="styles/portal.css" />
</head>
<body>
    <form id="form1" runat="server">
        <p><asp:Label ID="PrintMessage" runat="server" /></p>
        <h2><asp:Label ID="lblSerialNumber" runat="server" /></h2>
        <table class="matrix-card">
            <asp:PlaceHolder ID="phBuildGrid" runat="server" />
        </table>
        <p>
            <asp:Button ID="btnAction" runat="server" OnClientClick="window.print(); return false;" />
            <asp:Button ID="btnActionClose" runat="server" OnClientClick="window.close(); return false;" />
        </p>
    </form>
</body>
</html>
