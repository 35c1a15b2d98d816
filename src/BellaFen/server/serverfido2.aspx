<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="serverfido2.aspx.cs" Inherits="BellaFen.server.serverfido2" %>
<!DOCTYPE html>
<html>
<head><title>FIDO2</title></head>
<body><form id="form1" runat="server"></form></body>
</html>
