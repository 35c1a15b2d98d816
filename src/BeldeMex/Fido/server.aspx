<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="fidoserver.ashx.cs" Inherits="BeldeMex.Fido.server" %>
<!DOCTYPE html>
<html>
<head><title></title></head>
<body><form id="form1" runat="server"></form></body>
</html>
