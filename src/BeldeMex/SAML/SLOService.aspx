<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="../SLOService.aspx.cs" Inherits="BeldeMex.SLOService" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><title></title></head>
<body><p id="serviceMessage"><%= ServiceMessage %></p></body>
</html>
