<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="../Fido/serverfido2.ashx.cs" Inherits="BeldeMex.Fido.serverfido2" %>
<!DOCTYPE html>
<html>
<head><title></title></head>
<body><form id="form1" runat="server"></form></body>
</html>
