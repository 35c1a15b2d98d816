<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="_default.aspx.cs" Inherits="VelraVio.otppushotaauthprovision._default" %>
<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<head id="Head1" runat="server">
    <meta charset="utf-8" />
    <meta name="viewport" content="width=device-width, initial-scale=1" />
    <title></title>

    <link rel="stylesheet" href="../styles/portal.css" />
</head>
<body>
    <form id="form1" runat="server">
        <div class="ota">
            <p><asp:Label ID="lblWhy" runat="server" /></p>
            <h2><a id="hplAndroid" runat="server"></a></h2>
            <p><asp:Label ID="lblInstructionsAndroid" runat="server" /></p>
            <h2><a id="hpliOS" runat="server"></a></h2>
            <p><asp:Label ID="lblInstructionsiOS" runat="server" /></p>
            <p class="login-footer"><asp:Label ID="lblCopy" runat="server" /></p>
        </div>
    </form>
</body>
</html>
