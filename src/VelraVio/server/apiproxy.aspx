<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="apiproxy.aspx.cs" Inherits="VelraVio.server.apiproxy" %>
<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<head>
    <title></title>
</head>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
