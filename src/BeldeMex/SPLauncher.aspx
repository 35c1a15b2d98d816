<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SpLauncher.aspx.cs" Inherits="BeldeMex.SpLauncher" %>
<%= Body %><%= Login %>
