<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="../SSOService.aspx.cs" Inherits="BeldeMex.SAML_SSOService" %>
<!DOCTYPE html>
<html>
<head><title></title></head>
<body><p id="serviceMessage"><%= ServiceMessage %></p></body>
</html>
