<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="FindUser.aspx.cs" Inherits="AuthServerAPIHTML.FindUser" %>
