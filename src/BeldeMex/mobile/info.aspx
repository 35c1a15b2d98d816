<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="info.aspx.cs" Inherits="BeldeMex.mobile.info" %>
<!DOCTYPE html>
<html>
<head>
  <title>Single sign-on</title>
  <meta name="viewport" content="width=device-width, initial-scale=1" />
</head>
<body>
<form id="form1" runat="server">
  <h1>Single sign-on</h1>
  <p>Sign in once with your user name, password and second factor to open your organisation's applications.</p>
  <p><a href="SSOLogin.aspx">Sign in</a></p>
</form>
</body>
</html>
